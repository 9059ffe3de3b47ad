/*
 * Drives the run-and-publish coordinator against an in-memory host, then checks the parts around a
 * publication: the recovery journal and plan store, scope and context checks on a prepared
 * payload, update-response classification, the matrix stage, the lifecycle monitor, the reliable
 * start coordinator and failure parser, and context model identity, planning, partitioning and
 * tile transfer. The host and cloud classes record every call in a list, so assertions can pin
 * down the exact order of operations. The monitor tests keep time in a local variable that the
 * injected delay advances, so polling never waits in real time.
 */
using LorleVan.Shared.ContextLibrary;
using LorleVan.Shared.Helpers;
using LorleVan.Shared.Models;
using LorleVan.Shared.RunPublish;
using LorleVan.Shared.Services;

namespace LorleVan.Tests;

/// <summary>Running and publishing batches of clash tests, the cloud's publish lifecycle, and context models.</summary>
public class PublishingTests
{
    /// <summary>The host's side of a batch, as the calling program hands it in: a document with tests that run, group, title, capture and publish.</summary>
    private sealed class Operations : IRunPublishOperations
    {
        /// <summary>
        /// LoadTestsAsync hands out a ToList copy of this list, so the coordinator reads a snapshot
        /// rather than the live list.
        /// </summary>
        public readonly List<RunPublishTest> Tests = new();
        /// <summary>
        /// Records run, group, titles and publish calls in order. Capture is not recorded, so only
        /// its count shows up, inside the publish entry.
        /// </summary>
        public readonly List<string> Calls = new();
        /// <summary>
        /// By default every publish completes with a set id of "set-" plus the destination name.
        /// Tests swap this delegate to throw or to edit the plan mid-batch.
        /// </summary>
        public Func<RunPublishDestination, RunPublishPublicationResult> Publish = d => new() { State = RunPublishState.Completed, ClashSetId = "set-" + d.Name };
        /// <summary>
        /// ApplicationCompleted is true here. Replacing it with a fresh result, where the flag is
        /// false, makes the coordinator stop every destination before capture.
        /// </summary>
        public RunPublishTitleResult Titles = new() { ApplicationCompleted = true };
        /// <summary>
        /// Set to false to make the coordinator refuse the whole batch with a document-changed
        /// message.
        /// </summary>
        public bool IsDocumentCurrent { get; set; } = true;

        public Task<IReadOnlyList<RunPublishTest>> LoadTestsAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<RunPublishTest>>(Tests.ToList());
        public Task<RunPublishTest> RunTestAsync(Guid id, CancellationToken ct)
        {
            // Single throws for an id the host never loaded, so any attempt to run a missing test
            // would fail the test loudly.
            var test = Tests.Single(t => t.Id == id);
            Calls.Add("run " + test.Name);
            // Returns a new test marked Complete with the current time and the stored ResultCount.
            // The entry in Tests is left unchanged.
            return Task.FromResult(new RunPublishTest { Id = id, Name = test.Name, Status = "Complete", LastRun = DateTime.Now, ResultCount = test.ResultCount });
        }
        public Task<RunPublishStepResult> GroupTestAsync(Guid id, CancellationToken ct) { Calls.Add("group " + Tests.Single(t => t.Id == id).Name); return Task.FromResult(new RunPublishStepResult()); }
        /// <summary>
        /// Records only the id count. In the first test, "titles 3" shows that the reused, rerun
        /// and empty tests are all titled in one call.
        /// </summary>
        public Task<RunPublishTitleResult> UpdateTitlesAsync(IReadOnlyList<Guid> ids, CancellationToken ct) { Calls.Add("titles " + ids.Count); return Task.FromResult(Titles); }
        /// <summary>
        /// The capture total is the sum of ResultCount over the destination's effective tests. For
        /// Tower, Ducts 4 plus Walls 3 gives the 7 seen in "publish Tower 7".
        /// </summary>
        public Task<RunPublishCapture> CaptureAsync(RunPublishDestination destination, CancellationToken ct)
            => Task.FromResult(new RunPublishCapture { ResultCount = Tests.Where(t => destination.EffectiveTestIds.Contains(t.Id)).Sum(t => t.ResultCount) });
        public Task<RunPublishPublicationResult> PublishAsync(RunPublishDestination destination, RunPublishCapture capture, CancellationToken ct)
        {
            Calls.Add("publish " + destination.Name + " " + capture.ResultCount);
            return Task.FromResult(Publish(destination));
        }
    }

