using System;
using System.Net.Http;
using System.Net.Http.Headers;

namespace LorleVan.Core.Hosting
{
    /// <summary>
    /// Identity the client stamps on every request.
    ///
    /// Each surface says what it is and which version it runs, so the Worker can tell
    /// the builds apart.
    /// </summary>
    public sealed class ClientHostInfo : IHostInfo
    {
        public ClientHostInfo(
            string surface,
            string productToken,
            string clientVersion,
            string hostVersion = null)
        {
            Surface = surface ?? throw new ArgumentNullException(nameof(surface));
            ProductToken = productToken ?? throw new ArgumentNullException(nameof(productToken));
            ClientVersion = clientVersion ?? throw new ArgumentNullException(nameof(clientVersion));
            // Blank host versions become null so ApplyTo skips the host-version header rather than
            // sending an empty value.
            HostVersion = string.IsNullOrWhiteSpace(hostVersion) ? null : hostVersion.Trim();
        }

        public string Surface { get; }
        public string ProductToken { get; }
        public string ClientVersion { get; }
        public string HostVersion { get; }
    }

    /// <summary>
    /// The one place that stamps host identity onto Worker requests.
    ///
    /// Navisworks identifies with the <c>IxlaZo/x.y</c> product token, plus the
    /// surface and version headers.
    /// </summary>
    public static class HostInfo
    {
        public const string NavisworksSurface = "Navisworks";
        public const string NavisworksProductToken = "IxlaZo";

        public const string SurfaceHeader = "X-LorleVan-Surface";
        public const string ClientVersionHeader = "X-Client-Version";
        public const string HostVersionHeader = "X-LorleVan-Host-Version";

        /// <summary>
        /// Comes from the assembly version of this library, so every surface built from it reports
        /// the same client version.
        /// </summary>
        public static string PluginVersion { get; } =
            typeof(HostInfo).Assembly.GetName().Version.ToString();

        private static IHostInfo _current;

        public static IHostInfo Navisworks(string hostVersion = null)
        {
            return new ClientHostInfo(
                NavisworksSurface,
                NavisworksProductToken,
                PluginVersion,
                hostVersion);
        }

        /// <summary>
        /// Set once at startup by the plugin that owns the HTTP client. Defaults to
        /// the Navisworks identity when nothing was set.
        /// </summary>
        public static IHostInfo Current
        {
            // Lazily falls back to the Navisworks identity; the check is not locked, so concurrent
            // first reads may each build one, with equal content.
            get => _current ?? (_current = Navisworks());
            set => _current = value ?? throw new ArgumentNullException(nameof(value));
        }

        /// <summary>Stamp the identity onto a client. Call once, where it is built.</summary>
        public static void ApplyTo(HttpClient client, IHostInfo host = null)
        {
            host = host ?? Current;
            client.DefaultRequestHeaders.UserAgent.ParseAdd(
                $"{host.ProductToken}/{host.ClientVersion}");
            // Headers.Add appends, so calling ApplyTo twice on one client duplicates every value.
            client.DefaultRequestHeaders.Add(ClientVersionHeader, host.ClientVersion);
            client.DefaultRequestHeaders.Add(SurfaceHeader, host.Surface);
            if (host.HostVersion is not null)
                client.DefaultRequestHeaders.Add(HostVersionHeader, host.HostVersion);
        }
    }
}
