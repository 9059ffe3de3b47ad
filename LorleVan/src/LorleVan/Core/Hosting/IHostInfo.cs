namespace LorleVan.Core.Hosting
{
    /// <summary>
    /// Host identity the core is handed once. Capability and surface behaviour derives from these values;
    /// the core never branches on which host it is running in.
    /// </summary>
    public interface IHostInfo
    {
        /// <summary>FFI-stable product surface identity, e.g. "adsk.navisworks.coordination".</summary>
        string Surface { get; }

        /// <summary>Immutable product-family token forwarded to the API, e.g. "navisworks" or "inventor".</summary>
        string ProductToken { get; }

        /// <summary>Shared chat client contract version this core build speaks.</summary>
        string ClientVersion { get; }

        /// <summary>Host version discovered at native session resolution; defines the session identity. Empty until resolved.</summary>
        string HostVersion { get; }
    }
}