    /// <summary>
    /// A current test has status Complete and a LastRun time; otherwise it is "New" with no
    /// LastRun. The first test relies on this to decide which tests need running.
    /// </summary>
    private static RunPublishTest Test(string name, int results, bool current = true)
        => new() { Id = Guid.NewGuid(), Name = name, ResultCount = results, Status = current ? "Complete" : "New", LastRun = current ? DateTime.Now : null };

    [Fact]
    public async Task A_batch_runs_groups_titles_and_publishes_each_destination()
    {
        var ops = new Operations();
        var ducts = Test("Ducts", 4, current: false);
        var walls = Test("Walls", 3);
        var empty = Test("Empty", 0);
        ops.Tests.AddRange(new[] { ducts, walls, empty });
        // An id that LoadTestsAsync never returns, used to make a destination reference a test the
        // document lacks.
        var missing = Guid.NewGuid();
        // Tower mixes a stale test (Ducts) with a current one (Walls). Lost references the missing
        // id. None holds only a test with zero results.
        var tower = new RunPublishDestination { Name = "Tower", TestIds = { ducts.Id, walls.Id } };
        var lost = new RunPublishDestination { Name = "Lost", TestIds = { walls.Id, missing } };
        var none = new RunPublishDestination { Name = "None", TestIds = { empty.Id } };
        var plan = new RunPublishPlan { ApplyGrouping = true, GenerateTitles = true, Destinations = { tower, lost, none } };
        var activity = new List<RunPublishActivity>();
        var checkpoints = 0;

        // The checkpoint and activity callbacks are optional. Here they count checkpoints and
        // collect per-test activity so both can be asserted.
        var result = await new RunPublishCoordinator().RunAsync(plan, ops, CancellationToken.None, checkpoint: () => checkpoints++, activity: activity.Add);

        // Only the stale Ducts test runs, but grouping covers all three loaded tests. Titles are
        // applied once. Only Tower reaches publish: Lost is blocked and None has nothing to send.
        Assert.Equal(new[] { "run Ducts", "group Ducts", "group Walls", "group Empty", "titles 3", "publish Tower 7" }, ops.Calls);
        // Destination results keep plan order: Tower, Lost, None.
        Assert.Equal(new[] { RunPublishState.Completed, RunPublishState.Blocked, RunPublishState.NothingToPublish }, result.Destinations.Select(d => d.State));
        // The blocking message lists the missing test id itself.
        Assert.Equal("Missing source tests: " + missing, result.Destinations[1].Message);
        // After a successful publish, the returned clash set id is written back onto the
        // destination object.
        Assert.Equal("set-Tower", tower.ExistingSetId);
        Assert.Equal(new[] { ducts.Id, walls.Id }, tower.RequiredTestIds);
        // The missing id still gets an entry in result.Tests, keyed by its Guid and marked
        // unsuccessful.
        Assert.False(result.Tests[missing].Success);
        // Walls was already current, so its activity says Reused rather than run. The missing id's
        // final activity state is Missing.
        Assert.Contains(activity, a => a.Id == walls.Id.ToString() && a.State == "Reused");
        Assert.Equal("Missing", activity.Last(a => a.Id == missing.ToString()).State);
        Assert.Equal(2, checkpoints);
    }

