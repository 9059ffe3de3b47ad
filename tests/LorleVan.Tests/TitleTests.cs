/*
 * Tests follow the clash-title workflow from run settings through generation, review, apply,
 * recovery and restore. TitleUpdateRunPresenter checks and builds a run. TitleGenerationSession
 * then holds one review row per clash, and TitleUpdatePolicy.GenerateEligibleAsync decides per
 * request whether a title is generated, skipped or failed. Rows move between states through
 * RecordResult, edits, accept flags and resets, and the session can serialise drafts to JSON that
 * TitleRecoveryStore keeps per document and batch. Further tests cover restore plans, prefix
 * formatting, template rendering and the custom naming standard store.
 */
using IxlaZo.Shared.Models;
using LorleVan.Shared.Services;

namespace LorleVan.Tests;

/// <summary>Clash titles: a run from its settings through generation, review, apply, recovery and restore.</summary>
public class TitleTests
{
    /// <summary>
    /// Base instant for the injected clock in the time-left test.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 5, 4, 9, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Each call makes a new Guid, so rows and recovery drafts can be told apart. In the default
    /// template, item 1 has no Type, so it falls back to its Category "Ducts". Neither item has a
    /// level, so the location falls back to layer L2.
    /// </summary>
    private static ClashTitleRequest Request(string structure = "[Element1_Type/Category] vs [Element2_Type/Category] at [Level1/ Layer1]") => new()
    {
        Guid = Guid.NewGuid(),
        IsClashStatusNew = true,
        NamingStructure = structure,
        ClashTestName = "MEP vs STR",
        OriginalClashTitle = "Clash12",
        ClashData = new ClashModel
        {
            ClashModelItems = new()
            {
                new() { Name = "Duct 1", Category = "Ducts", Layer = "L2" },
                new() { Name = "Beam 7", Type = "W12x26", Category = "Structural Framing", Layer = "L3" },
            },
        },
    };

    [Fact]
    public async Task A_title_run_generates_then_the_reviewed_titles_are_applied()
    {
        var input = new TitleUpdateRunInput
        {
            SelectedNaming = "Standard", SelectedNamingSample = "Duct vs Beam", DocumentPath = Path.Combine("Jobs", "Tower.nwd"),
            SelectedTestCount = 1, MappingReady = true, IncludeClashTestName = true,
        };
        // CanGenerate passes with a chosen naming, a document path, one selected test and the
        // mapping ready.
        Assert.True(TitleUpdateRunPresenter.CanGenerate(input));
        var run = TitleUpdateRunPresenter.Build(input);
        // The file name is taken from the document path without its folder. Without a
        // previous-update choice, PreviouslyUpdatedBy is None.
        Assert.Equal(("Tower.nwd", UpdatePreviouslyByOption.None), (run.NavisworksFileName, run.PreviouslyUpdatedBy));

        var session = new TitleGenerationSession();
        var fresh = Request();
        // The run's test-name option is copied only to the fresh request, so only its title gets
        // the test-name prefix.
        fresh.IncludeClashTestName = run.IncludeClashTestName;
        var updatedBefore = Request();
        var unreadable = Request();
        var histories = new Dictionary<ClashTitleRequest, Func<Task<TitleHistorySnapshot>>>
        {
            [fresh] = () => Task.FromResult(new TitleHistorySnapshot()),
            [updatedBefore] = () => Task.FromResult(new TitleHistorySnapshot { HasPriorRecord = true, OriginalTitle = "Clash9" }),
            [unreadable] = () => throw new IOException("history locked"),
        };
        foreach (var request in new[] { fresh, updatedBefore, unreadable })
        {
            var row = session.AddPendingRow(request, "#1", request.ClashTestName, request.OriginalClashTitle, isGroup: false);
            // GenerateEligibleAsync reads the history first and calls the generator only when the
            // history allows. The generator renders from the template and then adds the prefix.
            session.RecordResult(row, await TitleUpdatePolicy.GenerateEligibleAsync(request, histories[request],
                original => Task.FromResult(DeterministicTitleRenderer.TryRender(request, out var title)
                    ? TitleResult.Ok(TitlePrefixFormatter.Format(request, title, original))
                    : TitleResult.Fail("no title")), CancellationToken.None));
        }

        Assert.Equal(new[] { ReviewRowStatus.Generated, ReviewRowStatus.Skipped, ReviewRowStatus.Failed }, session.Rows.Select(r => r.Status));
        // Trace: the template gives "Ducts vs W12x26 at L2", and the test-name prefix is added.
        // The original title "Clash12" is not added, because IncludeOriginalClashTitle is false.
        Assert.Equal("MEP vs STR: Ducts vs W12x26 at L2", session.Rows[0].ProposedTitle);
        // A failing history read gives a Failed row whose detail is a fixed sentence followed by
        // the exception message.
        Assert.Equal("Title history could not be verified: history locked", session.Rows[2].StatusDetail);

        var generated = session.Rows[0];
        generated.UserTitle = "MEP vs STR: Duct through beam at L2";
        // Setting UserTitle moves the row to Edited, and the edited row counts as accepted.
        Assert.Equal((ReviewRowStatus.Edited, 1), (generated.Status, session.AcceptedCount));
        // When the first two titles are the same and the row is not yet applied, applying is
        // allowed.
        Assert.True(TitleUpdatePolicy.CanApplyTitle("Clash12", "Clash12", generated.ProposedTitle, generated.IsApplied));
        var applied = new TitleApplyRowOutcome { ClashGuid = fresh.Guid, WrittenTitle = generated.ProposedTitle, CommitStatus = TitleCommitStatus.Committed };
        session.RecordApplication(generated, applied);

        // Once applied, the row leaves AcceptedCount and appears in AppliedRows.
        Assert.Equal((0, 1), (session.AcceptedCount, session.AppliedRows.Count));
        // After application, the same check is refused: the row is applied and the first two
        // titles now differ.
        Assert.False(TitleUpdatePolicy.CanApplyTitle("Clash12", generated.ProposedTitle, "again", generated.IsApplied));
        // ProposedTitle gave the user's edit, so the written title is the edited one. Restore is
        // allowed only while the clash still shows that written title, and a hand rename blocks
        // it.
        Assert.True(TitleUpdatePolicy.CanRestoreTitle(applied, "MEP vs STR: Duct through beam at L2"));
        Assert.False(TitleUpdatePolicy.CanRestoreTitle(applied, "Renamed by hand"));
    }

