/*
 * Copies one model source's source-label or discipline binding onto a chosen set of other sources
 * in the same mapping, giving each target its own deep copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorleVan.Shared.Models;

namespace LorleVan.Shared.Services;

public static class ModelSourceBindingCopier
{
    /// <summary>
    /// Returns how many target entries were overwritten. A null mapping or target list, a blank
    /// source id, or a source id not found (matched case-insensitively) returns 0 without changes,
    /// while any field other than source label or discipline throws. Target ids are deduplicated
    /// case-insensitively with blanks dropped, and the source's own id is removed so it is never
    /// counted as its own target. A null source binding clears the target bindings to null. Each
    /// target receives a separate clone, so later edits to one target do not reach the source or
    /// the others.
    /// </summary>
    public static int Copy(ModelSourceMappingSet mapping, string sourceId,
        IEnumerable<string> targetSourceIds, ModelAssignmentField field)
    {
        if (mapping is null || string.IsNullOrWhiteSpace(sourceId) || targetSourceIds is null) return 0;
        if (field != ModelAssignmentField.SourceLabel && field != ModelAssignmentField.Discipline)
            throw new ArgumentOutOfRangeException(nameof(field), field,
                "Only source label and discipline bindings can be copied.");
        var source = mapping.Sources.FirstOrDefault(item =>
            string.Equals(item.SourceId, sourceId, StringComparison.OrdinalIgnoreCase));
        if (source is null) return 0;

        var targetIds = new HashSet<string>(
            targetSourceIds.Where(id => !string.IsNullOrWhiteSpace(id)),
            StringComparer.OrdinalIgnoreCase);
        targetIds.Remove(source.SourceId);

        var binding = field == ModelAssignmentField.SourceLabel
            ? source.SourceLabelBinding : source.DisciplineBinding;
        var copied = 0;
        foreach (var target in mapping.Sources.Where(item => targetIds.Contains(item.SourceId)))
        {
            var clonedBinding = Clone(binding);
            if (field == ModelAssignmentField.SourceLabel)
                target.SourceLabelBinding = clonedBinding;
            else
                target.DisciplineBinding = clonedBinding;
            copied++;
        }
        return copied;
    }

    /// <summary>
    /// Builds new Property and Segment objects rather than reusing them, so the copy shares no
    /// mutable object with the original; Mode and Value are assigned as they are.
    /// </summary>
    private static ModelLabelBinding? Clone(ModelLabelBinding? binding)
    {
        if (binding is null) return null;
        return new ModelLabelBinding
        {
            Mode = binding.Mode,
            Value = binding.Value,
            Property = binding.Property is null ? null : new PropertyKey
            {
                Category = binding.Property.Category,
                Name = binding.Property.Name,
                InternalCategory = binding.Property.InternalCategory,
                InternalName = binding.Property.InternalName
            },
            Segment = binding.Segment is null ? null : new SegmentRule
            {
                Delimiter = binding.Segment.Delimiter,
                PartIndex = binding.Segment.PartIndex,
                FromEnd = binding.Segment.FromEnd
            }
        };
    }
}
