/*
 * Turns chosen property values into search-set definitions, one per value or one per combination
 * of values across several dimensions. BuildCombinedDefinitions checks the dimensions and a size
 * cap, then walks every combination depth-first, starting each from a clone of the base
 * definition. It appends one condition per property dimension and fans groups out per model-source
 * id. BuildDefinitions covers the single-property case. ValueSplitNameFormatter builds and checks
 * name formats made of {base}, {labelN} and {valueN} tokens, which the combined builder applies
 * when a format is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorleVan.Shared.SearchSets
{
    /// <summary>
    /// One selectable value. SourceIds and SourceName are read only when the owning dimension is
    /// the model source, and SourceName falls back to Value for the group's source name.
    /// </summary>
    public sealed class ValueSplitChoice
    {
        public string Value { get; set; }
        public string SourceName { get; set; }
        public IReadOnlyList<string> SourceIds { get; set; }
    }

    /// <summary>
    /// ConditionTemplate supplies every condition field except Value and is not read for the
    /// model-source dimension.
    /// </summary>
    public sealed class ValueSplitDimension
    {
        public string Label { get; set; }
        public bool IsModelSource { get; set; }
        public SearchConditionDef ConditionTemplate { get; set; }
        public IReadOnlyList<ValueSplitChoice> Choices { get; set; }
    }

    public static class ValueSplitPlanner
    {
        public static List<SearchSetDefinition> BuildCombinedDefinitions(
            IReadOnlyList<ValueSplitDimension> dimensions,
            string prefix,
            SearchSetDefinition baseDefinition,
            bool prefixPropertyNames,
            int maxDefinitions,
            string nameFormat = null)
        {
            var result = new List<SearchSetDefinition>();
            // No dimensions yields an empty list before maxDefinitions is checked, so a bad cap
            // goes unnoticed in that case.
            if (dimensions == null || dimensions.Count == 0)
                return result;
            if (maxDefinitions < 1)
                throw new ArgumentOutOfRangeException(nameof(maxDefinitions));
            // Null entries are ignored here, and at most one model-source dimension is allowed.
            if (dimensions.Count(d => d != null && d.IsModelSource) > 1)
                throw new InvalidOperationException("Add model source only once.");
            long combinationCount = 1;
            foreach (var dimension in dimensions)
            {
                // A null or empty dimension anywhere abandons the whole build and returns the
                // still-empty list rather than throwing.
                if (dimension == null || dimension.Choices == null || dimension.Choices.Count == 0)
                    return result;
                // A property dimension needs a template, and element-property templates also need
                // both category and property. The model-source dimension skips this check.
                if (!dimension.IsModelSource && (dimension.ConditionTemplate == null ||
                    (dimension.ConditionTemplate.Source == SearchConditionSource.ElementProperty &&
                    (string.IsNullOrWhiteSpace(dimension.ConditionTemplate.Category) ||
                     string.IsNullOrWhiteSpace(dimension.ConditionTemplate.Property)))))
                    return result;
                // The cap is checked as the running product grows and counts blank choices that
                // are skipped later. For example, choices of 4, 5 and 2 give 4, 20 and then 40, so
                // a cap of 30 throws at the third dimension.
                combinationCount *= dimension.Choices.Count;
                if (combinationCount > maxDefinitions)
                    throw new InvalidOperationException(
                        "The selected values would create more than " + maxDefinitions +
                        " presets. Select fewer values before creating them.");
            }
            // Nulls were already rejected by the loop above, so the predicate can read
            // IsModelSource directly.
            var modelDimension = dimensions.FirstOrDefault(d => d.IsModelSource);
            bool baseHasConditions = baseDefinition?.Groups != null &&
                baseDefinition.Groups.Any(g => g != null && g.HasValidCondition());
            if (modelDimension != null && !baseHasConditions)
            {
                // With at most one model dimension, All is true only when model source is the sole
                // dimension. Without base conditions it would then yield groups with no conditions
                // at all.
                if (dimensions.All(d => d.IsModelSource))
                    throw new InvalidOperationException("Choose at least one property alongside model source.");
            }
            if (modelDimension != null)
            {
                // A model source cannot be combined with a base scope of CurrentSelection.
                if (baseDefinition?.Scope?.Kind == SearchScopeKind.CurrentSelection)
                    throw new InvalidOperationException("Model-source presets require the whole-model scope. Change the scope in the main window or turn off Combine.");
            }
            // Shared slot per dimension, overwritten as the recursion moves. Each leaf reads the
            // complete current combination from it.
            var tuple = new ValueSplitChoice[dimensions.Count];
            Action<int> build = null;
            // Depth-first over dimensions, so the first dimension varies slowest. For A{x,y} and
            // B{1,2}, definitions come out as x/1, x/2, y/1, y/2. Any index past the last
            // dimension is a leaf that builds one definition.
            build = index =>
            {
                if (index < dimensions.Count)
                {
                    foreach (var choice in dimensions[index].Choices)
                    {
                        // Null or blank choices are skipped, so a dimension whose choices are all
                        // blank produces no definitions at all.
                        if (choice == null || string.IsNullOrWhiteSpace(choice.Value))
                            continue;
                        tuple[index] = choice;
                        build(index + 1);
                    }
                    return;
                }
                // Each combination starts from a fresh clone, so changes to groups here don't
                // reach baseDefinition.
                SearchSetDefinition definition = baseDefinition == null ? new SearchSetDefinition() : SearchSetSerialization.Clone(baseDefinition);
                // Base groups without a valid condition are dropped. With no usable base
                // conditions, one empty group gives the split conditions somewhere to go.
                definition.Groups = baseHasConditions
                    ? (definition.Groups ?? new List<SearchConditionGroup>()).Where(g => g != null && g.HasValidCondition()).ToList()
                    : new List<SearchConditionGroup> { new SearchConditionGroup() };
                for (int dimensionIndex = 0; dimensionIndex < dimensions.Count; dimensionIndex++)
                {
                    var dimension = dimensions[dimensionIndex];
                    var choice = tuple[dimensionIndex];
                    if (dimension.IsModelSource)
                    {
                        // Blank ids are dropped and duplicates removed with ordinal comparison. If
                        // no id is left, the whole build throws.
                        var scopeIds = (choice.SourceIds ?? Array.Empty<string>()).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToList();
                        if (scopeIds.Count == 0)
                            throw new InvalidOperationException("A model source has no usable identity.");
                        var expanded = new List<SearchConditionGroup>();
                        foreach (var group in definition.Groups)
                        {
                            foreach (var scopeId in scopeIds)
                            {
                                // A group already pinned to a different source is skipped, while
                                // unpinned groups are copied once per id. For example, two
                                // unpinned groups and three ids give six groups.
                                if (!string.IsNullOrWhiteSpace(group.SourceId) && !string.Equals(group.SourceId, scopeId, StringComparison.Ordinal))
                                    continue;
                                // The serialize and deserialize round trip makes a separate group
                                // per id, so setting SourceId on one copy leaves the others alone.
                                var scoped = SearchSetSerialization.Deserialize<SearchConditionGroup>(SearchSetSerialization.Serialize(group));
                                scoped.SourceId = scopeId;
                                scoped.SourceName = choice.SourceName ?? choice.Value;
                                scoped.WholeSource = true;
                                scoped.LevelIdentity = null;
                                expanded.Add(scoped);
                            }
                        }
                        // Property conditions added before this dimension travel into the copies,
                        // and later ones are appended to every copy, so dimension order does not
                        // change which conditions each group gets.
                        definition.Groups = expanded;
                    }
                    else
                    {
                        // Each property dimension adds exactly one condition, carrying the chosen
                        // value, to every current group.
                        foreach (var group in definition.Groups)
                        {
                            if (group.Conditions == null)
                                group.Conditions = new List<SearchConditionDef>();
                            group.Conditions.Add(MakeCondition(dimension.ConditionTemplate, choice.Value));
                        }
                    }
                }
                // When every group was pinned to a source outside the chosen ids, nothing is left,
                // and this combination is dropped silently.
                if (definition.Groups.Count == 0)
                    return;
                if (nameFormat == null)
                {
                    // Labels appear when asked for or when there is more than one dimension. With
                    // prefix "P-" and Level{L1}, Type{Wall}, the name is "P-Level - L1 | Type -
                    // Wall"; a single dimension without the flag gives "P-L1".
                    bool labels = prefixPropertyNames || dimensions.Count > 1;
                    definition.Name = (prefix ?? string.Empty) + string.Join(
                        " | ",
                        dimensions.Select((d, i) => labels && !string.IsNullOrWhiteSpace(d.Label)
                            ? d.Label + " - " + tuple[i].Value
                            : tuple[i].Value));
                }
                else
                {
                    // A format error thrown here escapes the recursion and aborts the whole build,
                    // so no partial list is returned.
                    definition.Name = ValueSplitNameFormatter.Format(nameFormat, dimensions, tuple, BaseNameSummary(baseDefinition));
                }
                result.Add(definition);
            };
            build(0);
            return result;
        }

        public static List<SearchSetDefinition> BuildDefinitions(
            string category,
            string property,
            SearchOperator op,
            bool ignoreCase,
            string prefix,
            IEnumerable<string> values,
            SearchSetDefinition baseDefinition)
        {
            // Wraps category, property, operator and case flag into a template with no value, then
            // delegates to the template overload.
            return BuildDefinitions(MakeCondition(category, property, op, ignoreCase, null), prefix, values, baseDefinition);
        }

        public static List<SearchSetDefinition> BuildDefinitions(
            SearchConditionDef conditionTemplate,
            string prefix,
            IEnumerable<string> values,
            SearchSetDefinition baseDefinition)
        {
            var result = new List<SearchSetDefinition>();
            // An unusable template or a null values list gives an empty list rather than an
            // exception.
            if (conditionTemplate == null || values == null ||
                (conditionTemplate.Source == SearchConditionSource.ElementProperty &&
                 (string.IsNullOrWhiteSpace(conditionTemplate.Category) ||
                  string.IsNullOrWhiteSpace(conditionTemplate.Property))))
                return result;
            prefix = prefix ?? string.Empty;
            bool baseHasConditions = baseDefinition?.Groups != null &&
                baseDefinition.Groups.Any(g => g != null && g.HasValidCondition());
            foreach (var value in values)
            {
                // Only null values are skipped here, so empty or whitespace values still produce a
                // definition.
                if (value == null)
                    continue;
                SearchSetDefinition definition;
                // With usable base conditions, the clone keeps only its valid groups, and the
                // value's condition is appended to each of them.
                if (baseHasConditions)
                {
                    definition = SearchSetSerialization.Clone(baseDefinition);
                    definition.Groups = (definition.Groups ?? new List<SearchConditionGroup>())
                        .Where(g => g != null && g.HasValidCondition())
                        .ToList();
                    foreach (var group in definition.Groups)
                    {
                        if (group.Conditions == null)
                            group.Conditions = new List<SearchConditionDef>();
                        group.Conditions.Add(MakeCondition(conditionTemplate, value));
                    }
                }
                else
                {
                    // Without base conditions, only the scope's Kind, Depth and PruneBelowMatch
                    // are carried over, and the definition gets a single group holding just the
                    // new condition.
                    definition = new SearchSetDefinition
                    {
                        Scope = baseDefinition?.Scope == null
                            ? new SearchScopeDef()
                            : new SearchScopeDef
                            {
                                Kind = baseDefinition.Scope.Kind,
                                Depth = baseDefinition.Scope.Depth,
                                PruneBelowMatch = baseDefinition.Scope.PruneBelowMatch
                            },
                        Groups = new List<SearchConditionGroup>
                        {
                            new SearchConditionGroup
                            {
                                Conditions = new List<SearchConditionDef>
                                {
                                    MakeCondition(conditionTemplate, value)
                                }
                            }
                        }
                    };
                }
                // The name is always the prefix plus the raw value, with no labels or format.
                definition.Name = prefix + value;
                result.Add(definition);
            }
            return result;
        }

        /// <summary>
        /// Gives the text used for {base}: the trimmed base name if present. Otherwise it joins up
        /// to three distinct (case-insensitive), trimmed, non-blank active condition values with
        /// "-". For example, values A, a, B, C, D give "A-B-C".
        /// </summary>
        public static string BaseNameSummary(SearchSetDefinition baseDefinition)
        {
            if (baseDefinition == null)
                return string.Empty;
            if (!string.IsNullOrWhiteSpace(baseDefinition.Name))
                return baseDefinition.Name.Trim();
            return string.Join("-", (baseDefinition.Groups ?? new List<SearchConditionGroup>())
                .Where(g => g != null)
                .SelectMany(g => g.GetActiveConditions())
                .Where(c => c != null && !string.IsNullOrWhiteSpace(c.Value))
                .Select(c => c.Value.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(3));
        }

        private static SearchConditionDef MakeCondition(string category, string property, SearchOperator op, bool ignoreCase, string value)
        {
            return new SearchConditionDef
            {
                Category = category,
                Property = property,
                Operator = op,
                Value = value,
                IgnoreCase = ignoreCase
            };
        }

        /// <summary>
        /// Copies every template field except Value, so each generated condition differs from the
        /// template only by the chosen value.
        /// </summary>
        private static SearchConditionDef MakeCondition(SearchConditionDef template, string value)
        {
            return new SearchConditionDef
            {
                Source = template.Source,
                GridComponent = template.GridComponent,
                Category = template.Category,
                Property = template.Property,
                InternalCategory = template.InternalCategory,
                InternalProperty = template.InternalProperty,
                Operator = template.Operator,
                Value = value,
                IgnoreCase = template.IgnoreCase
            };
        }
    }

    public static class ValueSplitNameFormatter
    {
        /// <summary>
        /// For two dimensions with a base, this gives "{base} - {label1} - {value1} | {label2} -
        /// {value2}"; a single dimension without a base gives just "{value1}".
        /// </summary>
        public static string DefaultFormat(int dimensionCount, bool includeBase)
        {
            if (dimensionCount < 1)
                throw new ArgumentOutOfRangeException(nameof(dimensionCount));
            var parts = Enumerable.Range(1, dimensionCount)
                .Select(i => dimensionCount == 1 ? "{value1}" : "{label" + i + "} - {value" + i + "}");
            return (includeBase ? "{base} - " : string.Empty) + string.Join(" | ", parts);
        }

        /// <summary>
        /// The default format always comes first, so callers can treat index 0 as the default.
        /// </summary>
        public static IReadOnlyList<string> SuggestedFormats(int dimensionCount, bool includeBase)
        {
            if (dimensionCount < 1)
                throw new ArgumentOutOfRangeException(nameof(dimensionCount));

            string prefix = includeBase ? "{base} - " : string.Empty;
            var indexes = Enumerable.Range(1, dimensionCount).ToList();
            var suggestions = new List<string>
            {
                DefaultFormat(dimensionCount, includeBase),
                prefix + string.Join(" | ", indexes.Select(i => "{label" + i + "}: {value" + i + "}")),
                prefix + string.Join(" | ", indexes.Select(i => "{value" + i + "}")),
                prefix + string.Join(" - ", indexes.Select(i => "{value" + i + "}")),
                prefix + string.Join(" / ", indexes.Select(i => "{value" + i + "}")),
                prefix + string.Join("_", indexes.Select(i => "{value" + i + "}"))
            };
            // The label form is added only for one dimension, where the default carries no label.
            if (dimensionCount == 1)
                suggestions.Add(prefix + "{label1} - {value1}");
            // With one dimension the four join variants all collapse to the default's "{value1}",
            // so three formats remain: the default, "{label1}: {value1}" and "{label1} -
            // {value1}".
            return suggestions.Distinct(StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Validates syntax and placeholders independently of the current model.
        /// </summary>
        public static void ValidateFormat(string format, int dimensionCount)
        {
            if (dimensionCount < 1)
                throw new ArgumentOutOfRangeException(nameof(dimensionCount));
            // Placeholder dimensions and values stand in for a real model, so only token syntax
            // and property numbers decide the outcome. The formatted result is discarded, and any
            // FormatException reaches the caller.
            var dimensions = Enumerable.Range(1, dimensionCount)
                .Select(i => new ValueSplitDimension { Label = "Property " + i })
                .ToList();
            var choices = Enumerable.Range(1, dimensionCount)
                .Select(i => new ValueSplitChoice { Value = "Value " + i })
                .ToList();
            Format(format, dimensions, choices, "Base");
        }

        public static string Format(
            string format,
            IReadOnlyList<ValueSplitDimension> dimensions,
            IReadOnlyList<ValueSplitChoice> choices,
            string baseName)
        {
            // Parses one character at a time. A doubled brace becomes a literal brace, and a
            // single { opens a token that runs to the next }.
            if (string.IsNullOrWhiteSpace(format))
                throw new FormatException("Enter a name format.");
            if (dimensions == null || choices == null || dimensions.Count != choices.Count)
                throw new ArgumentException("Name format dimensions and values must match.");

            var result = new System.Text.StringBuilder();
            bool usesValueToken = false;
            for (int i = 0; i < format.Length; i++)
            {
                char ch = format[i];
                if (ch == '{')
                {
                    if (i + 1 < format.Length && format[i + 1] == '{')
                    {
                        result.Append('{');
                        i++;
                        continue;
                    }
                    int close = format.IndexOf('}', i + 1);
                    // The inner search covers only the characters between the braces, so
                    // "{value{1}" is rejected as an unclosed or nested token.
                    if (close < 0 || format.IndexOf('{', i + 1, close - i - 1) >= 0)
                        throw new FormatException("Close each name token with } or use {{ for a literal {.");
                    string token = format.Substring(i + 1, close - i - 1);
                    if (string.Equals(token, "base", StringComparison.OrdinalIgnoreCase))
                    {
                        result.Append(baseName ?? string.Empty);
                    }
                    else
                    {
                        bool isValue = token.StartsWith("value", StringComparison.OrdinalIgnoreCase);
                        bool isLabel = token.StartsWith("label", StringComparison.OrdinalIgnoreCase);
                        // Both token kinds have a five-letter prefix, so the rest must be a
                        // property number. A bare "{value}" leaves an empty string, which fails to
                        // parse.
                        string digits = isValue ? token.Substring(5) :
                            isLabel ? token.Substring(5) : string.Empty;
                        // Token names match case-insensitively, and the number must lie between 1
                        // and the dimension count. For example, {value3} with two dimensions
                        // throws.
                        if ((!isValue && !isLabel) || !int.TryParse(digits, out int one) ||
                            one < 1 || one > dimensions.Count)
                            throw new FormatException("Unknown name token {" + token + "}. Use {value1}, {label1}, or {base} with an existing property number.");
                        int idx = one - 1;
                        if (isValue)
                        {
                            usesValueToken = true;
                            // A null choice or dimension contributes an empty string instead of
                            // failing.
                            result.Append(choices[idx]?.Value ?? string.Empty);
                        }
                        else
                        {
                            result.Append(dimensions[idx]?.Label ?? string.Empty);
                        }
                    }
                    // Jumps to the closing brace; the loop increment then resumes after it.
                    i = close;
                    continue;
                }
                if (ch == '}')
                {
                    // A lone } outside a token is an error, and only }} writes a literal brace.
                    if (i + 1 >= format.Length || format[i + 1] != '}')
                        throw new FormatException("Use }} for a literal }.");
                    result.Append('}');
                    i++;
                    continue;
                }
                result.Append(ch);
            }
            // Without a {valueN} token, every combination would get the same name, since labels
            // and the base text do not vary per combination.
            if (!usesValueToken)
                throw new FormatException("Include at least one {valueN} token in the name format.");
            // Surrounding whitespace is trimmed, and the format throws when a blank value, label
            // or base leaves nothing.
            string name = result.ToString().Trim();
            if (name.Length == 0)
                throw new FormatException("The name format produced an empty name.");
            return name;
        }
    }
}