    [Fact]
    public void Review_decisions_move_a_row_between_its_states()
    {
        var session = new TitleGenerationSession();
        var row = session.AddPendingRow(Request(), "#1", "T", "Clash1", false);
        row.Accepted = true;
        // A pending row cannot be accepted; the flag stays false.
        Assert.False(row.Accepted);

        session.RecordResult(row, TitleResult.Ok("Duct vs beam"));
        session.EditProposedTitle(row, "Duct vs beam");
        // Editing to the same text as generated leaves the row Generated, not Edited.
        Assert.Equal(ReviewRowStatus.Generated, row.Status);
        session.EditProposedTitle(row, "Duct through beam");
        row.Accepted = false;
        Assert.Equal((ReviewRowStatus.Rejected, false), (row.Status, row.Accepted));
        row.Accepted = true;
        // Accepting again returns the row to Edited rather than Generated, because the edit is
        // kept.
        Assert.Equal((ReviewRowStatus.Edited, true), (row.Status, row.Accepted));
        session.ResetEdit(row);
        // ResetEdit restores the generated text and status.
        Assert.Equal((ReviewRowStatus.Generated, "Duct vs beam"), (row.Status, row.ProposedTitle));
        // With no edit left, regenerating discards nothing.
        Assert.False(session.RegenerateWouldDiscardEdit(row));
        session.ResetForRegenerate(row);
        Assert.Equal((ReviewRowStatus.Pending, false), (row.Status, row.Accepted));

        session.RecordResult(row, TitleResult.Fail("Server requested stop", haltRun: true));
        // A failure with haltRun stops the whole session and keeps the failure message as
        // HaltMessage.
        Assert.Equal((true, "Server requested stop"), (session.Halted, session.HaltMessage));
        session.ResetForRetry(row);
        // Retry puts the row back to Pending and clears the earlier failure detail.
        Assert.Equal((ReviewRowStatus.Pending, null), (row.Status, row.StatusDetail));
    }

