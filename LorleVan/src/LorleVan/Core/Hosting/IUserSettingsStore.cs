namespace LorleVan.Core.Hosting
{
    /// <summary>
    /// Host user-settings persistence (for example Navisworks' per-user property store). Implementations own any
    /// host threading they need; the schema stays private to the implementation.
    /// </summary>
    public interface IUserSettingsStore
    {
        /// <summary>Reads a named item, returning null when the host has no value.</summary>
        object Read(string name);

        /// <summary>Writes a named item in memory; call Save to persist.</summary>
        void Write(string name, object value);

        /// <summary>Persists the in-memory values to the host's storage.</summary>
        void Save();
    }
}
