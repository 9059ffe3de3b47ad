/*
 * Tests the grouping engine, which sorts clash items into named groups by an ordered list of
 * rules, and the helpers around it. Those helpers cover status and distance filtering,
 * grid-location text and level lookup, prompt reduction, workflow rollup, tag colours and rule
 * reordering. Items are built fluently from side A/B property values, location and clash data.
 * They are then passed to ComputeDetailed or Compute with a name template, separator, minimum
 * group size and optional prefix.
 */
using IxlaZo.Shared.Helpers;
using IxlaZo.Shared.Models;
using LorleVan.Shared.Grouping;
using LorleVan.Shared.Models;
using LorleVan.Shared.Services;

namespace LorleVan.Tests;

public class GroupingTests
{
    /// <summary>
    /// Sets the Element/Category value on side A and side B.
    /// </summary>
    private static GroupingClashItem Clash(string a, string b) =>
        new GroupingClashItem { Guid = Guid.NewGuid() }.SetA("Element", "Category", a).SetB("Element", "Category", b);

    [Fact]
    public void Clashes_are_grouped_by_their_pair_of_categories()
    {
        // The last clash has no side A category.
        var items = new[] { Clash("Walls", "Ducts"), Clash("Ducts", "Walls"), Clash("Pipes", "Walls"), Clash(null, "Walls") };
        var rule = new GroupingRule { Category = "Element", Property = "Category", Side = GroupingSide.A };
        var pair = new GroupingRule { Category = "Element", Property = "Category", Side = GroupingSide.Pair };

        // Grouping by side A gives groups in first-seen order; the null value goes to Ungrouped
        // under NoValueToken.
        var bySide = GroupingEngine.ComputeDetailed(items, new[] { rule }, null, " ", 1);
        Assert.Equal(new[] { "Walls", "Ducts", "Pipes" }, bySide.Groups.Select(g => g.Name));
        Assert.Equal(GroupingEngine.NoValueToken, Assert.Single(bySide.Ungrouped).Name);

        // A pair rule ignores side order, so Walls/Ducts and Ducts/Walls join one group. With
        // minimum size 2, the single Pipes/Walls clash forms no group.
        var byPair = GroupingEngine.ComputeDetailed(items, new[] { pair }, null, " ", 2);
        var group = Assert.Single(byPair.Groups);
        Assert.Equal("Ducts × Walls", group.Name);
        Assert.Equal(2, group.MemberGuids.Count);
    }

    [Fact]
    public void A_preset_filters_names_and_sizes_its_groups()
    {
        var preset = new GroupingPreset
        {
            Rules =
            {
                new GroupingRule { Source = GroupingSource.GridLevel, GridComponent = GridComponent.Level },
                new GroupingRule { Category = "Item", Property = "Width", Side = GroupingSide.Either, Bucketing = BucketingMode.Bands,
                    Bands = NumericBand.AutoSeed(new[] { 100.0, 200, 300 }, 2, "Width") },
            },
            NameTemplate = "{0} / {1}",
            NamePrefix = "G: ",
            MinGroupSize = 2,
            // 150 mm in the document's units, given in metres.
            Filter = GroupingFilterPresenter.Build(new[] { ClashStatus.New, ClashStatus.Active, ClashStatus.New }, 150, mm => mm / 1000),
        };
        // The width is set on side B; the rule reads either side.
        GroupingClashItem Item(string level, string width, ClashStatus status = ClashStatus.New, double distance = 0.2) =>
            new GroupingClashItem { Guid = Guid.NewGuid() }.SetLocation(level, "A-1").SetClashData(status, null, distance).SetB("Item", "Width", width);
        // The filter drops the Resolved clash and the one at 0.1, which is below the 0.15 m
        // threshold, leaving 6 of 8.
        var items = new[]
        {
            Item("L1", "100"), Item("L1", "1,90"), Item("l1", "250"), Item("L2", "300"), Item("L2", "300"),
            Item("L1", "100", ClashStatus.Resolved), Item("L1", "100", distance: 0.1), Item("L3", "wide"),
        }.Where(i => GroupingFilter.Matches(preset.Filter, i)).ToList();

        var result = GroupingEngine.ComputeDetailed(items, preset.Rules, preset.NameTemplate, preset.Separator, preset.MinGroupSize, preset.NamePrefix);

        Assert.Equal(6, items.Count);
        // Both L1 widths fall in the lower band, and the two L2 clashes at 300 fall in the upper
        // band.
        Assert.Equal(new[] { "G: L1 / Width < 200", "G: L2 / Width ≥ 200" }, result.Groups.Select(g => g.Name));
        Assert.Equal(new[] { 2, 2 }, result.Groups.Select(g => g.MemberGuids.Count));
        // The lone "l1" clash is dissolved; "wide" has no band and so no value.
        Assert.Equal(new[] { "G: l1 / Width ≥ 200", GroupingEngine.NoValueToken }, result.Ungrouped.Select(g => g.Name));
        // No statuses, no distance and no converter produce no filter.
        Assert.Null(GroupingFilterPresenter.Build(null, 0, null));
    }

