using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LorleVan.Shared.Models;

namespace LorleVan.Core.Inbox;

/// <summary>
/// Transport boundary for saved inbox views.
///
/// Deliberately separate from <see cref="IInboxDataSource"/>: saved views are per-user, not
/// clash-set scoped, and carry the optional ClashHQ workspace that the clash-set surface never
/// sends. The host implements both.
/// </summary>
public interface IInboxViewsDataSource
{
    /// <summary>
    /// Saved views belong to the user, not to a clash set.
    /// </summary>
    Task<IReadOnlyList<SavedInboxView>> ListInboxViewsAsync(CancellationToken ct);

    /// <summary>
    /// Creates, or updates in place, the view named by <see cref="SaveInboxViewRequest.Name"/>
    /// within the view's workspace scope.
    ///
    /// This single verb covers both "Save view" and "Save view as…": the name is the identity, so
    /// saving under a free name is a rename and under an existing name an overwrite.
    /// </summary>
    Task<SavedInboxView> SaveInboxViewAsync(SaveInboxViewRequest request, CancellationToken ct);

    /// <remarks>
    /// Rename is a sanctioned metadata update and keeps the view's id. Replacing a query without
    /// changing the name is expressed as a save with that name, not as a distinct verb.
    /// </remarks>
    Task<SavedInboxView> UpdateInboxViewAsync(
        string id,
        SaveInboxViewRequest request,
        CancellationToken ct);

    /// <summary>
    /// Deletion is by id, since names can change.
    /// </summary>
    Task DeleteInboxViewAsync(string id, CancellationToken ct);
}