    [Fact]
    public async Task A_batch_stops_on_changes_and_flags_an_uncertain_publication()
    {
        var ops = new Operations();
        var ducts = Test("Ducts", 4);
        ops.Tests.Add(ducts);
        var tower = new RunPublishDestination { Name = "Tower", TestIds = { ducts.Id } };
        var plan = new RunPublishPlan { Destinations = { tower } };

        // A failed upload may have reached the cloud: it is Ambiguous, and the next pass blocks until it is checked.
        ops.Publish = _ => throw new HttpRequestException("timeout");
        // A thrown HttpRequestException during publish yields Ambiguous, not Failed. The
        // UnresolvedSubmission flag lands on the destination object itself, so it carries into the
        // next pass with the same plan.
        var first = await new RunPublishCoordinator().RunAsync(plan, ops, CancellationToken.None);
        Assert.Equal((RunPublishState.Ambiguous, true), (first.Destinations[0].State, tower.UnresolvedSubmission));
        // A new coordinator still sees the flag on the destination and blocks instead of
        // publishing again.
        var second = await new RunPublishCoordinator().RunAsync(plan, ops, CancellationToken.None);
        Assert.Equal(RunPublishState.Blocked, second.Destinations[0].State);
        Assert.StartsWith("An earlier submission", second.Destinations[0].Message);

        // Titles that did not apply stop every destination before capture.
        tower.UnresolvedSubmission = false;
        // Titles are turned on while ops.Titles has ApplicationCompleted false, which stops
        // publication before any capture.
        plan.GenerateTitles = true;
        ops.Titles = new RunPublishTitleResult();
        Assert.Equal("Title application did not return a confirmed outcome. Publication was stopped.",
            (await new RunPublishCoordinator().RunAsync(plan, ops, CancellationToken.None)).Destinations[0].Message);

        // The plan edited while the batch runs, or another document, blocks what has not started.
        plan.GenerateTitles = false;
        // The plan is changed during the publish callback. Even though that publish reports
        // Completed, the coordinator marks the destination Ambiguous because its settings moved
        // mid-run.
        ops.Publish = d => { plan.ForceRerunAll = true; return new() { State = RunPublishState.Completed, ClashSetId = "s" }; };
        var edited = await new RunPublishCoordinator().RunAsync(plan, ops, CancellationToken.None);
        Assert.Equal((RunPublishState.Ambiguous, "The selected tests or workflow settings changed during execution. Review the batch again."), (edited.Destinations[0].State, edited.Destinations[0].Message));
        // With the document no longer current, even an empty plan is refused. The refusal is
        // reported under Guid.Empty in Tests.
        ops.IsDocumentCurrent = false;
        Assert.Equal("The active document or account changed. Review this batch again.",
            (await new RunPublishCoordinator().RunAsync(new RunPublishPlan(), ops, CancellationToken.None)).Tests[Guid.Empty].Message);

        // While the gate is held, any further RunAsync throws InvalidOperationException. Disposing
        // the using block releases the gate.
        using (RunPublishOperationGate.TryEnter())
            await Assert.ThrowsAsync<InvalidOperationException>(() => new RunPublishCoordinator().RunAsync(plan, ops, CancellationToken.None));
    }

    [Fact]
    public void The_publication_journal_keeps_its_fingerprint_scope_and_unresolved_request()
    {
        var a = Guid.NewGuid();
        var b = Guid.NewGuid();
        var plan = new RunPublishPlan { DocumentIdentity = "doc" };
        // Two destinations that differ only in test order, the case of context names and a blank
        // context name must fingerprint the same.
        var one = new RunPublishDestination { Id = "d", TestIds = { a, b }, ContextModels = { "ctx", "CTX", "" } };
        var two = new RunPublishDestination { Id = "d", TestIds = { b, a }, ContextModels = { "Ctx" } };
        Assert.Equal(RunPublishRecoveryStore.Configuration(plan, one), RunPublishRecoveryStore.Configuration(plan, two));
        two.MatrixChoiceMode = PreparedMatrixChoiceMode.None;
        // The configuration is JSON, and MatrixChoiceMode is written as a number: None appears as
        // 2.
        Assert.Contains("\"MatrixChoiceMode\":2", RunPublishRecoveryStore.Configuration(plan, two));
        // Scope keys keep part boundaries, so "a"+"bc" and "ab"+"c" do not collide.
        Assert.NotEqual(RunPublishStore.ScopeKey("a", "bc", "", ""), RunPublishStore.ScopeKey("ab", "c", "", ""));

        // A unique temporary directory isolates the stores and is deleted in finally, even when an
        // assertion fails.
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        try
        {
            var scope = RunPublishStore.ScopeKey("user", "prod", "org", "fed");
            var destination = Guid.NewGuid().ToString();
            var request = new PreparedPublicationRequest { DocumentIdentity = "doc", OrganizationId = "Org", TestIds = { "t1" }, RequestKey = Guid.NewGuid() };
            // The payload lists "T1" and "t1" while the request has "t1", and organization ids
            // differ only by case. Save still accepts them as the same scope.
            var payload = new PreparedPublicationPayload("doc", new[] { "T1", "t1" }, "m", "[]", "{}", "{}", "sig", 1, "org");
            var store = new RunPublishRecoveryStore(dir);
            store.Save(scope, destination, new RunPublishRecovery { Request = request, Payload = payload, Submission = new() { RequestKey = request.RequestKey, OrganizationId = "ORG" } });
            // A saved recovery with a submission stays listed as unresolved for its scope.
            Assert.Single(store.LoadUnresolved(scope));

            var changed = new PreparedPublicationPayload("doc", new[] { "t1" }, "m", "[1]", "{}", "{}", "sig", 1, "org");
            // Saving different payload content ("[1]" instead of "[]") under the same request key
            // is rejected, so a journalled request cannot be silently replaced.
            Assert.Throws<InvalidOperationException>(() => store.Save(scope, destination, new RunPublishRecovery { Request = request, Payload = changed, Submission = new() { RequestKey = request.RequestKey, OrganizationId = "org" } }));
            // Once the request key is marked resolved, the entry no longer appears in
            // LoadUnresolved.
            store.MarkResolved(scope, destination, request.RequestKey);
            Assert.Empty(store.LoadUnresolved(scope));

            var plans = new RunPublishStore(dir);
            plans.Save(scope, new RunPublishPlan { DocumentIdentity = "doc", Version = 2 });
            // A plan saved with Version 2 is not handed back: Load returns null for it.
            Assert.Null(plans.Load(scope));
        }
        finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
    }

