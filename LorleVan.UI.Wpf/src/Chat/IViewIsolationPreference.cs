namespace LorleVan.UI.Wpf.Chat;

/// <summary>
/// Persisted UI preference for the per-view scope toggle on Clashes
/// and Wise.
/// </summary>
public interface IViewIsolationPreference
{
    /// <summary>
    /// True: open Clashes / Wise pre-filtered to the user's active
    /// discipline. False: each mode starts in "All" view.
    /// </summary>
    bool HideOther { get; set; }

    /// <summary>Persists the preference.</summary>
    void Save();
}
