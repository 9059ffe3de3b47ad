using LorleVan.Core.Hosting;
using LorleVan.UI.Wpf.Chat;

namespace LorleVan.Revit.Navigation;

/// <summary>
/// The user's display choices for a shown clash (the chat preferences' isolate and outline), as
/// the focus options a show falls back to where its caller chose nothing.
/// </summary>
internal sealed class RevitNavigatorSettings
{
    private readonly IClashDisplayPreference? _display;

    public RevitNavigatorSettings(IClashDisplayPreference? display)
    {
        _display = display;
    }

    public ClashFocusOptions Apply(ClashFocusOptions? options) => new()
    {
        Camera = options?.Camera ?? ClashCameraMode.FitToElements,
        Frame = options?.Frame ?? true,
        HideContext = options?.HideContext,
        Isolate = options?.Isolate ?? _display?.Isolate ?? false,
        // The outline is Revit's own selection highlight.
        Highlight = options?.Highlight ?? _display?.Outline ?? false,
    };
}
