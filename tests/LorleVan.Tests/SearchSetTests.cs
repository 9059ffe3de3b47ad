/*
 * Checks the search-set planners through static calls on in-memory definitions. Value splits
 * produce one set per value or per combination of values, name-format templates are validated,
 * presets are resolved and their overlaps ranked, imported native conditions are assembled with a
 * drop report, grid locations are matched, and source-scoped groups are tested for sharing one
 * search. Condition and Base build the inputs. Base holds one working group and one whose value is
 * empty, so tests can show that empty groups are dropped.
 */
using LorleVan.Shared.Grouping;
using LorleVan.Shared.SearchSets;

namespace LorleVan.Tests;

/// <summary>Search sets: splitting by values, presets and their overlap, imported native sets, grid matching and assignment plans.</summary>
public class SearchSetTests
{
    /// <summary>
    /// Every condition uses category "Item" and Equals unless told otherwise.
    /// </summary>
    private static SearchConditionDef Condition(string property, string value, SearchOperator op = SearchOperator.Equals) =>
        new() { Category = "Item", Property = property, Operator = op, Value = value };

    /// <summary>
    /// The second group's condition has an empty value; planners that copy the base are expected to
    /// discard that group.
    /// </summary>
    private static SearchSetDefinition Base() => new()
    {
        Name = "Ducts",
        Groups = { new SearchConditionGroup { Conditions = { Condition("Type", "Duct") } }, new SearchConditionGroup { Conditions = { Condition("Type", "") } } },
    };

    [Fact]
    public void Splitting_by_a_property_makes_one_set_per_value()
    {
        // The null value yields no set, so three values produce two sets, each named from the
        // prefix plus its value.
        var sets = ValueSplitPlanner.BuildDefinitions("Item", "Level", SearchOperator.Equals, true, "Duct - ", new[] { "L1", null, "L2" }, Base());

        Assert.Equal(new[] { "Duct - L1", "Duct - L2" }, sets.Select(s => s.Name));
        // The base's working conditions are kept and the value added to them; its empty group is dropped.
        var group = Assert.Single(sets[0].Groups);
        Assert.Equal(new[] { ("Type", "Duct"), ("Level", "L1") }, group.Conditions.Select(c => (c.Property, c.Value)));
        // The template form takes a condition whose value is left null. The base's
        // CurrentSelection scope carries into the new set.
        var bare = ValueSplitPlanner.BuildDefinitions(Condition("Level", null), "", new[] { "L1" },
            new SearchSetDefinition { Scope = new SearchScopeDef { Kind = SearchScopeKind.CurrentSelection } }).Single();
        Assert.Equal((SearchScopeKind.CurrentSelection, "L1"), (bare.Scope.Kind, bare.Groups.Single().Conditions.Single().Value));
        // A template with no property name produces no sets.
        Assert.Empty(ValueSplitPlanner.BuildDefinitions(Condition("", null), "", new[] { "L1" }, null));
    }

    [Fact]
    public void Combined_splits_cross_properties_and_model_sources()
    {
        // The blank " " choice is skipped, so only L1 and L2 survive.
        var level = new ValueSplitDimension
        {
            Label = "Level", ConditionTemplate = Condition("Level", null),
            Choices = new[] { new ValueSplitChoice { Value = "L1" }, new ValueSplitChoice { Value = " " }, new ValueSplitChoice { Value = "L2" } },
        };
        // The model choice lists s1 twice; the planner emits one whole-source group per distinct
        // id.
        var model = new ValueSplitDimension
        {
            Label = "Model", IsModelSource = true,
            Choices = new[] { new ValueSplitChoice { Value = "Arch", SourceName = "Architecture", SourceIds = new[] { "s1", "s1", "s2" } } },
        };

        // 2 level choices times 1 model choice gives 2 sets, named label - value parts joined by "
        // | " after the prefix.
        var sets = ValueSplitPlanner.BuildCombinedDefinitions(new[] { level, model }, "P: ", Base(), false, 10);

        Assert.Equal(new[] { "P: Level - L1 | Model - Arch", "P: Level - L2 | Model - Arch" }, sets.Select(s => s.Name));
        Assert.Equal(new[] { "s1", "s2" }, sets[0].Groups.Select(g => g.SourceId));
        Assert.All(sets[0].Groups, g => Assert.True(g.WholeSource && g.SourceName == "Architecture"));
        // A custom format can use {base}, which takes the base set's name "Ducts".
        Assert.Equal("Ducts - L2 / Arch", ValueSplitPlanner.BuildCombinedDefinitions(new[] { level, model }, null, Base(), false, 10, "{base} - {value1} / {value2}")[1].Name);

        // Using the same dimension twice is rejected.
        Assert.Throws<InvalidOperationException>(() => ValueSplitPlanner.BuildCombinedDefinitions(new[] { level, level }, "", null, false, 8));
        // Two model-source dimensions are rejected, and a model dimension with no base definition
        // is rejected as well.
        Assert.Throws<InvalidOperationException>(() => ValueSplitPlanner.BuildCombinedDefinitions(new[] { model, model }, "", Base(), false, 10));
        Assert.Throws<InvalidOperationException>(() => ValueSplitPlanner.BuildCombinedDefinitions(new[] { model }, "", null, false, 10));
        var selection = Base();
        selection.Scope.Kind = SearchScopeKind.CurrentSelection;
        // A base scoped to the current selection cannot be combined with a model-source split.
        Assert.Throws<InvalidOperationException>(() => ValueSplitPlanner.BuildCombinedDefinitions(new[] { level, model }, "", selection, false, 10));
    }

