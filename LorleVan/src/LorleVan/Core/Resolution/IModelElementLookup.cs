using System.Collections.Generic;

namespace LorleVan.Core.Resolution;

/// <summary>
/// The host's element-indexing surface, consumed by the inbox.
///
/// This is an extension point implemented by the host.
/// </summary>
public interface IModelElementLookup
{
    /// <summary>
    /// Keys passed to the Find methods must come from this list.
    /// </summary>
    IReadOnlyList<HostModelDocument> Documents { get; }

    /// <summary>The key must be one of <see cref="Documents"/>, never a raw join of its components.</summary>
    ElementHit? FindByUniqueId(string documentKey, string uniqueId);

    /// <summary>
    /// Looks up by element id within one document key.
    /// </summary>
    ElementHit? FindByElementId(string documentKey, long elementId);

    /// <summary>
    /// Spatial candidates near the hint, optionally limited to one category.
    /// </summary>
    IReadOnlyList<SpatialHit> FindNear(string documentKey, SpatialHint hint, string? category);
}
