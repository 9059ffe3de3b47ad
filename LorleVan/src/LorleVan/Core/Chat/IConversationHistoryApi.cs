using System.Collections.Generic;
using System.Threading.Tasks;
using IxlaZo.Shared.Models;

namespace LorleVan.Core.Chat;

/// <summary>
/// The network transport behind <see cref="IConversationHistory"/> - list, detail, rename, pin and
/// delete - returning the parsed result plus a success flag.
/// </summary>
public interface IConversationHistoryApi
{
    /// <summary>
    /// The flag tells a failed call apart from a successful empty list.
    /// </summary>
    Task<(List<AIConversationSummary> Chats, bool Success)> ListAsync(string surface);

    /// <summary>
    /// <paramref name="sessionId"/> is the conversation's own session id
    /// (<see cref="IxlaZo.Shared.Models.AIConversation.SessionId"/>), as returned by
    /// <see cref="ListAsync"/>.
    /// </summary>
    Task<(AIConversation? Conversation, bool Success)> GetAsync(string sessionId);

    /// <summary>
    /// These return true only when the server accepted the change.
    /// </summary>
    Task<bool> RenameAsync(string sessionId, string title);
    Task<bool> SetPinnedAsync(string sessionId, bool pinned);
    /// <summary>
    /// Deletion reports no success flag; failure can only surface as an exception.
    /// </summary>
    Task DeleteAsync(string sessionId);
}
