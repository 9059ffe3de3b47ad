using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using IxlaZo.Shared.Models;

namespace LorleVan.Core.Chat;

/// <summary>
/// The platform-agnostic assistant chat's history surface: the conversation list, the
/// rename/pin/delete row commands, the current conversation's edit/rename commands, and the
/// current conversation's identity (<see cref="CurrentSessionId"/>).
/// </summary>
public interface IConversationHistory : INotifyPropertyChanged
{
    /// <summary>
    /// Conversation summaries shown in the history panel list.
    /// </summary>
    ObservableCollection<AIConversationSummary> HistoricalChats { get; }
    AIConversationSummary SelectedConversation { get; set; }
    string ConversationTitle { get; }
    bool IsHistoricalChatListExpanded { get; set; }

    /// <summary>
    /// The current conversation's own session id.
    /// </summary>
    string CurrentSessionId { get; set; }

    /// <summary>
    /// The signed-in user's full name (see <see cref="IConversationUser"/>).
    /// </summary>
    string UserFullName { get; }

    /// <summary>
    /// Re-fetches the conversation list.
    /// </summary>
    ICommand RefreshCommand { get; }

    /// <summary>
    /// Renames whatever conversation is loaded right now (<see cref="CurrentSessionId"/>/
    /// <see cref="ConversationTitle"/>).
    /// </summary>
    Task UpdateConversationTitle(string newTitle);

    ICommand RenameCurrentConversationCommand { get; }

    /// <summary>
    /// Opens/closes the conversation list panel (<see cref="IsHistoricalChatListExpanded"/>).
    /// </summary>
    ICommand ToggleHistoryPanelCommand { get; }

    /// <summary>
    /// These row commands act on a list row, not necessarily on the conversation currently loaded.
    /// </summary>
    ICommand TogglePinCommand { get; }
    ICommand RenameCommand { get; }
    ICommand DeleteCommand { get; }

    /// <summary>
    /// Raised after a conversation is selected and its history fetched, so the concrete
    /// caller's own message-log control can re-render.
    /// </summary>
    event Action<List<Message>> ConversationLoaded;

    /// <summary>
    /// Raised with the clash set GUID of the opened conversation, so a concrete caller can carry
    /// it forward with the next message.
    /// </summary>
    event Action<string> ConversationClashSetLoaded;

    /// <summary>
    /// Resets the history surface to its default state and re-fetches the conversation list.
    /// </summary>
    Task InitializeChat();

    /// <summary>
    /// Activate and Deactivate pair up around the chat surface becoming visible or hidden.
    /// </summary>
    void Activate();

    void Deactivate();
}
