using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LorleVan.Shared.Models;

namespace LorleVan.Core.Inbox;

/// <summary>
/// Transport boundary for the ClashHQ follow APIs.
///
/// Implemented by the host app over its existing ClashHQ transport. The follows pane and the
/// watcher both build on it, so they share one API surface and one set of rehydrated rows.
/// </summary>
public interface IClashFollowDataSource
{
    /// <summary>
    /// Both the follows pane and the watcher read this list.
    /// </summary>
    Task<IReadOnlyList<FollowedClashDto>> ListFollowedClashesAsync(CancellationToken ct);

    /// <summary>
    /// Follow and unfollow share one call, which returns the resulting server state.
    /// </summary>
    Task<ClashFollowStateDto> SetClashFollowAsync(
        string clashSetId,
        string clashId,
        bool follow,
        CancellationToken ct);

    /// <summary>
    /// A null since asks for updates with no lower bound, which is the first poll that sets the
    /// baseline.
    /// </summary>
    Task<FollowedClashUpdatesDto> GetFollowedClashUpdatesAsync(
        DateTimeOffset? since,
        CancellationToken ct);
}