    [Fact]
    public void The_prepared_publication_checks_its_scope_context_and_update_responses()
    {
        var payload = new PreparedPublicationPayload("doc", new[] { "a", "A", "b" }, "m", "[]", "{}", "{}", "sig", 2, "org");
        // Test ids are compared as case-insensitive sets ("B","a" matches "a","A","b"), and
        // organization ids ignore case.
        payload.ValidateScope(new PreparedPublicationRequest { DocumentIdentity = "doc", OrganizationId = "ORG", TestIds = { "B", "a" } });
        // A request that covers only part of the captured tests fails with the scope-changed
        // message.
        Assert.Equal("The publication test scope changed after capture.", Assert.Throws<InvalidOperationException>(() =>
            payload.ValidateScope(new PreparedPublicationRequest { DocumentIdentity = "doc", OrganizationId = "org", TestIds = { "a" } })).Message);
        // The document identity is compared with case, so "DOC" does not match "doc".
        Assert.Throws<InvalidOperationException>(() => payload.ValidateScope(new PreparedPublicationRequest { DocumentIdentity = "DOC", OrganizationId = "org", TestIds = { "a", "b" } }));

        var context = new PreparedContextSelection { Mode = PreparedContextMode.PublishSelection, SelectedNames = { "Site", " " } };
        // The blank selected name is ignored and "Site" matches "site" regardless of case.
        context.Validate(new[] { "site" });
        context.SelectedNames.Add("Roads");
        // Only names with no available match are listed in the message.
        Assert.Equal("Selected context models are missing: Roads", Assert.Throws<InvalidOperationException>(() => context.Validate(new[] { "site" })).Message);
        // RemoveAll needs no available list; validating it with null does not throw.
        new PreparedContextSelection { Mode = PreparedContextMode.RemoveAll }.Validate(null);

        var key = Guid.NewGuid();
        // A 202 that carries both a job id and a status URL counts as accepted and settled: not
        // ambiguous and not finished yet.
        var pending = PreparedUpdateResponsePolicy.Classify(202, key, "s", "job", "https://status");
        Assert.Equal((true, false, false), (pending.Submission!.Accepted, pending.Submission.Ambiguous, pending.CompletedSynchronously));
        // A 202 without a status URL is accepted but ambiguous.
        Assert.True(PreparedUpdateResponsePolicy.Classify(202, key, "s", "job").Submission!.Ambiguous);
        Assert.True(PreparedUpdateResponsePolicy.Classify(200, key, "s").CompletedSynchronously);
        // A 503 is not accepted. Status 0, meaning no HTTP status was received, is ambiguous.
        Assert.Equal((false, true), (PreparedUpdateResponsePolicy.Classify(503, key, "s").Submission!.Accepted, PreparedUpdateResponsePolicy.Classify(0, key, "s").Submission!.Ambiguous));
        // Blank job ids never match each other.
        Assert.False(PreparedUpdateResponsePolicy.MatchesJob(" ", " "));

        var buffer = new PreparedPublicationProgressBuffer();
        // The buffer keeps the latest stage and the latest transfer counts apart. The later
        // "ingest" report has no Transfer, so the 5 sent bytes survive.
        buffer.Report(new PreparedPublicationProgress { Stage = "upload", Transfer = new ContextTransferProgress { SentBytes = 5 } });
        buffer.Report(new PreparedPublicationProgress { Stage = "ingest" });
        buffer.Drain(out var stage, out var counts);
        Assert.Equal(("ingest", 5L), (stage!.Stage, counts!.SentBytes));
        // Drain empties the buffer, so the second drain gives null for both.
        buffer.Drain(out stage, out counts);
        Assert.Null(stage ?? (object?)counts);

        var outcome = new PreparedPublicationOutcome { Grid = PreparedPublicationStepState.Completed, Warnings = { "w1" } };
        var restored = new PreparedPublicationOutcome { Warnings = { "w0" } };
        // Restore copies step states and appends captured warnings after the target's own (w0 then
        // w1), but leaves Completed false.
        PreparedPublicationPostSteps.Capture(outcome).Restore(restored);
        Assert.Equal((PreparedPublicationStepState.Completed, false), (restored.Grid, restored.Completed));
        Assert.Equal(new[] { "w0", "w1" }, restored.Warnings);
    }