    [Fact]
    public void Group_names_stay_distinct_and_status_and_distance_can_group()
    {
        // The two bands meet at 0.05.
        var near = new NumericBand { Max = 0.05, Label = "Touching" };
        var far = new NumericBand { Min = 0.05, Label = "Apart" };
        GroupingClashItem Item(string label, double? distance) => new GroupingClashItem { Guid = Guid.NewGuid() }.SetClashData(ClashStatus.Active, label, distance);
        var rules = new[] { new GroupingRule { Source = GroupingSource.ClashStatus }, new GroupingRule { Source = GroupingSource.ClashDistance, Bands = new() { near, far } } };

        // The template uses only the first rule's value. The padded label reads as "Open", and a
        // null label falls back to the status name "Active".
        var groups = GroupingEngine.Compute(new[] { Item(" Open ", 0.01), Item("open", 0.01), Item(null, 0.2), Item("Open", null) }, rules, "{0}", " ", 1);

        // "Open" and "open" are different values, so two groups whose names are made distinct.
        Assert.Equal(new[] { "Open", "open (2)", "Active" }, groups.Select(g => g.Name));
        // Values that contain the separator stay apart: "a b"+"c" and "a"+"b c" form different
        // groups.
        Assert.Equal(new[] { "a b|c", "a|b c" }, GroupingEngine.Compute(
            new[] { new GroupingClashItem().SetA("I", "x", "a b").SetA("I", "y", "c"), new GroupingClashItem().SetA("I", "x", "a").SetA("I", "y", "b c") },
            new[] { new GroupingRule { Category = "I", Property = "x" }, new GroupingRule { Category = "I", Property = "y" } }, "{0}|{1}", " ", 1).Select(g => g.Name));
    }

