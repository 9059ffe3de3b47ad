using System;
using System.Linq;
using Newtonsoft.Json;

namespace LorleVan.Shared.SearchSets
{
    /// <summary>How a dialog-produced Direct-in-source set becomes one native search
    /// set. Pure so the merge semantics are unit-testable without Revit or the WPF
    /// dialog.</summary>
    public static class AssignmentSearchPlan
    {
        /// <summary>Group key: source plus the level it came from. Whole-source groups
        /// share one key per source regardless of the cell's empty level label.</summary>
        public static string ScopeKey(SearchConditionGroup group) =>
            ScopeKey(group.SourceId, group.LevelIdentity, group.WholeSource);

        /// <summary>
        /// JSON array encoding keeps the parts apart, so a source id that contains a separator
        /// cannot collide with another source-plus-level pair.
        /// </summary>
        public static string ScopeKey(string sourceId, string levelIdentity, bool wholeSource) =>
            JsonConvert.SerializeObject(wholeSource
                ? new[] { sourceId, "", "whole-source" }
                : new[] { sourceId, (levelIdentity ?? "").ToLowerInvariant() });

        /// <summary>True for a whole-source group or a group tied to a level.</summary>
        public static bool IncludesDescendants(SearchConditionGroup group) =>
            group.WholeSource || !string.IsNullOrWhiteSpace(group.LevelIdentity);

        /// <summary>A definition merged into one native Search.Criteria needs groups that all
        /// share one descendant mode, and either one scope or the same active conditions
        /// across scopes; anything else needs several native sets.</summary>
        public static bool CanUseSingleSearch(SearchSetDefinition definition)
        {
            // Null, empty or ungrouped definitions return false here rather than throwing.
            var groups = definition?.Groups;
            if (groups == null || groups.Count == 0)
                return false;
            // An unfilterable or unscoped group is an error, never a silently dropped
            // predicate.
            if (groups.Any(x => x == null
                                || string.IsNullOrWhiteSpace(x.SourceId)
                                || x.Conditions == null
                                || x.Conditions.Count == 0
                                || x.GetActiveConditions().Count != x.Conditions.Count
                                || x.Conditions.Any(c => c.IsGridLocation)
                                || (x.WholeSource && !string.IsNullOrWhiteSpace(x.LevelIdentity))))
                throw new InvalidOperationException(
                    "A source-scoped search has missing or invalid filters. Rescan the setup before creating search sets.");
            // Mixing descendant modes means one native search cannot express every group, so it
            // needs several sets.
            if (groups.Select(IncludesDescendants).Distinct().Count() != 1)
                return false;
            return groups.Select(ScopeKey).Distinct(StringComparer.Ordinal).Count() == 1
                   // Groups in different scopes merge only when their active conditions
                   // are the same.
                   || groups.Select(x => JsonConvert.SerializeObject(
                           x.GetActiveConditions().Select(c => JsonConvert.SerializeObject(c))
                               .Distinct().OrderBy(c => c, StringComparer.Ordinal)))
                        .Distinct(StringComparer.Ordinal).Count() == 1;
        }
    }
}