    /// <summary>The cloud's matrix assignment for one clash set, as the web API keeps it.</summary>
    private sealed class MatrixCloud : IPreparedMatrixClient
    {
        /// <summary>
        /// Revision is a numeric string that ApplyAsync increments. Explicit marks an assignment
        /// that was set on purpose.
        /// </summary>
        public PreparedMatrixAssignment Current = new() { MatrixId = "m0", Revision = "1", Explicit = false };
        public readonly List<string> Calls = new();
        /// <summary>
        /// Each read returns a new object, so a caller cannot change Current through the returned
        /// value.
        /// </summary>
        public Task<PreparedMatrixAssignment> ReadAsync(string setId, CancellationToken ct) { Calls.Add("read"); return Task.FromResult(new PreparedMatrixAssignment { MatrixId = Current.MatrixId, Revision = Current.Revision, Explicit = Current.Explicit }); }
        public Task ValidateAsync(string matrixId, string? existingSetId, string? projectId, CancellationToken ct) { Calls.Add("validate " + matrixId); return Task.CompletedTask; }
        public Task<PreparedMatrixAssignment> ApplyAsync(string setId, string matrixId, string expectedRevision, CancellationToken ct)
        {
            Calls.Add("apply " + matrixId + "@" + expectedRevision);
            // Applying moves the revision up by one and marks the assignment explicit; m0 at "1"
            // becomes m1 at "2". The expected revision is only logged, never checked here.
            Current = new() { MatrixId = matrixId, Revision = (int.Parse(Current.Revision!) + 1).ToString(), Explicit = true };
            return ReadAsync(setId, ct);
        }
        public Task<string> EnqueueAnalysisAsync(string setId, string requestKey, string expectedRevision, CancellationToken ct) { Calls.Add("analyse " + requestKey); return Task.FromResult("Queued"); }
    }

    [Fact]
    public async Task The_matrix_stage_assigns_once_analyses_once_and_refuses_a_moved_assignment()
    {
        var cloud = new MatrixCloud();
        var stage = new PreparedMatrixStage();
        var saves = 0;
        // Persist is counted but never asserted; the runner only needs a callback it can await
        // after state changes.
        Func<Task> persist = () => { saves++; return Task.CompletedTask; };
        var runner = new PreparedMatrixStageRunner(cloud);

        // Prepare validates the chosen matrix and records the cloud's current assignment (m0 at
        // revision 1) as the baseline.
        await runner.PrepareAsync(PreparedMatrixChoiceMode.Selected, "m1", "set", "p", stage, persist, CancellationToken.None);
        Assert.Equal(("m0", "1"), (stage.Baseline!.MatrixId, stage.Baseline.Revision));
        // The first run applies m1 against baseline revision 1. Analysis is then queued with a key
        // built from the request key and the new revision 2.
        await runner.RunAsync(PreparedMatrixChoiceMode.Selected, "m1", "set", "key", stage, persist, CancellationToken.None);
        // A second identical run adds no apply or analyse call, so completed steps are not
        // repeated.
        await runner.RunAsync(PreparedMatrixChoiceMode.Selected, "m1", "set", "key", stage, persist, CancellationToken.None);
        Assert.Equal(new[] { "validate m1", "read", "read", "apply m1@1", "read", "analyse key:matrix-analysis:2", "read" }, cloud.Calls);
        Assert.Equal((true, true, "Queued"), (stage.AssignmentCompleted, stage.AnalysisQueued, stage.AnalysisState));

        // Someone else moved the matrix after it was assigned: applying again would overwrite their choice.
        cloud.Current = new() { MatrixId = "m9", Revision = "7", Explicit = true };
        await Assert.ThrowsAsync<InvalidOperationException>(() => runner.RunAsync(PreparedMatrixChoiceMode.Selected, "m1", "set", "key", stage, persist, CancellationToken.None));
        // No matrix means no analysis.
        var none = new PreparedMatrixStage();
        cloud.Current = new() { MatrixId = null, Revision = "8", Explicit = true };
        // With mode None and no matrix id, the stage records that analysis was not requested and
        // queues nothing.
        await runner.RunAsync(PreparedMatrixChoiceMode.None, null, "set", "key", none, persist, CancellationToken.None);
        Assert.Equal(("Not requested: no matrix", false), (none.AnalysisState, none.AnalysisQueued));
        // Selected mode with a blank matrix id is rejected during preparation.
        await Assert.ThrowsAsync<InvalidOperationException>(() => runner.PrepareAsync(PreparedMatrixChoiceMode.Selected, " ", null, "p", none, persist, CancellationToken.None));
        cloud.Current.Revision = null;
        // Default mode cannot continue when the cloud reports no revision to apply against.
        await Assert.ThrowsAsync<InvalidOperationException>(() => runner.RunAsync(PreparedMatrixChoiceMode.Default, null, "set", "key", new PreparedMatrixStage(), persist, CancellationToken.None));
    }

