/*
 * Converts the legacy per-file property mapping config into a ModelSourceAssignment whose
 * discipline bindings read model properties. It also converts property identifiers between the
 * legacy PropertyIdentifier shape and PropertyKey in both directions. FromLegacy uses
 * FromPropertyIdentifier, and through it ToPropertyKey, for the root discipline binding and for
 * each level override.
 */
using System;
using System.Collections.Generic;
using IxlaZo.Shared.Models;
using LorleVan.Shared.Models;

namespace LorleVan.Shared.Helpers;

/// <summary>
/// Mechanical adapter from the old source-name property mapping contract to
/// the versioned assignment contract. It intentionally classifies bindings as
/// legacy model properties and does not perform any segment parsing or
/// extraction.
/// </summary>
public static class LegacyModelSourceAssignmentAdapter
{
    public static ModelSourceAssignment FromLegacy(string sourceId, PropertyMappingConfig config, string relativePath = null)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        // A null sourceId or model file name becomes an empty string. The source label always
        // starts as a fresh default binding, since FromLegacy reads no label from the config.
        var assignment = new ModelSourceAssignment
        {
            SourceId = sourceId ?? string.Empty,
            SourceFileName = config.ModelFileName ?? string.Empty,
            RelativePath = relativePath,
            SourceLabelBinding = new ModelLabelBinding(),
            DisciplineBinding = FromPropertyIdentifier(config.GetDisciplineIdentifier()) ?? new ModelLabelBinding(),
        };
        // Each level key becomes both the identity and the label. Null override configs, and ones
        // whose discipline identifier is null or empty, produce no override entry.
        foreach (var pair in config.LevelOverrides ?? new Dictionary<string, PropertyMappingConfig>())
        {
            if (pair.Value == null) continue;
            var binding = FromPropertyIdentifier(pair.Value.GetDisciplineIdentifier());
            if (binding != null)
                assignment.LevelOverrides.Add(new ModelSourceLevelOverride
                {
                    LevelIdentity = pair.Key,
                    LevelLabel = pair.Key,
                    DisciplineBinding = binding,
                });
        }
        return assignment;
    }

    public static ModelLabelBinding FromPropertyIdentifier(PropertyIdentifier property)
    {
        // Null or empty identifiers yield null so callers can fall back, as FromLegacy does with a
        // default binding.
        if (property == null || property.IsEmpty()) return null;
        return new ModelLabelBinding
        {
            Mode = ModelLabelBindingMode.ModelProperty,
            Property = ToPropertyKey(property),
        };
    }

    /// <summary>
    /// Maps the legacy Property field to Name; the category and internal fields carry over
    /// unchanged, and ToPropertyIdentifier reverses the mapping.
    /// </summary>
    public static PropertyKey ToPropertyKey(PropertyIdentifier property)
        => property == null ? null : new PropertyKey
        {
            Category = property.Category,
            Name = property.Property,
            InternalCategory = property.InternalCategory,
            InternalName = property.InternalName,
        };

    public static PropertyIdentifier ToPropertyIdentifier(PropertyKey property)
        => property == null ? null : new PropertyIdentifier
        {
            Category = property.Category,
            Property = property.Name,
            InternalCategory = property.InternalCategory,
            InternalName = property.InternalName,
        };
}