    [Fact]
    public void Locations_read_as_level_and_grid_cell()
    {
        // Column letter and row number are joined with a hyphen; with no first argument, the
        // second is returned alone.
        Assert.Equal("A-2", GridRefFormatter.Normalize(" 2 ", "A"));
        Assert.Equal("B-C", GridRefFormatter.Normalize("C", "B"));
        Assert.Equal("7", GridRefFormatter.Normalize(null, "7"));
        // The level is trimmed and followed by the grid cell in brackets; an empty level leaves
        // only the cell.
        Assert.Equal("L2 (A-2)", GridLocationValueFormatter.Format(" L2 ", "A-2", GridComponent.GridLevel));
        Assert.Equal("A-2", GridLocationValueFormatter.Format("", "A-2", GridComponent.GridLevel));
        // The Grid component with no grid cell gives null.
        Assert.Null(GridLocationValueFormatter.Format("L2", null, GridComponent.Grid));

        // The unnamed level at 5 is ignored; if it were used, 11.9 would return it instead of L1.
        var levels = new[] { new GridLevelCandidate("L1", 0), new GridLevelCandidate("L2", 12), new GridLevelCandidate(" ", 5) };
        // A level is chosen at exactly its elevation, the nearest one below otherwise, and the
        // lowest one when below all of them.
        Assert.Equal("L2", GridSystemPolicy.LevelAt(levels, 12));
        Assert.Equal("L1", GridSystemPolicy.LevelAt(levels, 11.9));
        Assert.Equal("L1", GridSystemPolicy.LevelAt(levels, -3));
        var systems = new[]
        {
            new GridSystemCandidate { Name = "Levels only", LevelCount = 3, IsActive = true },
            new GridSystemCandidate { Name = "Grid", LineCount = 9 },
            new GridSystemCandidate { Name = "Grid active", LineCount = 9, IsActive = true },
        };
        // Both gridded systems beat the active levels-only one, and the active one of the two
        // wins, at index 2.
        Assert.Equal(2, GridSystemPolicy.Choose(systems));
        Assert.Equal("Grid active (9 lines, 0 levels, active)", GridSystemPolicy.Describe(systems[2]));
    }

    [Fact]
    public void A_group_is_summed_up_for_its_prompt_and_its_workflow()
    {
        var items = Enumerable.Range(0, 3).Select(_ => new ClashModelItem { Name = "Duct", Category = "Ducts" })
            .Append(new ClashModelItem { Name = "Beam", Category = "Framing" }).ToList();
        // Three identical Duct items collapse to one entry with a ×3 count.
        Assert.Equal(new[] { "Duct (×3)", "Beam" }, GroupPromptReducer.Reduce(items).Select(i => i.Name));
        Assert.Single(GroupPromptReducer.Reduce(items, cap: 1));

        var rollup = GroupWorkflowRollup.Aggregate(new[]
        {
            new GroupWorkflowChild { Status = ClashStatus.Approved, Priority = 3, Assignee = " Ana " },
            new GroupWorkflowChild { Status = ClashStatus.Active, Assignee = "ana" },
            new GroupWorkflowChild { Status = ClashStatus.Resolved, Priority = 1, Assignee = "ANA" },
        });
        // Approved, Active and Resolved roll up to Active. Priority 1 is the lowest value set.
        // Assignees that differ only by case and padding agree, and read as the trimmed "Ana".
        Assert.Equal((ClashStatus.Active, 1, "Ana", true), (rollup.Status, rollup.Priority, rollup.Assignee, rollup.HasAssigneeConsensus));
        var split = GroupWorkflowRollup.Aggregate(new[]
        {
            new GroupWorkflowChild { Assignee = "Ana", AssigneeId = "u1" }, new GroupWorkflowChild { Assignee = "Ana", AssigneeId = "u2" },
        });
        // The same name with different ids gives no consensus, and no child sets a priority.
        Assert.Equal((false, null, null), (split.HasAssigneeConsensus, split.Assignee, split.Priority));
        // An array holding only null yields no rollup.
        Assert.Null(GroupWorkflowRollup.Aggregate(new GroupWorkflowChild[] { null }));

        // Tag colours ignore case, and a null tag still gets a six-digit hex colour.
        Assert.Equal(TagColorHasher.BackgroundFor("Fire"), TagColorHasher.BackgroundFor("FIRE"));
        Assert.NotEqual(TagColorHasher.BackgroundFor("Fire"), TagColorHasher.BackgroundFor("Water"));
        Assert.Matches("^#[0-9A-F]{6}$", TagColorHasher.BorderFor(null));

        var rules = new List<string> { "a", "b", "c" };
        // Moving index 2 by -2 brings "c" to the front; moving index 0 further up fails.
        Assert.True(GroupingRuleOrderPolicy.TryMove(rules, 2, -2));
        Assert.Equal(new[] { "c", "a", "b" }, rules);
        Assert.False(GroupingRuleOrderPolicy.TryMove(rules, 0, -1));
    }
}
