/*
 * Tests the presenters and policies used to choose clash tests. A picker over TestData handles
 * search, result-count filters and anchor-based range toggling. A manager over definition
 * snapshots handles scoping, last-run text, run availability, a run queue and draft validation.
 * The project, grouping and run-publish pickers are tested last. Each fact drives one presenter
 * through a sequence of calls and checks state after each step, so later assertions depend on the
 * mutations before them.
 */
using IxlaZo.Shared.Models;
using LorleVan.Shared.Grouping;
using LorleVan.Shared.RunPublish;
using LorleVan.Shared.Services;

namespace LorleVan.Tests;

/// <summary>Picking, managing and running clash tests.</summary>
public class ClashTestTests
{
    /// <summary>
    /// Guid is set to the name, so the selection anchor can be checked as a plain test name.
    /// </summary>
    private static TestData Test(string name, int clashes) => new() { TestName = name, NumOfClashes = clashes, Guid = name };

    [Fact]
    public void The_picker_filters_ranges_and_totals_the_selected_tests()
    {
        // "Pipes vs Beams" has zero clashes and is hidden by default, which leaves visible indexes
        // 0 = Ducts vs Beams, 1 = Ducts vs Walls, 2 = Cable trays.
        var tests = new[] { Test("Ducts vs Beams", 12), Test("Pipes vs Beams", 0), Test("Ducts vs Walls", 3), Test("Cable trays", 40) };
        var picker = new ClashTestSelectionPresenter(tests);

        // By default only tests with at least one result are shown, and nothing is selected.
        Assert.Equal(new[] { "Ducts vs Beams", "Ducts vs Walls", "Cable trays" }, picker.VisibleRows.Select(r => r.TestName));
        Assert.False(tests[0].IsSelected);
        Assert.False(picker.CanConfirm);

        // A plain toggle selects Cable trays and makes it the anchor for the range toggle that
        // follows.
        picker.ToggleVisibleRow(picker.VisibleRows[2], extendFromAnchor: false);
        // Extending from the anchor at index 2 to index 0 selects all three visible rows.
        picker.ToggleVisibleRow(picker.VisibleRows[0], extendFromAnchor: true);
        // Three tests totalling 12 + 3 + 40 = 55 results; the count is a long.
        Assert.Equal((3, 55L), (picker.SelectedSummary.TestCount, picker.SelectedSummary.ResultCount));
        // tests[2] is the middle row of the range, which shows that range selection is written
        // back to the TestData objects.
        Assert.True(tests[2].IsSelected);
        // The anchor stays on the first clicked row after a range toggle.
        Assert.Equal("Cable trays", picker.SelectionAnchorGuid);

        // Filtering hides rows and drops their selection.
        picker.SearchText = " ducts ";
        // The padded, lower-case search matches both "Ducts" names, and Cable trays loses its
        // selection once hidden.
        Assert.Equal(new[] { "Ducts vs Beams", "Ducts vs Walls" }, picker.SelectedTests.Select(t => t.TestName));
        Assert.True(picker.AreAllVisibleSelected);
        // The All comparison ignores the threshold, so both rows stay visible and selected.
        picker.ResultComparison = ClashResultCountComparison.All;
        picker.ResultThreshold = 5;
        Assert.Equal(2, picker.SelectedTestCount);
        // With AtMost 5, Ducts vs Walls (3) passes and Ducts vs Beams (12) is hidden, which also
        // drops its selection.
        picker.ResultComparison = ClashResultCountComparison.AtMost;
        Assert.Equal("Ducts vs Walls", Assert.Single(picker.SelectedTests).TestName);
        // The anchor is hidden, so a shift-click toggles the one row and moves the anchor.
        Assert.True(picker.ToggleVisibleRow(picker.VisibleRows[0], extendFromAnchor: true));
        // The only visible row was selected, so the toggle clears it, leaving 0 selected; the
        // anchor moves to that row.
        Assert.Equal(("Ducts vs Walls", 0), (picker.SelectionAnchorGuid, picker.SelectedTestCount));

        // A search that hides every row gives NoFilterMatches, which differs from NoTests below.
        picker.SearchText = "nothing";
        Assert.Equal(ClashTestSelectionEmptyState.NoFilterMatches, picker.EmptyState);
        // A null list is accepted and treated as having no tests.
        picker.SetTests(null);
        Assert.Equal(ClashTestSelectionEmptyState.NoTests, picker.EmptyState);
        // Exactly 2 rejects a test with 3 results.
        Assert.False(new ClashTestFilterCriteria { ResultComparison = ClashResultCountComparison.Exactly, ResultThreshold = 2 }.Matches(Test("a", 3)));
        // All matches even a zero-result test, regardless of the threshold.
        Assert.True(new ClashTestFilterCriteria { ResultComparison = ClashResultCountComparison.All, ResultThreshold = 9 }.Matches(Test("a", 0)));
    }

