using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace LorleVan.Core.Hosting
{
    /// <summary>
    /// Recognises a LorleVan server that understands the surface fence, without a sign-in,
    /// so a fleet sweep (clients and servers, every environment) can classify the estate: a
    /// server that returns 400 for the probe carries the fence; one that answers 2xx is legacy;
    /// anything else is unknown.
    /// </summary>
    /// <remarks>
    /// The probe GETs an ENDPOINT THAT EXISTS — never an arbitrary path. A fence-aware host
    /// rejects the synthetic surface with 400; a legacy host serves the endpoint and answers
    /// 2xx. That difference is the whole signal.
    ///
    /// Pure: no UI, no logging, and it never throws — an unreachable host is <c>null</c>
    /// (unknown), which is deliberately not "legacy": we only say a server is legacy when it
    /// demonstrably served the request without any fence at all.
    /// </remarks>
    public static class ServerSurfaceProbe
    {
        /// <summary>
        /// The synthetic surface. Identifies the probe in a server's logs and is refused by
        /// the client validator, so the fence is exercised without ever fulfilling it.
        /// </summary>
        public const string ProbeSurface = "lorlevan-probe";

        /// <summary>
        /// The probe's path, relative to the API base (e.g. "…/api").
        /// </summary>
        public static string ProbePath => "version/latest?surface=" + ProbeSurface;

        /// <summary>
        /// The verdict for a probe's HTTP status, or <c>null</c> when the host did not answer
        /// authoritatively (it was unreachable, or misdirected the request).
        /// </summary>
        public static bool? Interpret(HttpStatusCode? status)
        {
            // No status means no answer at all, so the verdict is unknown rather than legacy.
            if (status == null) return null;
            // Only a 400 counts as fence-aware: the host refused the synthetic surface instead of
            // serving the endpoint.
            if (status == HttpStatusCode.BadRequest) return true;
            // Any 2xx means the endpoint was served with the probe surface accepted, which is the
            // legacy signal.
            if (status >= HttpStatusCode.OK && status < HttpStatusCode.MultipleChoices) return false;
            // Redirects, 404s, 5xx and the rest say nothing about the fence; a misdirected request
            // must not read as legacy.
            return null;
        }

        /// <summary>
        /// Sends the probe and classifies the host. <c>true</c> = fence-aware, <c>false</c> =
        /// legacy, <c>null</c> = unknown — including the case where the name resolved to a
        /// web server that misdirected the request, which must never read as "legacy".
        /// </summary>
        /// <remarks>
        /// It never throws: a slow or dead host costs the caller a verdict, not its
        /// responsiveness.
        /// </remarks>
        public static async Task<bool?> IsSurfaceAwareAsync(
            string apiBaseUrl, HttpMessageHandler handler = null, System.Threading.CancellationToken ct = default)
        {
            // A blank base URL cannot be probed and is reported as unknown rather than thrown.
            if (string.IsNullOrWhiteSpace(apiBaseUrl)) return null;
            try
            {
                // A caller-supplied handler is not disposed with the client (disposeHandler
                // false), so the caller keeps ownership of it.
                using var client = handler == null ? new HttpClient() : new HttpClient(handler, false);
                // Caps the wait so a dead host costs at most 15 seconds before the catch turns it
                // into unknown.
                client.Timeout = TimeSpan.FromSeconds(15);

                // Trimming trailing slashes first keeps "…/api/" and "…/api" from producing a
                // double slash before the path.
                var url = apiBaseUrl.TrimEnd('/') + "/" + ProbePath;
                using var response = await client.GetAsync(url, ct).ConfigureAwait(false);
                return Interpret(response.StatusCode);
            }
            catch
            {
                // Unreachable, DNS failure, TLS error, cancellation: not a verdict.
                return null;
            }
        }
    }
}