    [Fact]
    public void Name_formats_take_labels_values_and_the_base()
    {
        var dimensions = new[] { new ValueSplitDimension { Label = "Level" } };
        var choices = new[] { new ValueSplitChoice { Value = "L1" } };
        // Doubled braces become literal braces, and placeholders match regardless of case
        // ({VALUE1}).
        Assert.Equal("{Ducts} Level=L1", ValueSplitNameFormatter.Format("{{{base}}} {label1}={VALUE1}", dimensions, choices, "Ducts"));
        // A placeholder beyond the number of dimensions is named in the error. A format with no
        // {valueN} at all is rejected, since it could not tell sets apart.
        Assert.Contains("{label2}", Assert.Throws<FormatException>(() => ValueSplitNameFormatter.Format("{label2} {value1}", dimensions, choices, "")).Message);
        Assert.Contains("{valueN}", Assert.Throws<FormatException>(() => ValueSplitNameFormatter.Format("{base}", dimensions, choices, "")).Message);
        // Unbalanced braces on either side are format errors.
        Assert.Throws<FormatException>(() => ValueSplitNameFormatter.Format("{value1", dimensions, choices, ""));
        Assert.Throws<FormatException>(() => ValueSplitNameFormatter.Format("{value1} }", dimensions, choices, ""));
        Assert.Equal("{base} - {label1} - {value1} | {label2} - {value2}", ValueSplitNameFormatter.DefaultFormat(2, includeBase: true));
        // Every suggested format passes validation for the same dimension count.
        Assert.All(ValueSplitNameFormatter.SuggestedFormats(1, false), f => ValueSplitNameFormatter.ValidateFormat(f, 1));
    }

    [Fact]
    public void Presets_are_picked_once_and_their_overlaps_ranked()
    {
        var presets = new Dictionary<string, SearchSetDefinition>(StringComparer.OrdinalIgnoreCase) { ["Ducts"] = Base(), ["Pipes"] = new() };
        // Names are looked up ignoring case, duplicates count once, and unknown or blank names are
        // skipped, leaving Ducts and Pipes.
        Assert.Equal(2, PresetPreviewPlanner.ResolveSelectedDefinitions(presets, new[] { "ducts", "DUCTS", "Beams", " ", "Pipes" }).Count);

        var overlaps = PresetOverlapAnalyzer.FindOverlaps(new[]
        {
            new PresetItemSet { Name = "b", Items = new HashSet<int> { 1, 2, 3 } },
            new PresetItemSet { Name = "a", Items = new HashSet<int> { 3 } },
            new PresetItemSet { Name = "c", Items = new HashSet<int> { 2, 3, 9 } },
            new PresetItemSet { Name = "d", Items = new HashSet<int>() },
        });
        // Pairs are ranked by shared count, highest first. Each pair keeps input order (b before
        // a), and the empty set d shares nothing and never appears.
        Assert.Equal(new[] { ("b", "c", 2), ("a", "c", 1), ("b", "a", 1) }, overlaps.Select(o => (o.NameA, o.NameB, o.SharedCount)));
        // Null lists are skipped and duplicates removed; only membership is guaranteed, hence the
        // sort.
        Assert.Equal(new[] { 1, 2, 3, 9 }, ComputedSearchSetComposer.UnionDistinct(new[] { new[] { 1, 2 }, null, new[] { 2, 3, 9 } }).OrderBy(x => x));
    }