    [Fact]
    public async Task The_publish_lifecycle_is_watched_until_it_ends_or_is_detached()
    {
        // The clock starts at the Unix epoch and moves only when the monitor's delay callback adds
        // to it.
        var now = DateTimeOffset.UnixEpoch;
        // The reads happen in order: still pending, a transport failure, then a completed job
        // whose granular status reports 2 failures.
        var reads = new Queue<Func<ClashPublishStatusRead>>(new Func<ClashPublishStatusRead>[]
        {
            () => ClashPublishStatusRead.Ok(new() { RuntimeStatus = "Pending" }),
            () => throw new HttpRequestException(),
            () => ClashPublishStatusRead.Ok(new() { LifecycleState = "Completed", GranularStatus = "Failed", FailedCount = 2 }),
        });
        // A zero queue-warning threshold makes the very first Pending report carry the queue-delay
        // warning.
        var monitor = new ClashPublishLifecycleMonitor(new ClashPublishLifecycleOptions { QueueWarningAfter = TimeSpan.Zero }, () => now,
            (d, ct) => { now += d; return Task.CompletedTask; });
        var updates = new List<ClashPublishLifecycleUpdate>();

        var last = await monitor.MonitorAsync(ct => Task.FromResult(reads.Dequeue()()), updates.Add, CancellationToken.None);

        // Pending maps to Queued. The exception shows as ConnectionLost, yet polling goes on.
        // Completed with granular Failed ends as CompletedWithWarnings.
        Assert.Equal(new[] { ClashPublishLifecycleState.Queued, ClashPublishLifecycleState.ConnectionLost, ClashPublishLifecycleState.CompletedWithWarnings }, updates.Select(u => u.State));
        Assert.True(updates[0].QueueDelayWarning);
        // Elapsed comes from the local clock, so the 3 seconds are purely the sum of the monitor's
        // own delays.
        Assert.Equal((true, TimeSpan.FromSeconds(3)), (last.MayRunPostPublishSteps, last.Elapsed));

        // A job seen live and then lost past the deadline is a lost connection; never seen live, it is detached.
        var live = new ClashPublishLifecycleMonitor(new ClashPublishLifecycleOptions { DetachAfter = TimeSpan.FromSeconds(2) }, () => now, (d, ct) => { now += d; return Task.CompletedTask; });
        var read = 0;
        // The first read shows " running " and the job counts as seen live. Later unavailable
        // reads past the 2-second detach deadline end as ConnectionLost.
        Assert.Equal(ClashPublishLifecycleState.ConnectionLost, (await live.MonitorAsync(ct => Task.FromResult(read++ == 0 ? ClashPublishStatusRead.Ok(new() { GranularStatus = " running " }) : ClashPublishStatusRead.Unavailable()), null, CancellationToken.None)).State);
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        // A token that is already cancelled, with a job never seen live, ends as Detached.
        Assert.Equal(ClashPublishLifecycleState.Detached, (await live.MonitorAsync(ct => Task.FromResult(ClashPublishStatusRead.Unavailable()), null, cancelled.Token)).State);
        // A Running runtime status with clashes already processed normalizes to Processing.
        Assert.Equal(ClashPublishLifecycleState.Processing, ClashPublishLifecycleMonitor.Normalize(new() { RuntimeStatus = "Running", ProcessedClashes = 1 }));
        // A granular Abandoned status wins over a Running runtime status and gives Failed.
        Assert.Equal(ClashPublishLifecycleState.Failed, ClashPublishLifecycleMonitor.Normalize(new() { GranularStatus = "Abandoned", RuntimeStatus = "Running" }));
    }

