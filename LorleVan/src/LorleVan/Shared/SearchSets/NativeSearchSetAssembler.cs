using System;
using System.Collections.Generic;

namespace LorleVan.Shared.SearchSets
{
    /// <summary>
    /// One operator condition read out of a Revit <c>Search.Set</c>. An operator outside
    /// the supported ones has no <see cref="SearchOperator"/> equivalent, so the adapter
    /// passes <see cref="Operator"/> as <c>null</c> with a reason.
    /// </summary>
    public sealed class RawNativeCondition
    {
        public SearchOperator? Operator { get; set; }
        public string Category { get; set; }
        public string Property { get; set; }
        public string InternalCategory { get; set; }
        public string InternalProperty { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// Defaults to true, so a condition that sets no case flag imports as case-insensitive.
        /// </summary>
        public bool IgnoreCase { get; set; } = true;
        /// <summary>True on a condition that starts a new condition group.</summary>
        public bool StartsGroup { get; set; }
        public string UnsupportedReason { get; set; }
    }

    /// <summary>
    /// Everything the Visual Builder cannot express, surfaced so the dialog leads with "5 of
    /// 7 conditions imported" rather than importing a quietly different match rule.
    /// </summary>
    public sealed class NativeSetImportReport
    {
        public int ImportedConditionCount { get; set; }
        public List<string> DroppedConditions { get; } = new List<string>();
        /// <summary>The native set's scope could not be kept exactly.</summary>
        public bool ScopeSimplified { get; set; }
    }

    /// <summary>
    /// Turns raw native set data into a Visual Builder definition. Split from the Revit
    /// wrapper so the translation - rule shapes, refused operators, report generation -
    /// is unit-testable without a live document.
    /// </summary>
    public static class NativeSearchSetAssembler
    {
        /// <param name="scope">A native-set <see cref="SearchScopeDef"/>, or null when the
        /// set declares none, in which case an empty scope is used.</param>
        /// <param name="report">Exactly what cannot be represented.</param>
        public static SearchSetDefinition Assemble(
            string name,
            SearchScopeDef scope,
            IReadOnlyList<RawNativeCondition> conditions,
            out NativeSetImportReport report)
        {
            report = new NativeSetImportReport();
            var definition = new SearchSetDefinition
            {
                Name = name,
                Scope = scope ?? new SearchScopeDef(),
                Groups = new List<SearchConditionGroup>(),
            };
            // The first imported condition always opens a group, even if it lacks StartsGroup.
            bool startNewGroup = true;
            SearchConditionGroup current = null;
            foreach (var raw in conditions ?? new List<RawNativeCondition>())
            {
                if (raw == null)
                    continue;
                // The flag is set before the drop checks, so a dropped condition that started a
                // group still makes the next kept condition open one.
                if (raw.StartsGroup)
                    startNewGroup = true;
                // Dropped conditions are listed in the report and never counted as imported.
                if (raw.Operator == null)
                {
                    report.DroppedConditions.Add(
                        string.IsNullOrEmpty(raw.UnsupportedReason)
                            ? DescribeUnknown(raw)
                            : raw.UnsupportedReason);
                    continue;
                }
                var condition = new SearchConditionDef
                {
                    Category = raw.Category,
                    Property = raw.Property,
                    InternalCategory = raw.InternalCategory,
                    InternalProperty = raw.InternalProperty,
                    Operator = raw.Operator.Value,
                    Value = raw.Value,
                    IgnoreCase = raw.IgnoreCase,
                    IsEnabled = true,
                };
                // A condition that would fail validation (internal-only property,
                // empty-or-non-numeric value where one is required) is reported and
                // dropped here rather than imported as a wider match than the native
                // condition actually described.
                if (!condition.IsValid())
                {
                    report.DroppedConditions.Add(DescribeInvalid(condition));
                    continue;
                }
                // Groups are only created for kept conditions, so a native group whose conditions
                // were all dropped leaves no empty group.
                if (startNewGroup || current == null)
                {
                    current = new SearchConditionGroup { Conditions = new List<SearchConditionDef>() };
                    definition.Groups.Add(current);
                    startNewGroup = false;
                }
                current.Conditions.Add(condition);
                report.ImportedConditionCount++;
            }
            return definition;
        }

        private static string DescribeUnknown(RawNativeCondition raw)
        {
            // Example: category "Item" with no property gives "Item · " trimmed to "Item".
            var label = string.Join(" · ", new[] { raw.Category, raw.Property }).Trim(' ', '·');
            return string.IsNullOrWhiteSpace(label) ? "unsupported condition" : label;
        }

        private static string DescribeInvalid(SearchConditionDef c)
        {
            var label = string.Join(" · ", new[] { c.Category, c.Property }).Trim(' ', '·');
            // An empty display name means only internal names were present, which IsValid rejects.
            if (string.IsNullOrWhiteSpace(c.Category) || string.IsNullOrWhiteSpace(c.Property))
                return (string.IsNullOrWhiteSpace(label) ? "condition" : label) + " (internal-only property)";
            // Otherwise the value is the fault: not numeric for numeric operators, missing for the
            // rest.
            var reason = SearchOperatorInfo.IsNumeric(c.Operator) ? "value not numeric" : "missing value";
            return label + " (" + reason + ")";
        }
    }
}
