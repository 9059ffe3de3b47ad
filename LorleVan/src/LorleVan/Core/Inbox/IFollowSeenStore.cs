using System;

namespace LorleVan.Core.Inbox;

/// <summary>
/// Per-user watcher state, supplied by the host.
///
/// The watermark is a high-water mark of server event times already surfaced. It is deliberately
/// NOT "now - window", so flipping any option cannot change which events later polls see. <c>null</c>
/// means the watcher has never run for this user; the first poll then establishes the baseline.
/// </summary>
public interface IFollowSeenStore
{
    /// <summary>
    /// Null means the watcher has never run for this user.
    /// </summary>
    DateTimeOffset? Load(string key);

    /// <summary>
    /// Store the highest server event time already surfaced, not the local time of the poll.
    /// </summary>
    void Save(string key, DateTimeOffset seenAt);
}