    [Fact]
    public async Task A_publish_start_is_recovered_by_its_request_key_and_its_failure_explained()
    {
        var key = Guid.NewGuid();
        var reliable = new ClashPublishCapabilities { IdempotentCreate = true, RequestLookupSupported = true, IdempotencyKeyHeader = "idempotency-key" };
        var calls = new List<string>();
        // Every submit reports Ambiguous, so the coordinator can only confirm acceptance through
        // lookup.
        Task<ClashPublishStartOutcome> Submit(Guid k, CancellationToken ct) { calls.Add("submit"); return Task.FromResult(new ClashPublishStartOutcome { RequestKey = k, Ambiguous = true }); }
        // Lookup reports acceptance only once more than three calls have been recorded, so the
        // first lookup (call 2) finds nothing and the second (call 4) succeeds.
        Task<ClashPublishStartOutcome> Lookup(Guid k, CancellationToken ct) { calls.Add("lookup"); return Task.FromResult(new ClashPublishStartOutcome { Accepted = calls.Count > 3, ClashSetId = "s" }); }

        var outcome = await new ClashPublishReliableStartCoordinator().StartAsync(key, reliable, Submit, Lookup, CancellationToken.None);
        // Submit, failed lookup, resubmit with the same key, successful lookup. The result is
        // Accepted and marked Recovered.
        Assert.Equal(new[] { "submit", "lookup", "submit", "lookup" }, calls);
        Assert.Equal((true, true), (outcome.Accepted, outcome.Recovered));
        calls.Clear();
        // With the header name changed to "X-Request-Id", the coordinator submits once, does no
        // lookup and stays Ambiguous.
        reliable.IdempotencyKeyHeader = "X-Request-Id";
        Assert.True((await new ClashPublishReliableStartCoordinator().StartAsync(key, reliable, Submit, Lookup, CancellationToken.None)).Ambiguous);
        Assert.Equal(new[] { "submit" }, calls);

        // The correlation id has surrounding spaces and CRLF, the diagnostics include a null
        // entry, and source s1 appears twice, once with a negative count.
        var conflict = ClashPublishFailureParser.Parse(409, "{\"reason\":\"model_assignments_conflict\",\"correlationId\":\" c-1\\r\\n \",\"diagnostics\":[{\"sourceId\":\"s1\",\"affectedCount\":2},null,{\"sourceId\":\"s1\",\"affectedCount\":-4,\"message\":\"a\\n\\tb\"}]}", key);
        // The message names s1 once, counts 2 elements and ignores the -4, and quotes the trimmed
        // reference c-1.
        Assert.Equal("Publish stopped because the saved model assignments no longer match this model. Affected source: s1. 2 elements require review. Reopen Property Mapping, review and save the mappings, then publish again. Reference: c-1.", conflict.FailureDetail);
        // After the null entry is skipped, index 1 is the third raw entry. Its newline and tab
        // collapse to a single space.
        Assert.Equal("a b", conflict.Diagnostics[1].Message);
        // A body that is not JSON falls back to a generic message with the HTTP status.
        Assert.Equal("The server rejected this publish (HTTP 500).", ClashPublishFailureParser.Parse(500, "<html>", key).FailureDetail);
    }