    /// <summary>
    /// Each snapshot gets a new Id; the defaults give a Hard test between Ducts and Beams that has
    /// never run.
    /// </summary>
    private static ClashTestDefinitionSnapshot Snapshot(string name, string type = "Hard", string setB = "Beams", DateTime? lastRun = null, int results = 0, string status = "Active")
        => new() { Id = Guid.NewGuid(), Name = name, TestTypeKey = type, SetAName = "Ducts", SetBName = setB, LastRun = lastRun, ResultCount = results, Status = status };

    [Fact]
    public void The_test_manager_scopes_searches_formats_and_runs_tests()
    {
        // The relative last-run texts asserted below come from offsets against this moment: 5
        // minutes, 200 days and never.
        var now = DateTime.Now;
        var a = Snapshot("A", lastRun: now.AddMinutes(-5), results: 12);
        var b = Snapshot("B", "HardConservative", "Walls", now.AddDays(-200), 60);
        var c = Snapshot("C", "Clearance", status: "New");
        var manager = new ClashTestManagerPresenter();

        // The scope lists b twice; selecting a and b gives 2 tests and 12 + 60 = 72 results.
        manager.SetTests(new[] { a, b, c }, scopeIds: new[] { a.Id, b.Id, b.Id }, selectedIds: new[] { a.Id, b.Id });
        Assert.True(manager.IsScoped);
        Assert.Equal((2, 72), (manager.SelectedCount, manager.SelectedResultCount));
        // The search reaches the set names; rows it hides lose their selection.
        manager.ApplyFilter("walls");
        // "walls" matches only b through its SetBName, so a is hidden and deselected.
        Assert.Equal(new[] { b.Id }, manager.SelectedIds);
        // Clearing the search does not restore a's selection, and ShowAll drops the scope but
        // keeps b selected.
        manager.ApplyFilter("");
        manager.ShowAll(new[] { a, b, c });
        Assert.Equal((false, 3), (manager.IsScoped, manager.Rows.Count));
        Assert.Equal(new[] { b.Id }, manager.SelectedIds);

        var rowA = manager.Rows[0];
        // 200 days reads as "6 mo ago", and a null LastRun reads as "Never".
        Assert.Equal(("5 min ago", "6 mo ago", "Never"), (rowA.LastRunDisplay, manager.Rows[1].LastRunDisplay, manager.Rows[2].LastRunDisplay));
        // The key "HardConservative" is shown as "Hard (conservative)"; 60 results rate High and
        // 12 rate Medium.
        Assert.Equal(("Hard (conservative)", ClashTestIssueVolume.High, ClashTestIssueVolume.Medium), (manager.Rows[1].Type, manager.Rows[1].IssueVolume, rowA.IssueVolume));
        Assert.Equal("Hard: elements whose geometry intersects.", rowA.TypeDescription);
        // Switching off relative mode makes the rows show LastRun in the general "g" date format.
        manager.SetLastRunMode(false);
        Assert.Equal(a.LastRun!.Value.ToString("g"), rowA.LastRunDisplay);
        // A run one minute in the future still reads "Just now" in relative mode.
        Assert.Equal("Just now", ClashTestLastRunPresentation.Display(now.AddMinutes(1), now, true));

        // With the second flag set, the result is UnsavedChanges; with it cleared, the rows'
        // CanRun values decide the outcome.
        Assert.Equal(ClashTestRunAvailability.UnsavedChanges, ClashTestManagerActionPolicy.GetRunAvailability(false, true, manager.Rows));
        b.CanRun = false;
        Assert.Equal(ClashTestRunAvailability.SelectionUnavailable, ClashTestManagerActionPolicy.GetRunAvailability(false, false, manager.Rows));
        // Only a test without a usable run, or one the caller changed, starts selected.
        Assert.Equal(new[] { a.Id, c.Id }, ClashTestInitialSelectionPolicy.Resolve(new[] { a, b, c }, new[] { a.Id }));

        // a is queued twice but counted once, giving TotalCount 3.
        var queue = new ClashTestRunQueuePresenter(new[] { a.Id, b.Id, a.Id, c.Id });
        // The first id taken is recorded as a success and the second as missing, which counts as a
        // failure.
        queue.RecordSuccess(queue.TakeNext()!.Value);
        queue.RecordMissing(queue.TakeNext()!.Value);
        // After a stop request, TakeNext returns null even though c has not run.
        queue.RequestStop();
        Assert.Null(queue.TakeNext());
        Assert.Equal((true, 3, 1, 1), (queue.WasStopped, queue.TotalCount, queue.SucceededCount, queue.FailedCount));

        // The draft copies a, and its name " b " collides with B after trimming and case folding.
        // Equal set ids and a NaN tolerance add the other two issues, which are reported in the
        // order asserted.
        var draft = a.CreateDraft();
        draft.Name = " b ";
        draft.SetBId = draft.SetAId = Guid.NewGuid();
        draft.ToleranceMeters = double.NaN;
        Assert.Equal(new[] { ClashTestDefinitionIssueCode.InvalidTolerance, ClashTestDefinitionIssueCode.SelectionsMustDiffer, ClashTestDefinitionIssueCode.DuplicateName },
            ClashTestDefinitionValidator.Validate(draft, new[] { a, b }).Issues.Select(i => i.Code));
        // Two flag combinations that differ in the third and fifth arguments classify as Complex
        // and Missing.
        Assert.Equal(ClashTestSelectionKind.Complex, ClashTestSelectionClassifier.Classify(false, true, true, true, false));
        Assert.Equal(ClashTestSelectionKind.Missing, ClashTestSelectionClassifier.Classify(false, true, false, true, true));
    }

