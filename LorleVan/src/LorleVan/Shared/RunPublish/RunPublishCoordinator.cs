/*
 * Drives one batch plan through running tests, optional grouping, optional title generation,
 * capture and publication, and collects per-test and per-destination outcomes in a
 * RunPublishResult. Each stage works only on destinations whose result row is still Pending, so a
 * destination that becomes Blocked, NothingToPublish or Cancelled drops out of every later stage.
 * Set and Emit keep the result rows, the destination's last state and the latest-activity map in
 * step, and Emit forwards every row to the optional observer. Before each step, a document check
 * and a JSON stamp of the plan options are compared again, so a changed document or plan stops the
 * batch. Most failures are recorded rather than thrown, and test rows left unfinished are closed
 * at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace LorleVan.Shared.RunPublish
{
    /// <summary>
    /// Runs, groups, titles, captures and publishes the tests of a batch plan.
    /// The coordinator owns sequencing and result aggregation only.
    /// </summary>
    public sealed class RunPublishCoordinator
    {
        /// <summary>
        /// Reassigned from the activity argument at the start of every RunAsync call; when it is
        /// null, Emit records rows without calling back.
        /// </summary>
        private System.Action<RunPublishActivity> observer;
        /// <summary>
        /// Holds the last row emitted for each test or destination, keyed "Kind:Id". Later code
        /// reads it to find test rows still Waiting, to read a destination's recovery hint, and to
        /// carry clash counts forward in Set. It is cleared at the start of each run.
        /// </summary>
        private readonly Dictionary<string, RunPublishActivity> latest =
            new Dictionary<string, RunPublishActivity>();

        /// <summary>
        /// The progress callback receives short status text, checkpoint runs after each publication
        /// attempt and once at the end, and activity receives every emitted row. Null arguments and
        /// a refused gate throw to the caller. Once the main try block starts, cancellation shows
        /// up as result.Cancelled and other errors as blocked destinations instead of exceptions.
        /// </summary>
        public async Task<RunPublishResult> RunAsync(
            RunPublishPlan plan,
            IRunPublishOperations operations,
            CancellationToken ct,
            System.Action<string> progress = null,
            System.Action checkpoint = null,
            System.Action<RunPublishActivity> activity = null)
        {
            if (plan == null) { throw new System.ArgumentNullException("plan"); }
            if (operations == null) { throw new System.ArgumentNullException("operations"); }
            // TryEnter returns null when the gate cannot be taken, and the call is refused.
            // Leaving the using block disposes the gate whether the batch ends normally or not.
            using (var gate = RunPublishOperationGate.TryEnter())
            {
                if (gate == null)
                {
                    throw new System.InvalidOperationException(
                        "Another LorleVan operation is running.");
                }
                observer = activity;
                latest.Clear();
                var result = new RunPublishResult();
                // Null and disabled destinations are dropped, and a missing list counts as empty,
                // so a plan with nothing enabled still runs its local tests.
                var destinations = (plan.Destinations ?? new List<RunPublishDestination>())
                    .Where(d => d != null && d.Enabled).ToList();
                // Ids are compared ordinally. They must be unique because State and Set find a
                // destination's row with First by DestinationId, so a duplicate id would leave the
                // second destination's row unreachable.
                if (destinations.Select(d => d.Id).Distinct(StringComparer.Ordinal).Count() !=
                    destinations.Count)
                {
                    throw new System.InvalidOperationException(
                        "Destination identities must be unique.");
                }
                // The stamp is taken before any work starts. It is a captured local, so the
                // successful-publication branch can refresh it after it deliberately changes
                // stamped destination fields.
                var optionsStamp = OptionsStamp(plan);
                System.Action checkCurrent = delegate
                {
                    // Throws OperationCanceledException on cancellation or
                    // InvalidOperationException when the document is no longer current. Both reach
                    // the outer catch blocks, which stop every destination that is still pending.
                    CheckDocument(operations, ct);
                    if (!string.Equals(
                            optionsStamp,
                            OptionsStamp(plan),
                            System.StringComparison.Ordinal))
                    {
                        throw new System.InvalidOperationException(
                            "The selected tests or workflow settings changed during execution. Review the batch again.");
                    }
                };
                try
                {
                    foreach (var d in destinations)
                    {
                        // A result row is created for every destination first, because State, Set
                        // and the Pending filters in every later stage look these rows up.
                        result.Destinations.Add(new RunPublishDestinationResult
                        {
                            DestinationId = d.Id,
                            Name = d.Name
                        });
                    }
                    checkCurrent();
                    // ToDictionary throws on duplicate test ids. The outer catch would then block
                    // all destinations with that message.
                    var tests = (await operations.LoadTestsAsync(ct).ConfigureAwait(false))
                        .ToDictionary(t => t.Id);

                    // Report every referenced source test, including those
                    // missing from the current document.
                    foreach (var id in destinations.SelectMany(d => d.AllTestIds)
                        .Concat(plan.LocalTestIds ?? new List<System.Guid>()).Distinct())
                    {
                        RunPublishTest existing;
                        if (tests.TryGetValue(id, out existing))
                        {
                            // Present tests start as Waiting. Later code treats rows still Waiting
                            // either as blocked by their destinations or as abandoned.
                            Emit("Test", id.ToString(), existing.Name, "Waiting");
                            continue;
                        }
                        // A missing test is reported with its recovery path
                        // instead of failing the whole batch.
                        var references = destinations
                            .Where(d => d.AllTestIds.Contains(id)).ToList();
                        // RequiredTestIds is filled from AllTestIds after a completed publication.
                        // If any destination depends on this id, the message warns that only the
                        // original identity will do.
                        var existingSetDependent = references.Any(d =>
                            d.RequiredTestIds != null &&
                            d.RequiredTestIds.Contains(id));
                        // Example: an id used by destinations "A" and "B" gives "... Test ID:
                        // <id>. Used by: A, B. " followed by one of the two recovery sentences. An
                        // id only in LocalTestIds gives "Selected for local execution. ".
                        var message =
                            "This batch references a test that is not present in the current federation. Test ID: " +
                            id + ". " +
                            (references.Count == 0
                                ? "Selected for local execution. "
                                : "Used by: " + string.Join(", ",
                                    references.Select(d => d.Name)) + ". ") +
                            (existingSetDependent
                                ? "An existing clashset requires this original source-test identity. Open the correct federation or restore the original test; otherwise choose a new destination. Recreating a similarly named test does not restore its identity."
                                : "Open the correct federation or update the test selection in Scope & destinations (Local tests only for local execution).");
                        // True only when at least one destination references the id, every
                        // referencing destination has reviewed it as missing, and it is not a
                        // local test. Example: reviewed in A but not in B gives Missing, and a
                        // local-only id gives Missing because references is empty.
                        var excludedOnly = references.Count > 0 &&
                            references.All(d => d.ReviewedMissingTestIds != null &&
                                d.ReviewedMissingTestIds.Contains(id)) &&
                            !(plan.LocalTestIds != null &&
                                plan.LocalTestIds.Contains(id));
                        // Recorded as a failure even when it is excluded, so EligibleTests and
                        // BlockDependencies never treat it as a usable result.
                        result.Tests[id] = Fail(message);
                        // The display name uses the first 8 hex digits of the id in "N" format,
                        // because there is no test object to name it.
                        Emit("Test", id.ToString(),
                            "Missing source test (" +
                            id.ToString("N").Substring(0, 8) + ")",
                            excludedOnly ? "Excluded" : "Missing", null,
                            excludedOnly
                                ? "Acknowledged for this pass. Missing source identities remain in the roster for future review. " +
                                    message
                                : message);
                    }

                    foreach (var d in destinations)
                    {
                        // Every destination is shown Waiting first, so any Set below replaces that
                        // row with its blocked state.
                        Emit("Destination", d.Id, d.Name, "Waiting");
                    }
                    foreach (var d in destinations)
                    {
                        // These are the effective ids of this destination that are absent from the
                        // loaded tests.
                        var missing = d.EffectiveTestIds.Where(id =>
                            !tests.ContainsKey(id)).ToList();
                        // The destination's own reason and next step apply unless a check below
                        // overrides them. The checks run in priority order and only the first
                        // match is used: unresolved submission, invalid exclusions, missing tests,
                        // then an empty effective set.
                        var reason = d.BlockedReason;
                        var recovery = d.BlockedNextStep;
                        if (d.UnresolvedSubmission)
                        {
                            reason = "An earlier submission needs its cloud status checked before another upload.";
                            recovery = "Select this destination and use Check publication in Results. Do not resubmit until its cloud status is known.";
                        }
                        else if (d.ValidateExclusions(tests.Keys) != null)
                        {
                            reason = d.ValidateExclusions(tests.Keys);
                            recovery = "Start a new pass to review the current missing-test scope; restored tests must be included again.";
                        }
                        else if (missing.Count > 0)
                        {
                            reason = "Missing source tests: " + string.Join(", ", missing);
                            recovery = "Choose Review missing tests and restart, then Skip missing tests for this destination; alternatively restore the original source tests.";
                        }
                        else if (d.EffectiveTestIds.Count == 0)
                        {
                            // The empty-set case keeps the destination's own next step as its
                            // recovery hint.
                            reason = "No available source tests remain. Select at least one existing test; cloud data is retained.";
                        }
                        // With no reason, the destination keeps its initial state and stays a
                        // candidate for the later stages.
                        if (!string.IsNullOrEmpty(reason))
                        {
                            Set(result, d, RunPublishState.Blocked, reason, null, recovery);
                        }
                    }

                    // Work is the effective tests of still-pending destinations plus local tests,
                    // de-duplicated in order of first appearance. Tests that only blocked
                    // destinations use are left out.
                    var work = destinations.Where(d => State(result, d) == RunPublishState.Pending)
                        .SelectMany(d => d.EffectiveTestIds)
                        .Concat(plan.LocalTestIds ?? new List<System.Guid>())
                        .Distinct().ToList();
                    // Tests that only belong to blocked destinations are
                    // reported as blocked with their destinations' recovery hints.
                    var stale = latest.Values.Where(r =>
                        r.Kind == "Test" && r.State == "Waiting" &&
                        !work.Contains(System.Guid.Parse(r.Id))).ToList();
                    // Each stale row is a test still Waiting that is not in the work list. It is
                    // re-emitted as Blocked, listing every destination that references it with
                    // that destination's message and the recovery hint from its latest row. The
                    // "Destination:" key exists because every destination was emitted above.
                    foreach (var row in stale)
                    {
                        var blocked = result.Destinations
                            .Where(d => destinations.Any(source =>
                                source.Id == d.DestinationId &&
                                source.AllTestIds.Contains(System.Guid.Parse(row.Id))))
                            .ToList();
                        Emit("Test", row.Id, row.Name, "Blocked",
                            null,
                            "Blocked by destination: " + string.Join("; ", blocked.Select(d =>
                            d.Name + ": " + d.Message)),
                            string.Join(Environment.NewLine, blocked.Select(d =>
                            d.Name + ": " +
                            latest["Destination:" + d.DestinationId].RecoveryHint)));
                    }
                    foreach (var id in work)
                    {
                        // The check runs before every test, so a changed document or edited plan
                        // stops the batch between tests rather than in the middle of one.
                        checkCurrent();
                        RunPublishTest t;
                        // Missing tests were already reported and failed above.
                        if (!tests.TryGetValue(id, out t)) { continue; }
                        // A test carrying its own blocked reason fails without running. Any
                        // destination that needs it is then blocked by BlockDependencies.
                        if (!string.IsNullOrEmpty(t.BlockedReason))
                        {
                            result.Tests[id] = Fail(t.BlockedReason);
                            Emit("Test", id.ToString(), t.Name, "Failed", null, t.BlockedReason);
                            continue;
                        }
                        try
                        {
                            // With ForceRerunAll false and NeedsRun false, the existing results
                            // are reused, marked as successful and emitted as "Reused".
                            bool executed = plan.ForceRerunAll || t.NeedsRun;
                            if (executed)
                            {
                                Emit("Test", id.ToString(), t.Name, "Running", null,
                                    "Clash count is available when the native test finishes.");
                                progress?.Invoke("Running " + t.Name);
                                var refreshed = await operations.RunTestAsync(id, ct).ConfigureAwait(false);
                                // A null result, or one that still needs a run, counts as a
                                // failure and skips the success path.
                                if (refreshed == null || refreshed.NeedsRun)
                                {
                                    result.Tests[id] = Fail("The test did not produce complete current results.");
                                    Emit("Test", id.ToString(), tests[id].Name, "Failed", null,
                                        result.Tests[id].Message);
                                    continue;
                                }
                                // The dictionary is updated so that grouping, titles and emitted
                                // names and clash counts use the refreshed test.
                                tests[id] = refreshed;
                                t = refreshed;
                            }
                            result.Tests[id] = new RunPublishStepResult { Message = "Results current" };
                            Emit("Test", id.ToString(), t.Name,
                                executed ? "Completed" : "Reused", t.ResultCount,
                                executed ? "Test finished; current results."
                                    : "Current results reused; test was not rerun.");
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (System.Exception ex)
                        {
                            // A failure in one test is recorded and the loop continues. Only
                            // cancellation, rethrown just above, ends the loop.
                            result.Tests[id] = Fail(ex.Message);
                            Emit("Test", id.ToString(), tests[id].Name, "Failed", null, ex.Message);
                        }
                    }

                    // Pending destinations with any failed or unrecorded effective test become
                    // Blocked. Eligible tests then come only from the remaining pending
                    // destinations and local tests.
                    BlockDependencies(destinations, result);
                    var eligible = EligibleTests(plan, destinations, result);
                    // Grouping replaces each eligible test's step result, so a grouping failure
                    // counts as a test failure. Blocking and eligibility are therefore recomputed
                    // after the loop.
                    if (plan.ApplyGrouping)
                    {
                        foreach (var id in eligible)
                        {
                            checkCurrent();
                            Emit("Test", id.ToString(), tests[id].Name,
                                "Grouping", tests[id].ResultCount);
                            progress?.Invoke("Grouping " + tests[id].Name);
                            try
                            {
                                // A null grouping result is turned into a failure so that every
                                // eligible id still ends up with a non-null step result.
                                result.Tests[id] =
                                    await operations.GroupTestAsync(id, ct).ConfigureAwait(false)
                                    ?? Fail("Grouping returned no result.");
                                Emit("Test", id.ToString(), tests[id].Name,
                                    result.Tests[id].Success ? "Grouped" : "Failed",
                                    tests[id].ResultCount,
                                    result.Tests[id].Success ? "Grouping completed."
                                        : result.Tests[id].Message);
                            }
                            catch (OperationCanceledException) { throw; }
                            catch (System.Exception ex)
                            {
                                result.Tests[id] = Fail(ex.Message);
                                Emit("Test", id.ToString(), tests[id].Name,
                                    "Failed", null, ex.Message);
                            }
                        }
                        BlockDependencies(destinations, result);
                        eligible = EligibleTests(plan, destinations, result);
                    }

                    // Title decisions must be generated/applied before any
                    // destination snapshot is captured.
                    if (plan.GenerateTitles && eligible.Count > 0)
                    {
                        // Titles are applied once for all eligible tests. Cancelled is checked
                        // first, then DocumentUnsafe, then confirmation. A null Titles result
                        // fails the confirmation check, so publication stops in every one of these
                        // cases.
                        checkCurrent();
                        progress?.Invoke("Titles: preparing local generation");
                        result.Titles = await operations
                            .UpdateTitlesAsync(eligible, ct).ConfigureAwait(false);
                        progress?.Invoke(result.Titles?.Message ??
                            "Titles: no confirmed outcome returned.");
                        if (result.Titles?.Cancelled == true)
                        {
                            throw new System.OperationCanceledException();
                        }
                        if (result.Titles?.DocumentUnsafe == true)
                        {
                            throw new InvalidOperationException(
                                result.Titles.Message ??
                                "The model changed during title application.");
                        }
                        if (result.Titles?.ApplicationCompleted != true)
                        {
                            throw new InvalidOperationException(
                                "Title application did not return a confirmed outcome. Publication was stopped.");
                        }
                    }

                    // The check runs again after titles so that captures are taken only from an
                    // unchanged document and plan.
                    checkCurrent();
                    var captures = new Dictionary<string, RunPublishCapture>();
                    foreach (var d in destinations.Where(d => State(result, d) == RunPublishState.Pending))
                    {
                        checkCurrent();
                        Emit("Destination", d.Id, d.Name, "Collecting", null,
                            "Capturing final results after title application.");
                        progress?.Invoke("Collecting " + d.Name);
                        try
                        {
                            // A null capture or a negative count blocks this destination only. A
                            // count of 0 moves it to NothingToPublish, and only positive captures
                            // are stored, which leaves the destination Pending.
                            var capture = await operations.CaptureAsync(d, ct).ConfigureAwait(false);
                            if (capture == null)
                            {
                                throw new InvalidOperationException("Clash capture returned no snapshot.");
                            }
                            if (capture.ResultCount < 0)
                            {
                                throw new InvalidOperationException(
                                    "Clash capture returned an invalid result count.");
                            }
                            if (capture.ResultCount == 0)
                            {
                                Set(result, d, RunPublishState.NothingToPublish,
                                    "No clash records to upload. Existing cloud data is retained.");
                            }
                            else
                            {
                                captures[d.Id] = capture;
                                Emit("Destination", d.Id, d.Name, "Ready to publish",
                                    capture.ResultCount);
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (System.Exception ex)
                        {
                            Set(result, d, RunPublishState.Blocked, ex.Message);
                        }
                    }

                    // Every destination still Pending here was given a stored capture above,
                    // because a failed or empty capture changes its state. That is why
                    // captures[d.Id] is looked up without a check.
                    foreach (var d in destinations.Where(d => State(result, d) == RunPublishState.Pending))
                    {
                        checkCurrent();
                        Emit("Destination", d.Id, d.Name,
                            d.IsUpdate ? "Updating" : "Publishing",
                            captures[d.Id].ResultCount);
                        progress?.Invoke((d.IsUpdate ? "Updating " : "Publishing ") + d.Name);
                        try
                        {
                            var outcome = await operations
                                .PublishAsync(d, captures[d.Id], ct).ConfigureAwait(false);
                            if (outcome == null)
                            {
                                throw new InvalidOperationException("Publication returned no outcome; verify its cloud status before retrying.");
                            }
                            // Pending and Running are not final outcomes. The exception thrown
                            // here goes to the generic catch, which marks the destination
                            // Ambiguous.
                            var finalState = outcome.State;
                            if (finalState == RunPublishState.Pending ||
                                finalState == RunPublishState.Running)
                            {
                                throw new InvalidOperationException("Publication returned before a final local outcome was available.");
                            }
                            // An ambiguous or recovery-needing outcome sets UnresolvedSubmission,
                            // which blocks this destination on the next run until its cloud status
                            // is checked.
                            if (finalState == RunPublishState.Ambiguous ||
                                outcome.NeedsRecovery)
                            { d.UnresolvedSubmission = true; }
                            // This runs after the upload. If it throws, the catches below record
                            // the destination as Ambiguous or Cancelled instead of as a plain
                            // failure.
                            checkCurrent();
                            // Example: a completed publication with Titles.Failed == 2 or
                            // HasWarnings true becomes CompletedWithWarnings.
                            if (finalState == RunPublishState.Completed &&
                                (result.Titles?.Failed > 0 ||
                                 result.Titles?.HasWarnings == true))
                            {
                                finalState = RunPublishState.CompletedWithWarnings;
                            }
                            var destinationMessage = outcome.Message;
                            // Exclusions downgrade either completed state to CompletedWithWarnings
                            // and put the exclusion summary before the message. Set then displays
                            // "Completed with exclusions".
                            if (d.HasExclusions)
                            {
                                if (finalState == RunPublishState.Completed ||
                                    finalState == RunPublishState.CompletedWithWarnings)
                                {
                                    finalState = RunPublishState.CompletedWithWarnings;
                                    destinationMessage = d.ExclusionSummary + " " +
                                        destinationMessage;
                                }
                            }
                            // Without a clash set id from the outcome, Set falls back to the
                            // pending id and then the existing id.
                            Set(result, d, finalState, destinationMessage, outcome.ClashSetId,
                                outcome.NeedsRecovery ? "Clashes are published. In Results, retry unfinished publication to finish the matrix/analysis stage; use Review matrix choice if the cloud assignment changed." : null);
                            // Only a confirmed clash set identity from a
                            // completed publication updates the saved scope.
                            if (!outcome.NeedsRecovery &&
                                !string.IsNullOrEmpty(outcome.ClashSetId))
                            {
                                if (finalState == RunPublishState.Completed ||
                                    finalState == RunPublishState.CompletedWithWarnings)
                                {
                                    // RequiredTestIds and ExistingSetId are part of the stamp.
                                    // Refreshing it straight after changing them keeps the next
                                    // checkCurrent from reporting this intended change as a plan
                                    // edit.
                                    d.RequiredTestIds = d.AllTestIds.ToList();
                                    d.ExistingSetId = outcome.ClashSetId;
                                    d.UnresolvedSubmission = false;
                                    optionsStamp = OptionsStamp(plan);
                                }
                            }
                            d.LastState = finalState;
                            d.LastMessage = destinationMessage;
                            // The checkpoint runs after each destination's outcome is recorded and
                            // before the next upload starts.
                            checkpoint?.Invoke();
                            // A Cancelled outcome is turned into an exception so the batch stops.
                            // The catch below rewrites the destination's message and the outer
                            // catch cancels the destinations that remain.
                            if (finalState == RunPublishState.Cancelled)
                            {
                                throw new OperationCanceledException();
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // If the state is still Pending, cancellation came during the upload
                            // or the post-upload check, before any outcome was recorded. The
                            // upload may have been accepted, so it is marked unresolved.
                            if (State(result, d) == RunPublishState.Pending)
                            { d.UnresolvedSubmission = true; }
                            Set(result, d, RunPublishState.Cancelled,
                                "Stopped during publication; check accepted cloud work before another upload.");
                            throw;
                        }
                        catch (System.Exception ex)
                        {
                            // A started upload may have partly succeeded.
                            // Never classify it as a clean local failure.
                            Set(result, d, RunPublishState.Ambiguous, ex.Message);
                            // The flag blocks this destination on the next run. The loop then goes
                            // on to the next destination.
                            d.UnresolvedSubmission = true;
                            checkpoint?.Invoke();
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is reported through the result rather than thrown. Only
                    // destinations still pending are relabelled, so final outcomes already
                    // recorded are kept.
                    result.Cancelled = true;
                    foreach (var d in destinations.Where(d => State(result, d) == RunPublishState.Pending))
                    {
                        Set(result, d, RunPublishState.Cancelled,
                            "Stopped before completion; accepted cloud work may still continue.");
                    }
                }
                catch (System.Exception ex)
                {
                    // Any other error, such as a changed plan, a failed title step or an invalid
                    // test list, blocks every destination that is still pending with that message.
                    foreach (var d in destinations.Where(d => State(result, d) == RunPublishState.Pending))
                    {
                        Set(result, d, RunPublishState.Blocked, ex.Message);
                    }
                    // A preflight failure before per-destination state exists
                    // still needs to be visible with its actionable message.
                    if (destinations.Count == 0)
                    {
                        // Guid.Empty serves as the key for a batch-level failure when no
                        // destination row can carry the message.
                        result.Tests[System.Guid.Empty] = Fail(ex.Message);
                    }
                }

                // This runs on every exit path. Test rows left Waiting, Running or Grouping are
                // closed as Stopped after cancellation, or as Not run otherwise, and keep their
                // clash counts.
                var abandoned = latest.Values.Where(r => r.Kind == "Test" &&
                    (r.State == "Waiting" || r.State == "Running" || r.State == "Grouping")).ToList();
                foreach (var row in abandoned)
                {
                    Emit(row.Kind, row.Id, row.Name,
                        result.Cancelled ? "Stopped" : "Not run", row.Clashes,
                        "Batch ended before this step completed. Existing results have not been confirmed by this step.");
                }
                // The final checkpoint runs after all rows are settled. The gate is released when
                // the using block ends after the return.
                checkpoint?.Invoke();
                return result;
            }
        }

        /// <summary>
        /// Serializes the plan fields and destination fields that affect the batch into one JSON
        /// string, which checkCurrent compares ordinally. Destinations are filtered only for null,
        /// so enabling or disabling a destination mid-run also changes the stamp.
        /// UnresolvedSubmission, LastState and LastMessage are not included, so the run can set
        /// them without tripping the check.
        /// </summary>
        private static string OptionsStamp(RunPublishPlan plan)
        {
            return JsonConvert.SerializeObject(new
            {
                Id = plan.DocumentIdentity, plan.PropertyMappingSnapshot, plan.LocalTestIds, plan.ApplyGrouping,
                plan.GroupingPresetJson, plan.GenerateTitles, plan.Titles, plan.ForceRerunAll,
                Destinations = (plan.Destinations ?? new List<RunPublishDestination>()).Where(d => d != null).Select(d => new
                {
                    d.Id, d.Enabled, d.ExistingSetId, d.Name, d.ProjectId, d.TestIds,
                    d.RequiredTestIds, d.ReviewedMissingTestIds, d.RequestKey, d.OverwriteWebGroups,
                    d.PublishUnbound, d.MatrixChoiceMode, d.SelectedMatrixId,
                    d.ContextMode, d.ContextModels, d.ContextOwnerScope, d.ContextPlan
                })
            });
        }

        /// <summary>
        /// Example: A pending with {t1, t2}, B blocked with {t3}, and local tests {t2, t4}. This
        /// gives t1, t2, t4 after Distinct. If t4 failed, the result is [t1, t2], and t3 is never
        /// considered.
        /// </summary>
        private static List<System.Guid> EligibleTests(
            RunPublishPlan plan,
            List<RunPublishDestination> destinations,
            RunPublishResult result)
        {
            return destinations.Where(d => State(result, d) == RunPublishState.Pending)
                .SelectMany(d => d.EffectiveTestIds)
                .Concat(plan.LocalTestIds ?? new List<System.Guid>())
                .Distinct()
                .Where(id => result.Tests.TryGetValue(id, out var step) && step.Success)
                .ToList();
        }

        /// <summary>
        /// Checks only pending destinations. An effective test with no recorded result counts as
        /// failed, and the message joins each failed test's message, or its id when no result
        /// exists, with "; ".
        /// </summary>
        private void BlockDependencies(List<RunPublishDestination> destinations, RunPublishResult result)
        {
            foreach (var d in destinations.Where(d => State(result, d) == RunPublishState.Pending))
            {
                var failed = d.EffectiveTestIds.Where(id =>
                    !result.Tests.TryGetValue(id, out var test) || !test.Success).ToList();
                if (failed.Count > 0)
                {
                    Set(result, d, RunPublishState.Blocked,
                        "Required tests failed: " + string.Join("; ", failed.Select(id =>
                        result.Tests.TryGetValue(id, out var test) ? test.Message : id.ToString())));
                }
            }
        }

        /// <summary>
        /// Cancellation is checked before document currency, so a cancelled token is reported as
        /// cancellation even if the document also changed.
        /// </summary>
        private static void CheckDocument(IRunPublishOperations operations, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (!operations.IsDocumentCurrent)
            {
                throw new InvalidOperationException(
                    "The active document or account changed. Review this batch again.");
            }
        }

        private static RunPublishStepResult Fail(string message) =>
            new RunPublishStepResult { Success = false, Message = message };
        /// <summary>
        /// First throws if the destination has no row. Every filtered destination gets a row at the
        /// start of RunAsync, and unique ids make the match exact.
        /// </summary>
        private static RunPublishState State(RunPublishResult result, RunPublishDestination d) =>
            result.Destinations.First(x => x.DestinationId == d.Id).State;

        /// <summary>
        /// Updates the result row and the destination's last state and message, then emits the
        /// destination row. The clash count is carried over from the previous destination row,
        /// except that NothingToPublish always shows 0.
        /// </summary>
        private void Set(RunPublishResult result, RunPublishDestination d, RunPublishState state,
            string message, string setId = null, string nextStep = null)
        {
            var row = result.Destinations.First(x => x.DestinationId == d.Id);
            row.State = state; row.Message = message; row.ClashSetId = setId ?? d.PendingSetId ?? d.ExistingSetId;
            d.LastState = state; d.LastMessage = message;
            RunPublishActivity existing;
            latest.TryGetValue("Destination:" + d.Id, out existing);
            Emit("Destination", d.Id, d.Name,
                d.HasExclusions && state == RunPublishState.CompletedWithWarnings
                    ? "Completed with exclusions" : state.ToString(),
                state == RunPublishState.NothingToPublish ? 0 : (int?)existing?.Clashes,
                message, nextStep);
        }

        /// <summary>
        /// Each emit replaces the previous row for the same kind and id in latest. Exceptions from
        /// the observer are swallowed, so a failing callback cannot interrupt the batch.
        /// </summary>
        private void Emit(string kind, string id, string name, string state, int? clashes = null,
            string message = null, string nextStep = null)
        {
            var row = new RunPublishActivity { Kind = kind, Id = id, Name = name, State = state,
                Clashes = clashes, Message = message, NextStep = nextStep };
            latest[kind + ":" + id] = row;
            try { observer?.Invoke(row); } catch { }
        }

    }
}
