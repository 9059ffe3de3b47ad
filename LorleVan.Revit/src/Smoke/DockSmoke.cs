using System.Diagnostics;
using Autodesk.Revit.UI;
using IxlaZo.Shared.Assistant;
using LorleVan.Revit.Session;
using LorleVan.UI.Wpf.Chat;
using Newtonsoft.Json.Linq;

namespace LorleVan.Revit.Smoke;

/// <summary>
/// Smoke leg: once the account is Ready, builds the shared dock as the pane does, hosts it in the
/// pane, and renders its Clashes and Wise tabs, one step an Idling pass; with dictation asked for,
/// starts a dictation session through the hosted dock's speech service and stops it again.
/// </summary>
internal sealed class DockSmoke
{
    private readonly LorleVanRevitApp _app;
    private readonly string _outDir;
    private readonly bool _dictation;
    private readonly List<JToken> _checks = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private WiseDockView? _dock;
    private Task<LocalTranscriptionFailure?>? _dictationRun;
    private int _step;

    public DockSmoke(LorleVanRevitApp app, string outDir, bool dictation)
    {
        _app = app;
        _outDir = outDir;
        _dictation = dictation;
    }

    public IEnumerable<JToken> Checks => _checks;

    public bool Tick(UIApplication application)
    {
        switch (_step++)
        {
            case 0:
                // The dock is shown only to an account that passed the RevitModeller check.
                if (_app.Account!.State != AccountState.Ready)
                {
                    Add("dock_created", false, new JObject { ["state"] = _app.Account.State.ToString() });
                    return true;
                }
                _dock = _app.CreateWiseDock();
                _app.View?.ShowDockForSmoke(_dock);
                Add("dock_created", _app.View?.WiseDock == _dock, new JObject { ["mode"] = _dock.Mode.ToString() });
                return false;
            case 1:
                _dock!.SetMode(DockMode.Clashes);
                Add("dock_clashes", _dock.Mode == DockMode.Clashes && Render("dock-clashes.png"), new JObject());
                return false;
            case 2:
                _dock!.SetMode(DockMode.Wise);
                Add("dock_wise", _dock.Mode == DockMode.Wise && Render("dock-wise.png"),
                    new JObject { ["wiseAvailable"] = _dock.IsWiseAvailable });
                return !_dictation;
            default:
                // Started on the first pass; later passes poll it.
                _dictationRun ??= StartAndStopDictationAsync(_dock!.Host.Services.SpeechService);
                if (!_dictationRun.IsCompleted) return false;
                var ran = _dictationRun.Status == TaskStatus.RanToCompletion;
                Add("dock_dictation", ran && _dictationRun.Result is null, new JObject
                {
                    ["failure"] = ran ? _dictationRun.Result?.ToString() : null,
                    ["error"] = _dictationRun.Exception?.GetBaseException().Message,
                });
                return true;
        }
    }

    /// <summary>Starts a session (the local speech server must answer) and stops it; the failure that ended it, if any.</summary>
    private static async Task<LocalTranscriptionFailure?> StartAndStopDictationAsync(ILocalSpeechService speech)
    {
        try
        {
            using var session = await speech.StartSessionAsync(null, null, CancellationToken.None);
            var run = session.RunAsync(CancellationToken.None);
            session.Stop();
            return (await run).Failure;
        }
        catch (LocalTranscriptionException ex)
        {
            return ex.Failure;
        }
    }

    private bool Render(string name)
    {
        try
        {
            _app.View!.RenderPng(Path.Combine(_outDir, name), 460, 640);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private void Add(string name, bool passed, JObject details)
    {
        _checks.Add(RevitSmoke.Check(name, passed, _clock.ElapsedMilliseconds, details));
        _clock.Restart();
    }
}
