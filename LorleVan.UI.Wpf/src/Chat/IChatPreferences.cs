using IxlaZo.Shared.Assistant;

namespace LorleVan.UI.Wpf.Chat;

/// <summary>
/// User-adjustable chat settings shared by the chat window and the
/// settings page.
/// </summary>
public interface IChatPreferences
{
    /// <summary>
    /// Language tag the chat window hands to its dictation service.
    /// </summary>
    string DictationLanguage { get; set; }

    /// <summary>
    /// When true, the chat window auto-sends the current draft text
    /// once dictation reports a silence boundary.
    /// </summary>
    bool AutoSendDictationOnSilence { get; set; }

    /// <summary>Persists both preferences.</summary>
    void Save();
}
