namespace LorleVan.UI.Wpf.Themes;

/// <summary>The resource-dictionary theme that governs the chat window.</summary>
public enum CwTheme
{
    /// <summary>
    /// Light and Dark select the chat window's resource-dictionary theme.
    /// </summary>
    Light,
    Dark,
}
