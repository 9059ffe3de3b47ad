using LorleVan.Shared.Grouping;

namespace LorleVan.Tests;

public class GroupingTests
{
    private static GroupingClashItem Clash(string a, string b) =>
        new GroupingClashItem { Guid = Guid.NewGuid() }.SetA("Element", "Category", a).SetB("Element", "Category", b);

    [Fact]
    public void Clashes_are_grouped_by_their_pair_of_categories()
    {
        var items = new[] { Clash("Walls", "Ducts"), Clash("Ducts", "Walls"), Clash("Pipes", "Walls"), Clash(null, "Walls") };
        var rule = new GroupingRule { Category = "Element", Property = "Category", Side = GroupingSide.A };
        var pair = new GroupingRule { Category = "Element", Property = "Category", Side = GroupingSide.Pair };

        var bySide = GroupingEngine.ComputeDetailed(items, new[] { rule }, null, " ", 1);
        Assert.Equal(new[] { "Walls", "Ducts", "Pipes" }, bySide.Groups.Select(g => g.Name));
        Assert.Equal(GroupingEngine.NoValueToken, Assert.Single(bySide.Ungrouped).Name);

        var byPair = GroupingEngine.ComputeDetailed(items, new[] { pair }, null, " ", 2);
        var group = Assert.Single(byPair.Groups);
        Assert.Equal("Ducts × Walls", group.Name);
        Assert.Equal(2, group.MemberGuids.Count);
    }
}
