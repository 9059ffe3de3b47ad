/*
 * Runs a scripted end-to-end check of the add-in inside a live Revit session. It advances a step
 * enum one pass at a time from the Idling event and collects pass/fail records into one shared
 * JSON array. TryArm must run first: it reads the request, fixes the output directory and hooks
 * the Idling, dialog and selection events. Each pass calls Advance, which either returns early to
 * wait (so the next pass retries) or records a check and moves on through Go. Exceptions and the
 * global timeout redirect the run so that Finish still writes result.json, after which the step
 * becomes Done and Idling does nothing.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using LorleVan.Revit.Hosting;
using LorleVan.Revit.Session;
using IxlaZo.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace LorleVan.Revit.Smoke;

/// <summary>
/// Guard-driven certification smoke. Armed only when BOTH the request file exists AND the
/// LORLEVAN_SMOKE=1 environment guard is present — production Revit never touches this.
/// Drives the real product on the Revit main thread from the Idling event, and writes
/// evidence + result.json.
/// </summary>
internal static class RevitSmoke
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Runs from arming to the end; it drives the global timeout and the totalMs written to the
    /// result.
    /// </summary>
    private static readonly Stopwatch Total = new();
    /// <summary>
    /// Restarted by every Go, so step waits and most recorded ms are measured from entering the
    /// current step.
    /// </summary>
    private static readonly Stopwatch StepClock = new();
    /// <summary>
    /// Holds every check in order, both those made by Add and those returned by the sub-smokes; it
    /// is written out whole as "checks".
    /// </summary>
    private static readonly JArray Checks = new();
    /// <summary>
    /// One line per dialog raised while armed, written to result.json as "dialogs".
    /// </summary>
    private static readonly List<string> Dialogs = new();

    /// <summary>
    /// Starts empty so that, if the request can't be parsed, every lookup yields null and the
    /// defaults apply: timeout 600 s, default output folder, optional legs skipped.
    /// </summary>
    private static JObject _request = new();
    private static LorleVanRevitApp _app = null!;
    private static string _outDir = null!;

    /// <summary>
    /// Declaration order matters: NextAfterFailure's default step + 1 and OnIdling's comparison
    /// with Finish both rely on it.
    /// </summary>
    private enum Step
    {
        WaitForDocument, Pane, Session, Entitlement, Executor, Selection, AwaitSelection,
        ThemeFlip, AwaitThemeFlip, ThemeRestore, AwaitThemeRestore, Render, Resolve,
        Navigate, Tools, Dock, Finish, Done
    }

    private static Step _step = Step.WaitForDocument;
    /// <summary>
    /// Created on the first Executor pass and polled on later ones. It is never reset, so the round
    /// trip is attempted once.
    /// </summary>
    private static Task<string>? _executorTask;
    /// <summary>
    /// Snapshot of the counter taken just before the selection is set, so AwaitSelection only
    /// credits events raised after it.
    /// </summary>
    private static int _selectionEventsBefore;
    /// <summary>
    /// Incremented by the SelectionChanged handler hooked in TryArm.
    /// </summary>
    private static int _selectionEvents;
    /// <summary>
    /// Snapshot of the add-in's theme-change counter, retaken before both the flip and the restore.
    /// </summary>
    private static int _themeEventsBefore;
    /// <summary>
    /// The theme and follow-system setting captured before the flip; ThemeRestore puts both back
    /// and AwaitThemeRestore compares against them.
    /// </summary>
    private static UITheme _originalTheme;
    private static bool _originalFollowSystem;
    /// <summary>
    /// The paper colour before the flip; a flip must change it, and a restore must bring it back.
    /// </summary>
    private static string? _paperBefore;
    /// <summary>
    /// Created lazily on the first pass of their leg and kept, so Tick can continue the same
    /// instance across Idling passes.
    /// </summary>
    private static NavigateSmoke? _navigate;
    private static ToolsSmoke? _tools;
    private static DockSmoke? _dock;

    /// <summary>
    /// The default "out" folder sits next to this file when the request names no outDir.
    /// </summary>
    public static string RequestPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "IxlaZo", "smoke", "revit", "request.json");

    public static void TryArm(UIControlledApplication application, LorleVanRevitApp app)
    {
        // Both guards: file-only would be reachable by anyone who can write AppData; the env var
        // alone would be pointless.
        if (!string.Equals(Environment.GetEnvironmentVariable("LORLEVAN_SMOKE"), "1", StringComparison.Ordinal)
            || !File.Exists(RequestPath)) return;

        _app = app;
        string? parseError = null;
        try
        {
            // On failure _request keeps its empty default and the error is recorded below.
            _request = JObject.Parse(File.ReadAllText(RequestPath));
        }
        catch (Exception ex)
        {
            parseError = "request.json unreadable: " + ex.Message;
        }
        // After a parse failure this is null, so the run still gets an output folder and can
        // report the startup failure.
        _outDir = (string?)_request["outDir"]!;
        if (string.IsNullOrWhiteSpace(_outDir))
            _outDir = Path.Combine(Path.GetDirectoryName(RequestPath)!, "out");
        Directory.CreateDirectory(_outDir);
        // Recorded as a failed check, but the run continues; the overall result is failed because
        // it requires every check to pass.
        if (parseError is not null) Add("startup", false, 0, new JObject { ["error"] = parseError });

        application.Idling += OnIdling;
        application.DialogBoxShowing += OnDialogBoxShowing;
        // Only counts events; AwaitSelection compares the count against its snapshot.
        application.SelectionChanged += (_, _) => _selectionEvents++;
        // Started only once the handlers are attached, so the timeout and WaitForDocument's delay
        // count from here.
        Total.Start();
        StepClock.Start();
        Logger.Info("Smoke armed (label {Label}, out {Out})", (string?)_request["runLabel"], _outDir);
    }

    private static void OnDialogBoxShowing(object? sender, DialogBoxShowingEventArgs e)
    {
        // Dialogs of any other kind are logged with an empty message.
        var message = e is TaskDialogShowingEventArgs td ? td.Message
            : e is MessageBoxShowingEventArgs mb ? mb.Message : string.Empty;
        // Newlines are flattened so each dialog stays a single entry line.
        Dialogs.Add(e.GetType().Name + " id=" + e.DialogId + " msg=" + (message ?? string.Empty).Replace("\n", " ").Trim());

        // Dialogs must not hang the run. OK on the default affirmative button.
        try { e.OverrideResult(1); } catch { /* not overridable in this state */ }
    }

    private static void OnIdling(object? sender, IdlingEventArgs e)
    {
        // The handler stays attached after the run, but it returns here without asking for prompt
        // re-raising.
        if (_step == Step.Done) return;
        // Keeps Idling firing even without user input, so the polling steps make progress.
        e.SetRaiseWithoutDelay();
        var timeout = (int?)_request["timeoutSeconds"] ?? 600;
        // Finish is excluded so a timed-out run still writes its result. The jump happens before
        // Advance, so Finish runs in this same pass.
        if (Total.Elapsed.TotalSeconds > timeout && _step != Step.Finish)
        {
            Add("timeout", false, Total.ElapsedMilliseconds, new JObject { ["stuckAt"] = _step.ToString() });
            Go(Step.Finish);
        }

        try
        {
            // If the sender is not a UIApplication, uiapp is null and WaitForDocument just keeps
            // waiting.
            Advance(sender as UIApplication);
        }
        catch (Exception ex)
        {
            // A check that throws is a failed check, not a crashed run — report it and move on
            // so evidence for the remaining legs is still produced.
            Logger.Error(ex, "Smoke step {Step} threw", _step);
            Add("step:" + _step, false, StepClock.ElapsedMilliseconds,
                new JObject { ["exception"] = ex.GetType().Name + ": " + ex.Message });
            // An exception in Finish goes straight to Done so a failing write is not retried
            // forever. Other steps skip ahead, for example AwaitThemeFlip goes to ThemeRestore so
            // the original theme still comes back. Unlisted steps go to the next one, for example
            // Selection goes to AwaitSelection.
            Go(_step >= Step.Finish ? Step.Done : NextAfterFailure(_step));
        }
    }

    /// <summary>A failed step must not take the theme restore or the result writer down with it.</summary>
    private static Step NextAfterFailure(Step step) => step switch
    {
        Step.ThemeFlip or Step.AwaitThemeFlip => Step.ThemeRestore,
        Step.ThemeRestore or Step.AwaitThemeRestore => Step.Render,
        Step.Resolve => Step.Navigate,
        Step.Navigate => Step.Tools,
        Step.Tools => Step.Dock,
        Step.Dock => Step.Finish,
        _ => step + 1,
    };

    /// <summary>
    /// Every transition goes through here, except Finish's direct move to Done. That keeps
    /// StepClock meaning time spent in the current step.
    /// </summary>
    private static void Go(Step step)
    {
        _step = step;
        StepClock.Restart();
    }

    /// <summary>One state-machine pass on the Revit main thread. Every leg either advances or
    /// the next Idling pass retries.</summary>
    private static void Advance(UIApplication? uiapp)
    {
        // Later steps use null-forgiving access on these; a null then throws and OnIdling records
        // it as that step's failure.
        var uidoc = uiapp?.ActiveUIDocument;
        var document = uidoc?.Document;

        switch (_step)
        {
            case Step.WaitForDocument:
                // Waits for an active document that is not mid-transaction and for 1.5 s in this
                // step. It passes only if the add-in's own session also reports an active
                // document.
                if (document is null || document.IsModifiable || StepClock.ElapsedMilliseconds < 1500) return;
                var hostDocument = _app.Session.ActiveDocument;
                Add("document_open", hostDocument is not null, Total.ElapsedMilliseconds, new JObject
                {
                    ["title"] = document.Title,
                    ["sessionTitle"] = hostDocument?.Title,
                    ["key"] = hostDocument?.Key,
                    ["workshared"] = document.IsWorkshared,
                });
                Go(Step.Pane);
                break;

            case Step.Pane:
                // The pane is only fetched and shown if it is registered. The check needs
                // registration, a shown pane, a view and a resolved paper colour.
                var registered = DockablePane.PaneIsRegistered(LorleVanRevitApp.PaneId);
                var pane = registered ? uiapp!.GetDockablePane(LorleVanRevitApp.PaneId) : null;
                pane?.Show();
                var view = _app.View;
                var resolvedPaper = view?.ResolvedPaperHex;
                Add("pane_registered_and_styled", registered && pane is not null && pane.IsShown()
                        && view is not null && resolvedPaper is not null, StepClock.ElapsedMilliseconds, new JObject
                        {
                            ["registered"] = registered, ["shown"] = pane?.IsShown(), ["viewError"] = _app.ViewError,
                            ["theme"] = view?.Theme.ToString(), ["resolvedPaper"] = resolvedPaper,
                            ["loadContext"] = AssemblyBridge.LoadContextName,
                            ["isolated"] = AssemblyBridge.IsIsolated,
                            ["bridged"] = string.Join(", ", AssemblyBridge.BridgedNames.Distinct()),
                        });
                Go(Step.Session);
                break;

            case Step.Session:
                var state = _app.Account.State;
                // Neither the enum default nor CheckingAccess counts as a settled session.
                var session = state != default(AccountState) && state != AccountState.CheckingAccess;
                // After 90 s the check is recorded anyway, failing, with whatever state was
                // reached.
                if (!session && StepClock.Elapsed.TotalSeconds < 90) return;   // wait for the token refresh
                Add("session", session, StepClock.ElapsedMilliseconds, new JObject
                {
                    ["state"] = state.ToString(),
                    ["message"] = _app.Account.Message,
                    ["signedIn"] = Global.IsLoggedIn,
                    ["offline"] = Global.IsOfflineSession,
                    ["hasUserId"] = !string.IsNullOrEmpty(Global.UserId),
                    ["environment"] = ApiEndpoints.EnvironmentTag,
                    ["apiBaseUrl"] = ApiEndpoints.BaseUrl,
                    ["surface"] = LorleVan.Core.Hosting.HostInfo.Current.Surface,
                    ["productToken"] = LorleVan.Core.Hosting.HostInfo.Current.ProductToken,
                    ["clientVersion"] = LorleVan.Core.Hosting.HostInfo.Current.ClientVersion,
                    ["hostVersion"] = LorleVan.Core.Hosting.HostInfo.Current.HostVersion,
                });
                Go(Step.Entitlement);
                break;

            case Step.Entitlement:
                var decision = _app.Account.Entitlement;
                // Passes when a decision exists, whether or not it allows use. It also passes when
                // nobody is signed in, since there is then nothing to decide.
                Add("entitlement_revit_modeller", decision is not null || !Global.IsLoggedIn,
                    StepClock.ElapsedMilliseconds, new JObject
                {
                    ["state"] = _app.Account.State.ToString(),
                    ["checked"] = decision is not null,
                    ["allowed"] = decision?.Allowed,
                    ["offline"] = decision?.IsOffline,
                    ["reason"] = decision?.Reason.ToString(),
                    ["message"] = decision?.Message,
                });
                Go(Step.Executor);
                break;

            case Step.Executor:
                if (_executorTask is null)
                {
                    // Started, then this pass returns, so the main thread is free while the task
                    // is pending; later passes poll it.
                    _executorTask = Task.Run(() => _app.Executor.InvokeAsync(a => a.ActiveUIDocument?.Document?.Title));
                    return;
                }
                // Waits up to 70 s. A still-pending task is not RanToCompletion and so fails.
                if (!_executorTask.IsCompleted && StepClock.Elapsed.TotalSeconds < 70) return;
                // Result is read only after RanToCompletion because of the short-circuit, so it
                // never blocks. The title must match the active document's, for example "A" and
                // "A".
                var roundTripOk = _executorTask.Status == TaskStatus.RanToCompletion && _executorTask.Result == document?.Title;
                Add("executor_round_trip", roundTripOk, StepClock.ElapsedMilliseconds, new JObject
                {
                    ["status"] = _executorTask.Status.ToString(), ["result"] = _executorTask.Status == TaskStatus.RanToCompletion ? _executorTask.Result : null,
                    ["error"] = _executorTask.Exception?.GetBaseException().Message,
                    ["pendingAfter"] = _app.Executor.Pending,
                });
                Go(Step.Selection);
                break;

            case Step.Selection:
                // Select a couple of model elements, then let the SelectionChanged event drive re-query.
                var ids = new FilteredElementCollector(document!).WhereElementIsNotElementType()
                    .Where(x => x.Category is { CategoryType: CategoryType.Model })
                    .Take(2).Select(x => x.Id).ToList();
                // Snapshot taken before setting the selection, so the event this call raises is
                // counted as new.
                _selectionEventsBefore = _selectionEvents;
                uidoc!.Selection.SetElementIds(ids);
                Go(Step.AwaitSelection);
                break;

            case Step.AwaitSelection:
                var eventFired = _selectionEvents > _selectionEventsBefore;
                // Waits up to 5 s for the event. Passing also needs the session to report at least
                // one selected element.
                if (!eventFired && StepClock.ElapsedMilliseconds < 5000) return;
                Add("selection_event", eventFired && _app.Session.SelectedElementCount > 0, StepClock.ElapsedMilliseconds, new JObject
                {
                    ["eventFired"] = eventFired, ["sessionSelected"] = _app.Session.SelectedElementCount, ["sessionLinked"] = _app.Session.SelectedLinkedElementCount,
                });
                // Cleared whatever the outcome.
                uidoc!.Selection.SetElementIds(new List<ElementId>());   // leave the model unselected
                // Only an explicit false skips the theme legs; a missing or true value runs them.
                Go((bool?)_request["themeRoundTrip"] == false ? Step.Render : Step.ThemeFlip);
                break;

            // Revit 2027 rejects CurrentTheme = Dark while FollowSystemColorTheme is on (the
            // shipped behaviour) with "Invalid Input Error"; disable follow-system across the
            // round trip — it's a restored UIThemeManager property — then put it back exactly.
            case Step.ThemeFlip:
                // Every snapshot is taken before anything changes, so the later comparisons use
                // the pre-flip state.
                _originalTheme = UIThemeManager.CurrentTheme;
                _originalFollowSystem = UIThemeManager.FollowSystemColorTheme;
                _paperBefore = _app.View?.ResolvedPaperHex;
                _themeEventsBefore = _app.ThemeChangedCount;
                if (_originalFollowSystem) UIThemeManager.FollowSystemColorTheme = false;
                // Light becomes Dark; any other theme becomes Light.
                UIThemeManager.CurrentTheme = _originalTheme == UITheme.Light ? UITheme.Dark : UITheme.Light;
                Go(Step.AwaitThemeFlip);
                break;

            case Step.AwaitThemeFlip:
                var idling = _app.ThemeChangedCount > _themeEventsBefore;
                // Waits up to 8 s for the add-in's theme counter to rise.
                if (!idling && StepClock.ElapsedMilliseconds < 8000) return;
                var paperAfter = _app.View?.ResolvedPaperHex;
                // Captured in the flipped theme, before the check is recorded.
                RenderDock("dock-" + LorleVanRevitApp.CurrentTheme.ToString().ToLowerInvariant() + "-flipped.png");
                // Passes only when the event fired and the paper colour is present and differs
                // from the pre-flip value.
                Add("theme_flip", idling && paperAfter is not null && paperAfter != _paperBefore,
                    StepClock.ElapsedMilliseconds, new JObject
                    {
                        ["original"] = _originalTheme.ToString(), ["originalFollowSystem"] = _originalFollowSystem,
                        ["eventFired"] = idling, ["paperBefore"] = _paperBefore,
                        ["paperAfter"] = paperAfter, ["viewTheme"] = _app.View?.Theme.ToString(),
                    });
                Go(Step.ThemeRestore);
                break;

            case Step.ThemeRestore:
                // Re-snapshot, so the restore event is not confused with the flip's.
                _themeEventsBefore = _app.ThemeChangedCount;
                // The theme is set while follow-system is still off; follow-system is switched
                // back on afterwards, so it is restored only if it was on before.
                UIThemeManager.CurrentTheme = _originalTheme;
                if (_originalFollowSystem) UIThemeManager.FollowSystemColorTheme = true;
                Go(Step.AwaitThemeRestore);
                break;

            case Step.AwaitThemeRestore:
                var restoredEvent = _app.ThemeChangedCount > _themeEventsBefore;
                if (!restoredEvent && StepClock.ElapsedMilliseconds < 8000) return;
                // Both settings must match their snapshots, and the paper colour must return to
                // its pre-flip value.
                var restored = UIThemeManager.CurrentTheme == _originalTheme
                    && UIThemeManager.FollowSystemColorTheme == _originalFollowSystem;
                Add("theme_restore", restored && _app.View?.ResolvedPaperHex == _paperBefore,
                    StepClock.ElapsedMilliseconds, new JObject
                    {
                        ["eventFired"] = restoredEvent, ["theme"] = UIThemeManager.CurrentTheme.ToString(),
                        ["followSystem"] = UIThemeManager.FollowSystemColorTheme, ["paper"] = _app.View?.ResolvedPaperHex,
                    });
                Go(Step.Render);
                break;

            case Step.Render:
                // Named after the theme now in effect; a null path from RenderDock fails the
                // check.
                var file = RenderDock("dock-" + LorleVanRevitApp.CurrentTheme.ToString().ToLowerInvariant() + ".png");
                Add("render_dock", file is not null, StepClock.ElapsedMilliseconds, new JObject { ["file"] = file });
                Go(Step.Resolve);
                break;

            case Step.Resolve:
                // Without input this leg adds no check at all.
                var input = (string?)_request["resolveInput"];
                if (!string.IsNullOrWhiteSpace(input))
                {
                    // The returned checks are already formed, so they are appended and logged
                    // directly rather than through Add.
                    foreach (var check in ResolveSmoke.Run(uiapp!, input!, _outDir,
                        new LorleVan.Revit.Resolution.RevitClashResolution(_app.Executor)))
                    {
                        Checks.Add(check);
                        Logger.Info("Smoke {Check}: {Result}", (string?)check["name"], (bool?)check["passed"] == true ? "PASS" : "FAIL");
                    }
                }
                Go(Step.Navigate);
                break;

            case Step.Navigate:
                // Zero or a missing value skips the leg.
                var navigate = (int?)_request["navigate"] ?? 0;
                if (navigate > 0)
                {
                    _navigate ??= new NavigateSmoke(_app.Navigator, _outDir);
                    // False means still in progress; returning leaves the step unchanged, so the
                    // next pass continues the same instance. Tools and Dock follow the same
                    // pattern.
                    if (!_navigate.Tick(uiapp!, navigate)) return;
                    foreach (var check in _navigate.Checks)
                    {
                        Checks.Add(check);
                        Logger.Info("Smoke {Check}: {Result}", (string?)check["name"], (bool?)check["passed"] == true ? "PASS" : "FAIL");
                    }
                }
                Go(Step.Tools);
                break;

            case Step.Tools:
                if ((bool?)_request["tools"] == true)
                {
                    _tools ??= new ToolsSmoke(_app, _outDir);
                    if (!_tools.Tick(uiapp!)) return;
                    foreach (var check in _tools.Checks)
                    {
                        Checks.Add(check);
                        Logger.Info("Smoke {Check}: {Result}", (string?)check["name"], (bool?)check["passed"] == true ? "PASS" : "FAIL");
                    }
                }
                Go(Step.Dock);
                break;

            case Step.Dock:
                if ((bool?)_request["dock"] == true)
                {
                    // The dictation flag is fixed when the instance is first created.
                    _dock ??= new DockSmoke(_app, _outDir, (bool?)_request["dictation"] == true);
                    if (!_dock.Tick(uiapp!)) return;
                    foreach (var check in _dock.Checks)
                    {
                        Checks.Add(check);
                        Logger.Info("Smoke {Check}: {Result}", (string?)check["name"], (bool?)check["passed"] == true ? "PASS" : "FAIL");
                    }
                }
                Go(Step.Finish);
                break;

            case Step.Finish:
                WriteResult();
                // Set directly, without Go; no later step uses the clock.
                _step = Step.Done;
                break;
        }
    }

    /// <summary>
    /// Returns the PNG path, or null when there is no view or rendering throws. Failures therefore
    /// become failed checks instead of step exceptions.
    /// </summary>
    private static string? RenderDock(string name)
    {
        if (_app.View is null) return null;
        var path = Path.Combine(_outDir, name);
        try
        {
            // Rendered at 460 by 640 into the output folder; an existing file with the same name
            // is replaced by the render.
            _app.View.RenderPng(path, 460, 640);
            return path;
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Dock render failed");
            return null;
        }
    }

    /// <summary>
    /// Builds the standard check object, appends it to the shared list and logs it.
    /// </summary>
    private static void Add(string name, bool passed, long ms, JObject details)
    {
        Checks.Add(Check(name, passed, ms, details));
        Logger.Info("Smoke {Check}: {Result}", name, passed ? "PASS" : "FAIL");
    }

    /// <summary>One check in the form result.json lists them.</summary>
    internal static JObject Check(string name, bool passed, long ms, JObject details)
        => new() { ["name"] = name, ["passed"] = passed, ["ms"] = ms, ["details"] = details };

    private static void WriteResult()
    {
        // "passed" is true only when every check passed; an empty list counts as passed. Each
        // check's flag is cast directly.
        var result = new JObject
        {
            ["runLabel"] = _request["runLabel"],
            ["addinVersion"] = typeof(RevitSmoke).Assembly.GetName().Version!.ToString(),
            ["revitVersion"] = _app.Session?.HostVersion,
            ["runtime"] = RuntimeInformation.FrameworkDescription,
            ["loadContext"] = AssemblyBridge.LoadContextName,
            ["passed"] = Checks.All(c => (bool)c["passed"]!),
            ["totalMs"] = Total.ElapsedMilliseconds,
            ["finishedAt"] = DateTimeOffset.Now.ToString("o"),
            ["log"] = RevitLogging.LogPath,
            ["dialogs"] = new JArray(Dialogs),
            ["checks"] = Checks,
        };
        // Any earlier result.json in the output folder is overwritten.
        var path = Path.Combine(_outDir, "result.json");
        File.WriteAllText(path, result.ToString(Formatting.Indented));
        Logger.Info("Smoke finished: {Passed}; {Path}", (bool)result["passed"]! ? "PASS" : "FAIL", path);
        // Flushed so the log matches the result even if Revit closes straight after.
        LogManager.Flush();
    }
}
