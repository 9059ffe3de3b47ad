/*
 * Turns a source's stored label and discipline bindings into concrete strings for one element,
 * collecting coded diagnostics instead of throwing for bad or unresolvable bindings. Resolve picks
 * a level override when one matches and resolves each field through ResolveBinding against the
 * element's property values. It also records which mapping and binding modes produced the result.
 * ResolveBinding checks a binding in a fixed order and stops at the first failure, so each field
 * yields either a value or exactly one diagnostic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorleVan.Shared.Models;

namespace LorleVan.Shared.Helpers;

/// <summary>Pure source-level resolver. It never infers from filenames or paths.</summary>
public static class ModelSourceAssignmentResolver
{
    /// <summary>
    /// These are stable codes written to ModelSourceMappingDiagnostic.Code, so callers can compare
    /// results against these constants.
    /// </summary>
    public const string InvalidBindingMode = "invalid_binding_mode";
    public const string BindingRequired = "binding_required";
    public const string TypedValueRequired = "typed_value_required";
    public const string PropertyRequired = "property_required";
    public const string PropertyValueMissing = "property_value_missing";
    public const string PropertyValueAmbiguous = "property_value_ambiguous";

    public static ResolvedModelSourceAssignment Resolve(
        ModelSourceAssignment assignment,
        string levelIdentity,
        IReadOnlyCollection<ModelPropertyValue> properties,
        string mappingId = null,
        long mappingRevision = 0)
    {
        if (assignment == null) throw new ArgumentNullException(nameof(assignment));
        // The override lookup trims both sides, ignores case and takes the first match. A blank
        // levelIdentity skips overrides entirely.
        var scoped = !string.IsNullOrWhiteSpace(levelIdentity)
            ? assignment.LevelOverrides?.FirstOrDefault(x => x != null
                && string.Equals(x.LevelIdentity?.Trim(), levelIdentity.Trim(), StringComparison.OrdinalIgnoreCase))
            : null;
        // Fallback is per field: an override that sets only a discipline binding still uses the
        // source-level label binding.
        var label = scoped?.SourceLabelBinding ?? assignment.SourceLabelBinding;
        var discipline = scoped?.DisciplineBinding ?? assignment.DisciplineBinding;
        var diagnostics = new List<ModelSourceMappingDiagnostic>();
        // Both fields are always resolved, so a failure in one field does not hide the other
        // field's diagnostic.
        var sourceLabel = ResolveBinding(label, properties, ModelAssignmentField.SourceLabel,
            assignment.SourceId, levelIdentity, diagnostics);
        var resolvedDiscipline = ResolveBinding(discipline, properties, ModelAssignmentField.Discipline,
            assignment.SourceId, levelIdentity, diagnostics);
        return new ResolvedModelSourceAssignment
        {
            SourceId = assignment.SourceId,
            SourceLabel = sourceLabel,
            Discipline = resolvedDiscipline,
            Diagnostics = diagnostics,
            Provenance = new ModelAssignmentProvenance
            {
                MappingId = mappingId,
                MappingRevision = mappingRevision,
                SourceId = assignment.SourceId,
                LevelIdentity = string.IsNullOrWhiteSpace(levelIdentity) ? null : levelIdentity.Trim(),
                SourceLabelMode = label?.Mode ?? ModelLabelBindingMode.Unspecified,
                DisciplineMode = discipline?.Mode ?? ModelLabelBindingMode.Unspecified,
            },
        };
    }

    private static string ResolveBinding(
        ModelLabelBinding binding,
        IReadOnlyCollection<ModelPropertyValue> properties,
        ModelAssignmentField field,
        string sourceId,
        string levelIdentity,
        ICollection<ModelSourceMappingDiagnostic> diagnostics)
    {
        // Check order matters: a missing or Unspecified binding comes first, then enum values
        // outside the defined set (such as a cast integer), then typed values, then property
        // bindings.
        if (binding == null || binding.Mode == ModelLabelBindingMode.Unspecified)
        {
            diagnostics.Add(Error(BindingRequired, field, sourceId, levelIdentity,
                $"Choose how {FieldName(field)} is supplied."));
            return null;
        }
        if (!Enum.IsDefined(typeof(ModelLabelBindingMode), binding.Mode))
        {
            diagnostics.Add(Error(InvalidBindingMode, field, sourceId, levelIdentity,
                "The binding mode is not supported."));
            return null;
        }
        if (binding.Mode == ModelLabelBindingMode.TypedValue)
        {
            // Typed values are trimmed, so "  A1 " resolves to "A1", and an all-whitespace value
            // counts as missing.
            var typed = binding.Value?.Trim();
            if (string.IsNullOrEmpty(typed))
            {
                diagnostics.Add(Error(TypedValueRequired, field, sourceId, levelIdentity,
                    $"Type a non-blank {FieldName(field)} value."));
                return null;
            }
            return typed;
        }
        // Any other defined mode, or a property with neither InternalName nor Name, is reported as
        // PropertyRequired.
        if (binding.Mode != ModelLabelBindingMode.ModelProperty || !ValidProperty(binding.Property))
        {
            diagnostics.Add(Error(PropertyRequired, field, sourceId, levelIdentity,
                $"Choose a model property for {FieldName(field)}."));
            return null;
        }
        // Values are trimmed, blanks are dropped and duplicates are removed by ordinal comparison.
        // So " Arch" and "Arch" give one value, but "Arch" and "arch" are ambiguous.
        var values = (properties ?? Array.Empty<ModelPropertyValue>())
            .Where(x => x != null && PropertyMatches(x.Property, binding.Property))
            .Select(x => x.Value?.Trim())
            .Where(x => !string.IsNullOrEmpty(x))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (values.Count == 0)
        {
            diagnostics.Add(Error(PropertyValueMissing, field, sourceId, levelIdentity,
                $"The selected {FieldName(field)} property has no value on this element."));
            return null;
        }
        if (values.Count > 1)
        {
            diagnostics.Add(Error(PropertyValueAmbiguous, field, sourceId, levelIdentity,
                $"The selected {FieldName(field)} property resolves to more than one value."));
            return null;
        }
        // The segment rule runs only on the single agreed value; if it leaves nothing, the field
        // is reported as missing rather than returned blank.
        var resolved = SegmentExtractor.Apply(values[0], binding.Segment);
        if (!string.IsNullOrWhiteSpace(resolved)) return resolved;
        diagnostics.Add(Error(PropertyValueMissing, field, sourceId, levelIdentity,
            $"The selected {FieldName(field)} property resolves to a blank value."));
        return null;
    }

    /// <summary>
    /// A property is usable when it has a non-blank InternalName or Name. PropertyMatches
    /// dereferences selected, so this check has to run first.
    /// </summary>
    internal static bool ValidProperty(PropertyKey property)
        => property != null && (!string.IsNullOrWhiteSpace(property.InternalName)
                                 || !string.IsNullOrWhiteSpace(property.Name));

    /// <summary>
    /// The internal name takes precedence: when the selected key has one, display names are
    /// ignored. Category only narrows the match when the selected key specifies it. For example, a
    /// selected key with Name "Discipline" and no Category matches a candidate named "discipline "
    /// in any category.
    /// </summary>
    internal static bool PropertyMatches(PropertyKey candidate, PropertyKey selected)
    {
        if (candidate == null) return false;
        if (!string.IsNullOrWhiteSpace(selected.InternalName))
        {
            if (!string.Equals(candidate.InternalName?.Trim(), selected.InternalName.Trim(),
                    StringComparison.OrdinalIgnoreCase)) return false;
            return string.IsNullOrWhiteSpace(selected.InternalCategory)
                   || string.Equals(candidate.InternalCategory?.Trim(),
                       selected.InternalCategory.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        if (!string.Equals(candidate.Name?.Trim(), selected.Name?.Trim(), StringComparison.OrdinalIgnoreCase))
            return false;
        return string.IsNullOrWhiteSpace(selected.Category)
               || string.Equals(candidate.Category?.Trim(), selected.Category.Trim(),
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// AffectedCount is fixed at 1 for every diagnostic. Blank source or level identifiers are
    /// stored as null, and other values are trimmed.
    /// </summary>
    private static ModelSourceMappingDiagnostic Error(string code, ModelAssignmentField field,
        string sourceId, string levelIdentity, string message)
        => new()
        {
            Code = code,
            Field = field,
            SourceId = NullIfBlank(sourceId),
            LevelIdentity = NullIfBlank(levelIdentity),
            AffectedCount = 1,
            Message = message,
        };

    private static string FieldName(ModelAssignmentField field)
        => field == ModelAssignmentField.SourceLabel ? "source label" : "discipline";

    private static string NullIfBlank(string value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