    [Fact]
    public void The_project_grouping_and_publish_pickers_keep_only_what_can_be_seen_and_changed()
    {
        // The project id must match exactly: "P2" does not restore "p2".
        Assert.Equal("p2", ClashTestPickerProjectPolicy.RestorePreferredProjectId(new[] { "p1", "p2" }, "p2"));
        Assert.Null(ClashTestPickerProjectPolicy.RestorePreferredProjectId(new[] { "p1", "P2" }, "p2"));

        var ducts = new GroupingTestOption { Id = Guid.NewGuid(), Name = "Ducts vs Beams", ClashCount = 12 };
        var pipes = new GroupingTestOption { Id = Guid.NewGuid(), Name = "Pipes", ClashCount = -3 };
        var grouping = new GroupingTestSelectionPresenter();
        // A search applied before any tests are set still filters them once SetTests runs.
        grouping.ApplyFilter("ducts");
        grouping.SetTests(new[] { ducts, pipes }, new[] { ducts.Id, pipes.Id });
        // pipes is hidden by the "ducts" search, so only ducts keeps its selection.
        Assert.Equal(new[] { ducts.Id }, grouping.SelectedIds);
        grouping.ApplyFilter(null);
        // An unknown id is dropped, and pipes' negative clash count adds 0 to the total.
        grouping.SetSelectedIds(new[] { pipes.Id, Guid.NewGuid() });
        Assert.Equal((1, 0), (grouping.SelectedCount, grouping.SelectedClashCount));

        // Row 2 cannot be toggled, and it starts included.
        var rows = Enumerable.Range(0, 4).Select(i => new RunPublishTestChoice { Id = Guid.NewGuid(), CanToggle = i != 2 }).ToList();
        rows[2].Included = true;
        var publish = new RunPublishTestSelectionPresenter();
        // A row that cannot be toggled is not kept as an anchor.
        publish.RememberAnchor(rows[2]);
        Assert.Null(publish.AnchorId);
        // With no anchor, a range toggle acts on row 0 alone and makes it the anchor.
        Assert.True(publish.Toggle(rows, rows[0], extendFromAnchor: true));
        // The range from row 0 to row 3 turns on rows 1 and 3; row 2 is already included.
        Assert.True(publish.Toggle(rows, rows[3], extendFromAnchor: true));
        Assert.Equal(new[] { true, true, true, true }, rows.Select(r => r.Included));
        Assert.Equal(rows[0].Id, publish.AnchorId);
        // A row already in the clash set stays included when a range turns the others off.
        publish.Toggle(rows, rows[3], extendFromAnchor: true);
        Assert.Equal(new[] { false, false, true, false }, rows.Select(r => r.Included));
        // A plain toggle on a row that cannot change returns false.
        Assert.False(publish.Toggle(rows, rows[2], extendFromAnchor: false));
    }
}
