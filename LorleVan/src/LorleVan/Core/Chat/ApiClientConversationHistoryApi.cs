/*
 * Implements the conversation-history calls by forwarding each one to the ApiClient held in
 * Global.ApiClient. Each method returns that client's task directly, without awaiting it or
 * changing its result.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using IxlaZo.Shared;
using IxlaZo.Shared.Models;

namespace LorleVan.Core.Chat
{
    /// <summary>Routes the conversation history's HTTP through the process shared <see cref="ApiClient"/> singleton.</summary>
    public sealed class ApiClientConversationHistoryApi : IConversationHistoryApi
    {
        /// <summary>
        /// The property reads Global.ApiClient on every access rather than caching it, so a
        /// replaced client is used by the next call.
        /// </summary>
        private static ApiClient Client
        {
            get { return Global.ApiClient; }
        }

        public Task<(List<AIConversationSummary> Chats, bool Success)> ListAsync(string surface)
        {
            // The first argument is always null, so the only filter is the surface value, which
            // may itself be null for the all-surface list.
            return Client.GetAIConversationsAsync(null, surface);
        }

        public Task<(AIConversation? Conversation, bool Success)> GetAsync(string sessionId)
        {
            return Client.GetExistingAIConversationAsync(sessionId);
        }

        public Task<bool> RenameAsync(string sessionId, string title)
        {
            return Client.RenameConversationAsync(sessionId, title);
        }

        public Task<bool> SetPinnedAsync(string sessionId, bool pinned)
        {
            return Client.SetConversationPinnedAsync(sessionId, pinned);
        }

        public Task DeleteAsync(string sessionId)
        {
            return Client.DeleteUserSessionAsync(sessionId);
        }
    }
}
