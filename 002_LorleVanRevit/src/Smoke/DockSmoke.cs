using System.Diagnostics;
using Autodesk.Revit.UI;
using LorleVan.UI.Wpf.Chat;
using Newtonsoft.Json.Linq;

namespace LorleVan.Revit.Smoke;

/// <summary>
/// Smoke leg: builds the shared dock as the pane does, hosts it in the pane, and renders its
/// Clashes and Wise tabs, one step an Idling pass; with dictation asked for, checks that the
/// dock is offered a speech service.
/// </summary>
internal sealed class DockSmoke
{
    private readonly LorleVanRevitApp _app;
    private readonly string _outDir;
    private readonly bool _dictation;
    private readonly List<JToken> _checks = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private WiseDockView? _dock;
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
                var speech = new Dock.RevitDockServices(() => null, () => LorleVanRevitApp.CurrentTheme, () => { }, _app.Preferences).SpeechService;
                Add("dock_dictation", speech is not null, new JObject());
                return true;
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
