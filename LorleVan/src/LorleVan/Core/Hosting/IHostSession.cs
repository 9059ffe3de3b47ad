using System;
using System.Threading.Tasks;

namespace LorleVan.Core.Hosting
{
    /// <summary>
    /// Per-surface session state cached in the core, behind which a host implementation owns its own native-session
    /// resolution, thread-invocation marshalling and document-change/selection-change subscriptions.
    /// The core exposes the cached identity and change events to read, and routes host API work through
    /// InvokeAsync; it never branches on host identity.
    /// </summary>
    public interface IHostSession
    {
        /// <summary>FFI-stable product surface identity, e.g. "adsk.navisworks.coordination".</summary>
        string Surface { get; }

        /// <summary>Host version this session was resolved against; defines the session identity.</summary>
        string HostVersion { get; }

        /// <summary>Cached document identity, or null when no document is active on the resolved session.</summary>
        HostDocumentIdentity? ActiveDocument { get; }

        /// <summary>Raised when the active document changes.</summary>
        event EventHandler? ActiveDocumentChanged;

        /// <summary>Raised when the model selection changes.</summary>
        event EventHandler? SelectionChanged;

        /// <summary>
        /// Runs hostApiWork on the host's API thread and returns its awaited result.
        /// May be invoked from any thread.
        /// Failures surface as HostApiException.
        /// </summary>
        Task<T> InvokeAsync<T>(Func<T> hostApiWork);
    }
}
