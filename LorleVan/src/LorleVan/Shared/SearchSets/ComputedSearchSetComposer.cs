using System.Collections.Generic;
using System.Linq;
using LorleVan.Shared.Grouping;

namespace LorleVan.Shared.SearchSets
{
    /// <summary>
    /// Pure helpers for computed (union) clash sets — a set whose contents are the distinct union of
    /// several existing sets' members, with no native Revit or WPF dependency.
    /// </summary>
    public static class ComputedSearchSetComposer
    {
        /// <summary>Distinct union of the given groups; null groups are skipped.</summary>
        public static HashSet<T> UnionDistinct<T>(IEnumerable<IEnumerable<T>> groups)
        {
            // Uses the default equality comparer for T; identity follows T's Equals.
            var union = new HashSet<T>();
            if (groups == null)
                return union;
            // Null inner groups are skipped; null elements inside a group are added like any other
            // value.
            foreach (var group in groups.Where(g => g != null))
                union.UnionWith(group);
            return union;
        }
    }
}
