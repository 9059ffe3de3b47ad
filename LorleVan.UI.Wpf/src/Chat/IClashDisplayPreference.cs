namespace LorleVan.UI.Wpf.Chat;

/// <summary>
/// User-adjustable Clash viewport rendering preferences.
/// </summary>
public interface IClashDisplayPreference
{
    /// <summary>When true, only the current participants render.</summary>
    bool Isolate { get; set; }

    /// <summary>When true, a selection outline is painted on top of
    /// each participant's own color.</summary>
    bool Outline { get; set; }

    /// <summary>Persists both preferences.</summary>
    void Save();
}
