using System;
using System.Collections.Generic;

namespace LorleVan.Shared.SearchSets
{
    /// <summary>
    /// Pure value-choice presentation policy shared by every host, kept free of Revit and WPF APIs
    /// so the "current value wins" rule has exactly one implementation.
    /// </summary>
    public static class SearchConditionChoiceList
    {
        /// <summary>
        /// Returns suggestions plus <paramref name="currentValue"/>, where the current value is
        /// FIRST and an equal suggestion is moved rather than duplicated — otherwise the first
        /// listed item (e.g. <c>1000</c>) would displace a restored <c>200</c>.
        /// </summary>
        public static List<string> WithCurrentValue(IEnumerable<string> suggestions, string currentValue)
        {
            var items = new List<string>();
            // Blank suggestions are dropped and case-insensitive repeats keep the first spelling.
            if (suggestions != null)
                foreach (var suggestion in suggestions)
                    if (!string.IsNullOrWhiteSpace(suggestion)
                        && !items.Exists(value =>
                            string.Equals(value, suggestion, StringComparison.OrdinalIgnoreCase)))
                        items.Add(suggestion);
            if (string.IsNullOrWhiteSpace(currentValue))
                return items;
            // A suggestion equal to the current value by case is removed, so the current value's
            // own spelling wins.
            var existing = items.FindIndex(value =>
                string.Equals(value, currentValue, StringComparison.OrdinalIgnoreCase));
            if (existing >= 0)
                items.RemoveAt(existing);
            // Inserted at the front even when it matched no suggestion.
            items.Insert(0, currentValue);
            return items;
        }
    }
}
