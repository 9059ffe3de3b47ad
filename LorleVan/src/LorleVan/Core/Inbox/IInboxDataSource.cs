using System.Threading;
using System.Threading.Tasks;
using LorleVan.Shared.Models;

namespace LorleVan.Core.Inbox;

/// <summary>
/// Transport boundary for the clash-set APIs the inbox consumes.
///
/// Implemented by the host app over its existing ClashHQ transport, so the inbox shares one
/// API surface and one set of operation mappings with the rest of the product. Returning the
/// Platform wire DTOs keeps the consumed surface identical to the documented contract instead of
/// introducing an inbox-private mirror of it to drift.
/// </summary>
public interface IInboxDataSource
{
    /// <summary>
    /// Returns the shared preview payload type rather than an inbox-only copy of the wire shape.
    /// </summary>
    Task<IxlaZo.Shared.Assistant.ClashPreviewPayload> QueryClashCardsAsync(
        ClashCardQueryRequest query,
        CancellationToken ct);

    /// <summary>
    /// Lists the model sources of a clash set, which a claim must pick from.
    /// </summary>
    Task<ClashSetModelSourcesResponse> GetClashSetSourcesAsync(
        string clashSetId,
        CancellationToken ct);

    /// <summary>
    /// Asks the server which source, if any, already claims this open document.
    /// </summary>
    Task<ModelSourceClaimResolution> ResolveModelClaimAsync(
        string clashSetId,
        ModelDocumentIdentity document,
        CancellationToken ct);

    /// <remarks>
    /// The wire request is intentionally an explicit source id rather than a stale display name;
    /// the server remains authoritative for membership and claim ownership.
    /// </remarks>
    Task<ModelSourceClaimResolution> SaveModelClaimAsync(
        string clashSetId,
        ModelDocumentIdentity document,
        string sourceId,
        CancellationToken ct);
}