    [Fact]
    public void An_imported_native_set_keeps_what_it_can_and_says_what_it_dropped()
    {
        var set = NativeSearchSetAssembler.Assemble("Imported", null, new[]
        {
            new RawNativeCondition { Operator = SearchOperator.Equals, Category = "Item", Property = "Layer", Value = "M-DUCT" },
            new RawNativeCondition { Operator = null, Category = "Item", Property = "Path" },
            new RawNativeCondition { Operator = SearchOperator.GreaterThan, Category = "Item", Property = "Width", Value = "wide" },
            new RawNativeCondition { Operator = SearchOperator.Contains, InternalCategory = "LcOa", InternalProperty = "LcOaNode", Value = "x" },
            new RawNativeCondition { Operator = SearchOperator.Equals, Category = "Item", Property = "Name", Value = "A", StartsGroup = true },
            new RawNativeCondition { Operator = SearchOperator.Defined, Category = "Item", Property = "GUID" },
        }, out var report);

        // StartsGroup begins a second group. The Layer condition fills the first group; Name and
        // GUID fill the second.
        Assert.Equal(new[] { 1, 2 }, set.Groups.Select(g => g.Conditions.Count));
        Assert.Equal(3, report.ImportedConditionCount);
        // Three conditions are dropped and reported: one with no operator, a GreaterThan whose
        // value is not numeric, and one that refers to an internal-only property.
        Assert.Equal(new[] { "Item · Path", "Item · Width (value not numeric)", "condition (internal-only property)" }, report.DroppedConditions);
    }

    [Fact]
    public void Grid_location_conditions_match_the_clash_location()
    {
        var cell = new SearchConditionDef { Source = SearchConditionSource.GridLocation, Operator = SearchOperator.Equals, Value = " l2 (a-2) " };
        // The cell value is trimmed and, with case ignored, " l2 (a-2) " matches level L2 at grid
        // A-2.
        Assert.True(GridLocationConditionMatcher.Matches(cell, "L2", "A-2"));
        cell.IgnoreCase = false;
        Assert.False(GridLocationConditionMatcher.Matches(cell, "L2", "A-2"));
        var level = new SearchConditionDef { Source = SearchConditionSource.GridLocation, Operator = SearchOperator.Equals, GridComponent = GridComponent.Level, Value = "L2" };
        // A level-only condition matches even when no grid location is known.
        Assert.True(GridLocationConditionMatcher.MatchesAll(new[] { level }, "L2", null));
        // MatchesAll needs every condition to match. The cell condition, now case-sensitive,
        // fails.
        Assert.False(GridLocationConditionMatcher.MatchesAll(new[] { level, cell }, "L2", "A-2"));
        level.Operator = SearchOperator.Contains;
        // Switching the level condition to Contains makes the same level fail to match.
        Assert.False(GridLocationConditionMatcher.Matches(level, "L2", null));
    }

    [Fact]
    public void Source_scoped_searches_run_once_when_they_share_a_scope_or_filter()
    {
        SearchConditionGroup Group(string source, string level, params SearchConditionDef[] conditions) =>
            new() { SourceId = source, LevelIdentity = level, Conditions = conditions.ToList() };

        // Groups whose level identities differ only by case share one scope, so one search
        // suffices.
        Assert.True(AssignmentSearchPlan.CanUseSingleSearch(new SearchSetDefinition { Groups = { Group("s1", "L1", Condition("Type", "Duct")), Group("s1", "l1", Condition("Type", "Pipe")) } }));
        // Different scopes with an identical filter can also be served by one search.
        Assert.True(AssignmentSearchPlan.CanUseSingleSearch(new SearchSetDefinition { Groups = { Group("s1", "L1", Condition("Type", "Duct")), Group("s2", "L2", Condition("Type", "Duct")) } }));
        // Different scopes combined with different filters need separate searches, and a set with
        // no groups never qualifies.
        Assert.False(AssignmentSearchPlan.CanUseSingleSearch(new SearchSetDefinition { Groups = { Group("s1", "L1", Condition("Type", "Duct")), Group("s2", null, Condition("Type", "Pipe")) } }));
        Assert.False(AssignmentSearchPlan.CanUseSingleSearch(new SearchSetDefinition()));
        // A group whose only condition has an empty value makes the check throw.
        Assert.Throws<InvalidOperationException>(() => AssignmentSearchPlan.CanUseSingleSearch(new SearchSetDefinition { Groups = { Group("s1", null, Condition("Type", "")) } }));
        // The scope key is a JSON array. A whole-source scope blanks the level to "".
        Assert.Equal("[\"s1\",\"\",\"whole-source\"]", AssignmentSearchPlan.ScopeKey("s1", "L1", wholeSource: true));
    }
}