    [Fact]
    public void The_time_left_follows_recent_round_trips()
    {
        var now = T0;
        // The clock is injected so each round trip lasts an exact number of seconds.
        var session = new TitleGenerationSession(() => now) { EffectiveParallelism = 2 };
        foreach (var seconds in new[] { 2, 3, 4 })
        {
            var row = session.AddPendingRow(Request(), "#", "T", "C", false);
            session.MarkGenerationStarted(row);
            now = now.AddSeconds(seconds);
            // No estimate is given before a result is recorded; here that means fewer than three
            // finished round trips.
            Assert.Null(session.EstimatedRemaining(10));
            session.RecordResult(row, TitleResult.Ok("x"));
        }
        // Round trips of 2, 3 and 4 s average 3 s. For 10 rows over 2 in parallel that is 3 × 10 /
        // 2 = 15 s.
        Assert.Equal(TimeSpan.FromSeconds(15), session.EstimatedRemaining(10));
        // With nothing left, no estimate is given.
        Assert.Null(session.EstimatedRemaining(0));
    }

    [Fact]
    public void Drafts_survive_a_restart_of_the_same_batch_only()
    {
        var session = new TitleGenerationSession();
        var kept = session.AddPendingRow(Request(), "#1", "T", "Clash1", false);
        session.RecordResult(kept, TitleResult.Ok("AI draft"));
        session.EditProposedTitle(kept, "My title");
        session.RecordResult(session.AddPendingRow(Request(), "#2", "T", "Clash2", false), TitleResult.Fail("x"));

        var recovered = TitleGenerationSession.ParseRecoveryJson(session.ToRecoveryJson());
        // By default only the generated-and-edited row is written; the failed row is left out.
        var draft = Assert.Single(recovered);
        Assert.Equal((kept.Request.Guid.ToString(), "My title", true), (draft.ClashGuid, draft.ProposedTitle, draft.WasEdited));
        var restored = new TitleGenerationSession();
        var row = restored.AddPendingRow(null, draft.ClashLabel, draft.ClashTestName, draft.OriginalTitle, draft.IsGroup);
        // A recovered row has no request, and WasEdited brings it back Edited and accepted.
        restored.RestoreRecoveredRow(row, draft.ProposedTitle, draft.WasEdited);
        Assert.Equal((ReviewRowStatus.Edited, true), (row.Status, row.Accepted));
        // With batch state included, the failed row is written too, giving two drafts.
        Assert.Equal(2, TitleGenerationSession.ParseRecoveryJson(session.ToRecoveryJson(includeBatchState: true)).Count);
        Assert.Null(TitleGenerationSession.ParseRecoveryJson("{not json"));

        var document = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".nwd");
        TitleRecoveryStore.SaveBatch(document, "b-1", "fp-1", session.ToRecoveryJson());
        try
        {
            // The document path matches without regard to case. A different fingerprint or batch
            // id loads nothing.
            Assert.Equal("b-1", TitleRecoveryStore.TryLoadBatch(document.ToUpperInvariant(), "b-1", "fp-1")?.BatchId);
            Assert.Null(TitleRecoveryStore.TryLoadBatch(document, "b-1", "fp-2"));
            Assert.Null(TitleRecoveryStore.TryLoadBatch(document, "b-2", "fp-1"));
        }
        finally
        {
            // Deleted by the scope key built from the document and batch id, so nothing is left in
            // the store. The check after the block confirms it.
            TitleRecoveryStore.Delete(TitleRecoveryStore.ScopeKey(document, "b-1"));
        }
        Assert.Null(TitleRecoveryStore.TryLoad(TitleRecoveryStore.ScopeKey(document, "b-1")));
    }

    [Fact]
    public async Task Restoring_takes_each_recorded_original_and_lists_the_rest()
    {
        Guid known = Guid.NewGuid(), blank = Guid.NewGuid(), failing = Guid.NewGuid();
        var plan = await new TitleRestoreService(guid =>
            guid == known.ToString() ? Task.FromResult("Clash3")
            : guid == blank.ToString() ? Task.FromResult("")
            : throw new IOException()).BuildPlanAsync(new[] { known, blank, failing });

        // A non-empty recorded original can be restored.
        Assert.Equal(new[] { (known, "Clash3") }, plan.Restorable);
        // An empty original and a failed lookup both land in NoRecord, in input order.
        Assert.Equal(new[] { blank, failing }, plan.NoRecord);
        // A continuation callback that answers false cancels with OperationCanceledException.
        await Assert.ThrowsAsync<OperationCanceledException>(() => TitleUpdatePolicy.EnsureContinuationAllowedAsync(() => Task.FromResult(false), CancellationToken.None));
        // A clash that isn't new is skipped before its history is read, in the resources' words.
        var skipped = await new RemoteClashTitleProvider(null).GetTitleAsync(new ClashTitleRequest { NewClashOnly = true }, CancellationToken.None);
        // IsClashStatusNew defaults to false, so with NewClashOnly set the request is skipped.
        // Since no history is read, the null constructor argument is never used.
        Assert.Equal((TitleOutcome.Skipped, "Skipped: the clash isn't new."), (skipped.Outcome, skipped.Error));
    }

    [Fact]
    public void A_title_carries_the_clash_id_and_test_name_as_asked()
    {
        var request = Request();
        // Without prefix options the title is returned unchanged.
        Assert.Equal("Duct vs beam", TitlePrefixFormatter.Format(request, "Duct vs beam", "Clash12"));
        request.IncludeOriginalClashTitle = true;
        // The clash id is taken from the old title after trimming, and the rest of it, " [old]",
        // is dropped.
        Assert.Equal("Clash12: Duct vs beam", TitlePrefixFormatter.Format(request, "Duct vs beam", " Clash12 [old]"));
        request.IncludeClashTestName = true;
        // With both options, the test name is bracketed after the id.
        Assert.Equal("Clash12 [MEP vs STR]: Duct vs beam", TitlePrefixFormatter.Format(request, "Duct vs beam", "Clash12: x"));
        // Without an id in the old title only the test name leads.
        Assert.Equal("MEP vs STR: Duct vs beam", TitlePrefixFormatter.Format(request, "Duct vs beam", "Clash12a"));
        // The extracted id keeps its original case.
        Assert.True(TitlePrefixFormatter.TryExtractClashId("clash7", out var id));
        Assert.Equal("clash7", id);
    }

    [Fact]
    public void A_template_renders_the_clash_without_the_ai()
    {
        var request = Request("[Name1]  /  [NAME2] at [Level2/ Layer2]");
        Assert.True(DeterministicTitleRenderer.TryRender(request, out var title));
        // Placeholders match without regard to case, and runs of spaces collapse to one. Level2 is
        // unset, so Layer2 gives L3.
        Assert.Equal("Duct 1 / Beam 7 at L3", title);
        request.ClashData.GridLocation = "C-4";
        DeterministicTitleRenderer.TryRender(request, out title);
        // Once a grid location is set, it is used instead of the layer.
        Assert.Equal("Duct 1 / Beam 7 at C-4", title);
        // The AI-preferred structure cannot be rendered from a template.
        Assert.False(DeterministicTitleRenderer.TryRender(Request(NamingStandardTexts.AiPreferredStructure), out _));
        request.IsGroup = true;
        // Groups are never rendered from a template.
        Assert.False(DeterministicTitleRenderer.TryRender(request, out _));
        // Matching ignores case and surrounding spaces.
        Assert.True(NamingStandardTexts.IsAiPreferredStructure(" ai preferred naming based on available information: "));
        // In the preview a known placeholder takes its sample value regardless of case. An unknown
        // one such as [Name3] stays as written.
        Assert.Equal("48\" Duct vs [Name3]", NamingTemplatePreview.Render("[name1] vs [Name3]", NamingTemplatePreview.SampleValues()));
    }

    [Fact]
    public void Custom_naming_standards_are_kept_with_unique_names()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        try
        {
            var store = new CustomNamingStandardStore(path);
            // Validate returns an error code, or null when the name and template are acceptable.
            Assert.Equal("name_required", store.Validate(" ", "x", null, null));
            Assert.Equal("template_required", store.Validate("Mine", "", null, null));
            // Names taken by the list passed in are matched after trimming and without regard to
            // case.
            Assert.Equal("name_taken", store.Validate(" standard ", "x", new[] { "Standard" }, null));
            store.Add(new CustomNamingStandard { Name = "Mine", Template = "[Name1]" });
            Assert.Equal("name_taken", store.Validate("MINE", "x", null, null));
            // Editing a standard may keep its own name in another case.
            Assert.Null(store.Validate("mine", "x", null, editingName: "Mine"));

            store.Update("mine", new CustomNamingStandard { Name = "Ours", Template = "[Name2]" });
            // Update finds the standard without regard to case, and fresh stores on the same path
            // see the change, so it is written to the file.
            Assert.Equal(("Ours", "[Name2]"), (new CustomNamingStandardStore(path).All.Single().Name, new CustomNamingStandardStore(path).All.Single().Template));
            store.Delete("OURS");
            Assert.Empty(new CustomNamingStandardStore(path).All);
        }
        finally
        {
            // Removes the temporary file even when an assertion fails.
            File.Delete(path);
        }
    }
}
