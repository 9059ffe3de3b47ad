using LorleVan.Shared.Models;
using System.Threading;
using System.Threading.Tasks;

namespace LorleVan.Core.Inbox;

/// <summary>
/// Transport boundary for presenting state. Implemented by the host app; the watcher
/// never calls the API directly.
/// </summary>
public interface IPresentingDataSource
{
    /// <summary>
    /// <paramref name="etag"/> is the last observed ETag for this session, or <c>null</c> on the
    /// first observation.
    /// </summary>
    Task<PresentingPoll> GetPresentingAsync(
        string clashSetId,
        string sessionId,
        string? etag,
        CancellationToken ct);

    /// <remarks>
    /// <paramref name="clashGuid"/> of <c>null</c> clears the current clash.
    /// </remarks>
    Task<SessionPresentingState> SetPresentingAsync(
        string clashSetId,
        string sessionId,
        string? clashGuid,
        CancellationToken ct);
}
