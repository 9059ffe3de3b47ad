using System.Collections.Generic;

namespace LorleVan.Core.Resolution;

/// <summary>
/// The host's view of its models.
/// </summary>
public interface IModelElementLookup
{
    /// <summary>
    /// Every document the host has open, including ones not mapped to any source.
    /// </summary>
    IReadOnlyList<HostModelDocument> Documents { get; }
    ElementHit FindByElementId(string documentKey, long elementId);
    ElementHit FindByUniqueId(string documentKey, string uniqueId);
    /// <summary>
    /// Results may be null or hold null entries; the resolver filters these before ranking.
    /// </summary>
    IReadOnlyList<SpatialHit> FindNear(string documentKey, MatchPoint point, string category = null);
}

public sealed class ElementHit
{
    public long ElementId { get; set; }
    public string UniqueId { get; set; }
    public string Category { get; set; }
    public bool IsType { get; set; }
}

public sealed class SpatialHit
{
    public ElementHit Element { get; set; }
    public double DistanceFeet { get; set; }
}
