using System.Diagnostics.CodeAnalysis;
using IxlaZo.Shared.Assistant;
using LorleVan.Shared.Grouping;
using LorleVan.Shared.Models;

namespace LorleVan.Core.Inbox;

/// <summary>
/// Which slice of the assigned data the inbox renders.
///
/// Only <see cref="ThisModel"/> resolves elements and arms selection/isolate. The other slices
/// render and refresh but leave those controls present and disabled, since elements cannot be
/// selected in a model that is not open.
/// </summary>
public enum InboxModelScope
{
    /// <summary>
    /// Only this scope resolves elements, so only it enables selection and isolate.
    /// </summary>
    ThisModel,
    /// <summary>
    /// Rows render and refresh, but element controls stay disabled.
    /// </summary>
    AllModels,
}

/// <summary>
/// Which clashes the assigned set filters to by assignment.
/// </summary>
public enum InboxPeopleScope
{
    /// <summary>
    /// No assignment filter is applied.
    /// </summary>
    Everyone,
    Me,
    MyDiscipline,
}

/// <summary>
/// Why the inbox currently renders no rows, so the empty state can say so concretely instead of a
/// generic "nothing here".
///
/// <see cref="ServerUnsupported"/> is what a host connected to an older server shows; the feature
/// must be disableable rather than erroring.
/// </summary>
public enum InboxEmptyReason
{
    /// <summary>
    /// Rows are present.
    /// </summary>
    None,
    /// <summary>
    /// No clash set is chosen, so there is nothing to query.
    /// </summary>
    NoClashSet,

    /// <summary>There is genuinely nothing, or nothing that passes the active filters.</summary>
    NoMatches,

    /// <summary>Selection-first found elements but none of them carry a claimed model link.</summary>
    NoSelectionMatches,

    /// <summary>
    /// The older server lacks the feature, which is shown disabled rather than as an error.
    /// </summary>
    ServerUnsupported,

    /// <summary>Followed-clashes scope: followed clashes exist but none changed within the window.</summary>
    NoChangedClashes,
}
