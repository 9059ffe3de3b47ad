using System.Diagnostics.CodeAnalysis;
using System.Linq;
using LorleVan.Shared.Grouping;
using LorleVan.Shared.Models;

namespace LorleVan.Core.Resolution;

/// <summary>Which conservative unit the host's API reports.</summary>
public enum LengthUnit
{
    /// <summary>
    /// The unit the host API reports lengths in.
    /// </summary>
    Feet,
    Metres,
}

/// <summary>How confident an element resolution is.</summary>
public enum ResolutionConfidence
{
    /// <summary>
    /// Ordered from least to most confident.
    /// </summary>
    None,
    Low,
    Medium,
    High,
}

/// <summary>Which strategy resolved an element reference.</summary>
public enum ResolutionStrategy
{
    /// <summary>
    /// Which lookup matched, with None when the reference was not resolved.
    /// </summary>
    None,
    UniqueId,
    ElementId,
    Spatial,
}

/// <summary>
/// Which of the client's own documents a file name designates.
///
/// <see cref="Suggestion"/> and <see cref="Claim"/> exist so a diagnostic can explain why a
/// document was chosen, not only that one was: "auto-selected from C:\Projects\Core.nwc" names a
/// cause; "auto-selected from a ClashHQ source" does not.
/// </summary>
public enum SourceMapOrigin
{
    /// <summary>
    /// The document was matched by its file name.
    /// </summary>
    FileName,
    Suggestion,
    Claim,
}
