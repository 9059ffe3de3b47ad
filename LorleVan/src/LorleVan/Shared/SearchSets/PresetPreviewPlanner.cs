using System;
using System.Collections.Generic;

namespace LorleVan.Shared.SearchSets
{
    /// <summary>
    /// Pure planning helpers for the Export Preset dialog's selectable preview: no Revit
    /// or WPF.
    /// </summary>
    public static class PresetPreviewPlanner
    {
        /// <summary>
        /// Resolves the chosen names to presets in selection order. Null, empty, and
        /// whitespace names are skipped; case-insensitive duplicates are deduped
        /// first-enumerated-wins.
        /// </summary>
        public static List<SearchSetDefinition> ResolveSelectedDefinitions(
            IReadOnlyDictionary<string, SearchSetDefinition> presets,
            IEnumerable<string> selectedNames)
        {
            var resolved = new List<SearchSetDefinition>();
            if (presets == null || selectedNames == null)
                return resolved;

            // Only the first of several names differing only by case may enter the
            // selection.
            var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Selection order is kept; a later name matching an earlier one by case is ignored.
            foreach (var raw in selectedNames)
            {
                if (string.IsNullOrWhiteSpace(raw))
                    continue;
                // Claimed before lookup, so a duplicate is skipped even when the first spelling
                // found no preset.
                if (!claimed.Add(raw))
                    continue;
                // The lookup uses the dictionary's own comparer, which may be case-sensitive.
                if (presets.TryGetValue(raw, out var definition) && definition != null)
                    resolved.Add(definition);
            }
            return resolved;
        }
    }
}