    [Fact]
    public async Task Context_models_are_identified_planned_partitioned_and_uploaded()
    {
        // Source keys treat slash direction, letter case and trailing spaces in the path as
        // insignificant.
        Assert.Equal(NativeContextIdentity.SourceKey("c:/Site/a.nwc ", "h", "g"), NativeContextIdentity.SourceKey("C:\\SITE\\A.NWC", "h", "g"));
        // Hash keeps its parts apart, so "ab"+"c" and "a"+"bc" differ.
        Assert.NotEqual(NativeContextIdentity.Hash("ab", "c"), NativeContextIdentity.Hash("a", "bc"));
        // The fingerprint does not depend on the order of the listed items.
        Assert.Equal(NativeContextIdentity.Fingerprint("k", "1", "m", new[] { "b", "a" }), NativeContextIdentity.Fingerprint("k", "1", "m", new[] { "a", "b" }));
        // Scope rejects a blank part.
        Assert.Throws<InvalidOperationException>(() => NativeContextIdentity.Scope("u", " ", "o", "f"));

        // The source fingerprint f2 differs from the asset's f1, so the bound asset is out of
        // date. Only one of its two clash-set usages is attached.
        var source = new NativeContextSource { SourceKey = "k", Fingerprint = "f2", Name = "Site" };
        var asset = new ContextLibraryAsset { Id = "a1", SourceBinding = "k", ProjectId = "p", Fingerprint = "f1", ActiveVersion = 1, Capabilities = new() { CanReplaceNative = true } };
        var usage = new ContextLibraryUsage { AssetId = "a1", AssetRevision = "r1", UsageRevision = "u1", ClashSets = { new() { IsAttached = true }, new() { IsAttached = false } } };
        Assert.Equal(ContextLibraryAction.Create, ContextLibraryPlanner.Review(source, null, null, "p").Action);
        var replace = ContextLibraryPlanner.Review(source, asset, usage, "p");
        // Replace lists only attached clash sets in UsedBy and records the usage revision that was
        // reviewed.
        Assert.Equal((ContextLibraryAction.Replace, 1, "u1"), (replace.Action, replace.UsedBy.Count, replace.ReviewedUsageRevision));
        // Replacing requires both usage data and a project id; without either, Review throws.
        Assert.Throws<InvalidOperationException>(() => ContextLibraryPlanner.Review(source, asset, null, "p"));
        Assert.Throws<InvalidOperationException>(() => ContextLibraryPlanner.Review(source, asset, usage, null));
        asset.Fingerprint = "f2";
        asset.Capabilities = null;
        // Once fingerprints match, Review chooses Reuse even with no capabilities and no usage.
        Assert.Equal(ContextLibraryAction.Reuse, ContextLibraryPlanner.Review(source, asset, null, "p").Action);

        // Six triangles sit 60 m apart on X, with indices counting down from 5. The one at i=2
        // (Index 3) has a NaN Y.
        var triangles = Enumerable.Range(0, 6).Select(i => new SpatialTriangle { Index = 5 - i, CentroidXMetres = i * 60, CentroidYMetres = i == 2 ? double.NaN : 0 }).ToList();
        var cells = ContextSpatialPartitioner.Partition(triangles, maxCells: 3);
        // With at most 3 cells, the first half stays whole as s00, while the rest is split again
        // into s010 and s011.
        Assert.Equal(new[] { "s00", "s010", "s011" }, cells.Select(c => c.SpatialKey));
        // Index 3, whose centroid is NaN, is left out. The other indices keep input order across
        // the cells.
        Assert.Equal(new[] { 5, 4, 2, 1, 0 }, cells.SelectMany(c => c.TriangleIndices));
        // 10 minus 3 leaves 7 cells. A negative total clamps to 0.
        Assert.Equal((7, 0), (ContextSpatialPartitioner.CellsAvailableToCurrentBand(10, 3), ContextSpatialPartitioner.CellsAvailableToCurrentBand(-1, 0)));

        var tiles = new[] { new ContextManifestTile { Key = "t1", Bytes = 10 }, new ContextManifestTile { Key = "t2", Bytes = 30 } };
        var reports = new List<ContextTransferProgress>();
        var uploaded = new List<string>();
        // t1 is already accepted and is not uploaded again. The upload callback reports 99 bytes
        // for t2.
        await ContextTileTransfer.RunAsync(tiles, new[] { "t1" }, (tile, sent, ct) => { sent(99); uploaded.Add(tile.Key); return Task.CompletedTask; }, reports.Add, CancellationToken.None);
        Assert.Equal(new[] { "t2" }, uploaded);
        // The accepted t1 counts at once (10). t2's progress is capped at its own 30 bytes, giving
        // 40 for both the progress and the final report.
        Assert.Equal(new[] { 10L, 40L, 40L }, reports.Select(r => r.SentBytes));
        Assert.Equal((2, 2), (reports[^1].AcceptedTiles, reports[^1].TotalTiles));
        // With concurrency 2, t1's IOException surfaces while t2 is still waiting on its
        // cancellable delay. The batch fails without waiting out the 5 seconds.
        await Assert.ThrowsAsync<IOException>(() => ContextTileTransfer.RunAsync(tiles, null, (tile, sent, ct) => tile.Key == "t1" ? throw new IOException() : Task.Delay(5000, ct), null, CancellationToken.None, 2));
    }
}
