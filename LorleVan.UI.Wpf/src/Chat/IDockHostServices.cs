using LorleVan.Core.Chat;
using IxlaZo.Shared.Assistant;
using IxlaZo.Shared.Models;
using LorleVan.Shared.Services;

namespace LorleVan.UI.Wpf.Chat;

/// <summary>
/// The services the chat window needs from its hosting application,
/// handed over by interface.
/// </summary>
public interface IDockHostServices
{
    /// <summary>
    /// The chat preferences (dictation language + auto-send on silence).
    /// </summary>
    IChatPreferences ChatPreferences { get; }

    /// <summary>
    /// The per-user "hide other-discipline threads" preference.
    /// </summary>
    IViewIsolationPreference IsolationPreference { get; }

    /// <summary>
    /// Live speech-service handle used for dictation.
    /// </summary>
    ILocalSpeechService SpeechService { get; }

    /// <summary>Creates a conversation history store for the chat window.</summary>
    IConversationHistory CreateConversationHistory(
        System.Windows.Threading.Dispatcher uiDispatcher);

    /// <summary>
    /// Starts a session and resolves to the outcome.
    /// </summary>
    System.Threading.Tasks.Task<SessionStartupOutcome> StartSessionAsync();

    /// <summary>
    /// Shows the sign-in window for the given startup outcome.
    /// </summary>
    void ShowSignIn(SessionStartupOutcome startup);

    /// <summary>
    /// Opens the markup editor seeded with <paramref name="image"/>.
    /// </summary>
    /// <param name="onSendAsync">
    /// Optional callback that receives the edited image bytes, a
    /// suggested filename and a flag; its result tells whether the
    /// send succeeded.
    /// </param>
    void ShowMarkupEditor(
        System.Windows.Media.Imaging.BitmapSource image,
        System.Func<byte[], string, bool, System.Threading.Tasks.Task<bool>>? onSendAsync);

    /// <summary>
    /// Uploads an image's bytes and resolves to a URL for it.
    /// </summary>
    System.Threading.Tasks.Task<string?> UploadImageAsync(
        byte[] bytes, string? fileName);

    /// <summary>
    /// Opens an image by URL.
    /// </summary>
    void ShowImage(string url);

    /// <summary>
    /// Opens an image from its bytes.
    /// </summary>
    void ShowImage(byte[] bytes);

    /// <summary>
    /// Opens the activity viewer for a coordination session.
    /// </summary>
    /// <param name="session">
    /// The session to show.
    /// </param>
    /// <param name="owner">
    /// Hosting window.
    /// </param>
    void ShowSessionActivity(
        CoordinationSessionDto session,
        System.Windows.Window owner);
}
