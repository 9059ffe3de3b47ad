/*
 * Keeps the chat windows' list of past conversations in step with the server through
 * IConversationHistoryApi, and tracks the open chat's session id, its title and whether the
 * history panel is shown. Commands and property setters start async work through Fire, which does
 * not wait for it and logs any failure. Collection changes, and the title and session update after
 * a load, go through the onUi callback. Sign-in changes reported by IConversationUser flip
 * IsLoggedIn, which re-runs InitializeChat to reset to a new draft and then refill or clear the
 * list. A title chosen before a session exists is held as pending and saved once CurrentSessionId
 * receives a non-blank id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using IxlaZo.Shared;
using IxlaZo.Shared.Assistant;
using IxlaZo.Shared.Models;
using NLog;

namespace LorleVan.Core.Chat
{
    /// <summary>
    /// Owns the conversation list shared by the chat windows: ordering, selection, load, title, rename,
    /// pin, delete, reset and history-panel state.
    /// </summary>
    public sealed class ConversationHistory : IConversationHistory, INotifyPropertyChanged
    {
        /// <summary>
        /// Set as the title of every fresh draft by InitializeChat, so it is also the text the
        /// rename prompt starts with for a draft.
        /// </summary>
        public const string NewConversationTitle = "New Conversation";
        /// <summary>
        /// Shown as UserFullName while the user is signed out.
        /// </summary>
        public const string NotLoggedInName = "Not Logged In";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly IConversationHistoryApi _api;
        private readonly IConversationUser _user;
        /// <summary>
        /// Receives an action to run on the UI side and returns a task. Every change to
        /// HistoricalChats goes through it and is awaited, so later steps run after the change.
        /// </summary>
        private readonly Func<Action, Task> _onUi;
        /// <summary>
        /// Receives the title to show and returns what the user entered. A blank or unchanged
        /// result cancels the rename.
        /// </summary>
        private readonly Func<string, string> _promptTitle;
        /// <summary>
        /// Null, or a trimmed non-blank value; the constructor normalises it.
        /// </summary>
        private readonly string _surfaceFilter;

        private AIConversationSummary _selectedConversation;
        /// <summary>
        /// Summary of the open chat, set when a chat is loaded and when the current chat is
        /// renamed, and cleared by InitializeChat. RenameCurrentConversationAsync replaces it when
        /// its SessionId no longer matches CurrentSessionId.
        /// </summary>
        private AIConversationSummary _currentConversation;
        private bool _isHistoricalChatListExpanded;
        private string _conversationTitle;
        private string _currentSessionId;
        private string _userFullName;
        private bool _isLoggedIn;
        private bool _active;
        /// <summary>
        /// Holds a title chosen while CurrentSessionId was blank. It stays set until a save of that
        /// title succeeds or InitializeChat clears it.
        /// </summary>
        private string _pendingConversationTitle;
        /// <summary>
        /// Stops PersistPendingConversationTitleAsync from running twice at once. Both the
        /// CurrentSessionId setter and UpdateConversationTitle can start it.
        /// </summary>
        private bool _isPendingTitleSaveRunning;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Fires with a loaded conversation's messages so the active window can re-hydrate its UI.</summary>
        public event Action<List<Message>> ConversationLoaded;

        /// <summary>
        /// Fires with a loaded conversation's linked clash-set id so the active window restores its
        /// Clash Setup card. Fires on every conversation load, even when the id is empty, so a chat
        /// with no saved set clears the card too.
        /// </summary>
        public event Action<string> ConversationClashSetLoaded;

        public ObservableCollection<AIConversationSummary> HistoricalChats { get; }

        public ICommand RefreshCommand { get; }
        public ICommand RenameCurrentConversationCommand { get; }
        public ICommand ToggleHistoryPanelCommand { get; }
        public ICommand TogglePinCommand { get; }
        public ICommand RenameCommand { get; }
        public ICommand DeleteCommand { get; }

        /// <summary>
        /// Surface filter forwarded to every conversation list call; <c>null</c> means the unfiltered
        /// all-surface list.
        /// </summary>
        public string SurfaceFilter
        {
            get { return _surfaceFilter; }
        }

        /// <summary>
        /// Selecting a row loads that conversation.
        /// </summary>
        public AIConversationSummary SelectedConversation
        {
            get { return _selectedConversation; }
            set
            {
                // This is a reference comparison. Re-selecting the same instance does not reload,
                // but an equal yet distinct summary from a refreshed list does. Setting null still
                // raises the change, and the load then returns at once.
                if (ReferenceEquals(_selectedConversation, value))
                {
                    return;
                }

                _selectedConversation = value;
                Raise("SelectedConversation");
                // The load is not awaited, so the setter returns before the fetch completes. If
                // the load fails, the selection stays on the row.
                Fire(LoadConversationAsync(value));
            }
        }

        public bool IsHistoricalChatListExpanded
        {
            get { return _isHistoricalChatListExpanded; }
            set
            {
                if (_isHistoricalChatListExpanded == value)
                {
                    return;
                }

                _isHistoricalChatListExpanded = value;
                Raise("IsHistoricalChatListExpanded");
            }
        }

        public string ConversationTitle
        {
            get { return _conversationTitle; }
            private set
            {
                if (_conversationTitle == value)
                {
                    return;
                }

                _conversationTitle = value;
                Raise("ConversationTitle");
            }
        }

        public string CurrentSessionId
        {
            get { return _currentSessionId; }
            set
            {
                if (_currentSessionId == value)
                {
                    return;
                }

                _currentSessionId = value;
                Raise("CurrentSessionId");

                // A title chosen before the first save has produced a session stays pending until
                // the session exists; persist it now.
                if (!string.IsNullOrWhiteSpace(_currentSessionId) && !string.IsNullOrWhiteSpace(_pendingConversationTitle))
                {
                    Fire(PersistPendingConversationTitleAsync());
                }
            }
        }

        public string UserFullName
        {
            get { return _userFullName; }
            private set
            {
                if (_userFullName == value)
                {
                    return;
                }

                _userFullName = value;
                Raise("UserFullName");
            }
        }

        public bool IsLoggedIn
        {
            get { return _isLoggedIn; }
            private set
            {
                if (_isLoggedIn == value)
                {
                    return;
                }

                _isLoggedIn = value;
                Raise("IsLoggedIn");

                // Sign-in/out rebuilds the list (and resets the current chat), so re-initialise.
                Fire(InitializeChat());
            }
        }

        public ConversationHistory(
            IConversationHistoryApi api,
            IConversationUser user,
            Func<Action, Task> onUi,
            Func<string, string> promptTitle,
            string surfaceFilter = null)
        {
            _api = api ?? throw new ArgumentNullException("api");
            _user = user ?? throw new ArgumentNullException("user");
            _onUi = onUi ?? throw new ArgumentNullException("onUi");
            _promptTitle = promptTitle ?? throw new ArgumentNullException("promptTitle");
            // Blank or whitespace input becomes null, which means the unfiltered list. Any other
            // value is trimmed, e.g. " x " becomes "x".
            _surfaceFilter = string.IsNullOrWhiteSpace(surfaceFilter) ? null : surfaceFilter.Trim();

            HistoricalChats = new ObservableCollection<AIConversationSummary>();

            // Each command runs regardless of CanExecute and starts its task through Fire. The row
            // commands take the bound summary as their parameter; any other parameter becomes
            // null, which each handler ignores.
            ToggleHistoryPanelCommand = new ConversationCommand(delegate { ToggleHistoryPanel(); });
            RefreshCommand = new ConversationCommand(delegate { Fire(RefreshConversationsAsync()); });
            RenameCurrentConversationCommand = new ConversationCommand(delegate { Fire(RenameCurrentConversationAsync()); });
            RenameCommand = new ConversationCommand(delegate (object p) { Fire(RenameConversationAsync(p as AIConversationSummary)); });
            TogglePinCommand = new ConversationCommand(delegate (object p) { Fire(ToggleConversationPinAsync(p as AIConversationSummary)); });
            DeleteCommand = new ConversationCommand(delegate (object p) { Fire(DeleteConversationAsync(p as AIConversationSummary)); });

            // The field starts false, so this raises the change and triggers InitializeChat only
            // when the user is already signed in. If the user starts signed out, ConversationTitle
            // and UserFullName stay null until a sign-in change.
            IsLoggedIn = _user.IsLoggedIn;
            // This runs after the initial state is set, so only later sign-in changes reach
            // OnSignInChanged.
            Activate();
        }

        /// <summary>Wires the sign-in observer (idempotent).</summary>
        public void Activate()
        {
            if (_active)
            {
                return;
            }

            // The _active flag keeps repeated Activate calls from subscribing more than once.
            _user.SignInChanged += OnSignInChanged;
            _active = true;
        }

        /// <summary>Unwires the observer so a closed window no longer reacts to sign-in changes.</summary>
        public void Deactivate()
        {
            if (!_active)
            {
                return;
            }

            _user.SignInChanged -= OnSignInChanged;
            _active = false;
        }

        public void ToggleHistoryPanel()
        {
            IsHistoricalChatListExpanded = !IsHistoricalChatListExpanded;
        }

        /// <summary>
        /// Resets the chat to a fresh draft and refreshes history. Collection mutations marshal onto
        /// the UI so the ListBox observes them on its own dispatcher.
        /// </summary>
        public async Task InitializeChat()
        {
            try
            {
                // Order matters here. CurrentSessionId is set to empty before
                // _pendingConversationTitle is cleared, and an empty id never starts the
                // pending-title save, so a leftover pending title is dropped rather than saved.
                ConversationTitle = NewConversationTitle;
                CurrentSessionId = string.Empty;
                _currentConversation = null;
                _pendingConversationTitle = null;

                if (_user.IsLoggedIn)
                {
                    UserFullName = _user.FullName ?? string.Empty;
                    // RefreshConversationsAsync marshals its own collection change. If the list
                    // call fails, the previous items stay.
                    await RefreshConversationsAsync().ConfigureAwait(false);
                }
                else
                {
                    UserFullName = NotLoggedInName;
                    await _onUi(delegate
                    {
                        HistoricalChats.Clear();
                    }).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error initialising the conversation history");
            }
        }

        /// <summary>
        /// Applies a title (manual rename or a newly derived title) to the current draft/conversation
        /// and refreshes the list so the sidebar reflects it.
        /// </summary>
        public async Task UpdateConversationTitle(string newTitle)
        {
            try
            {
                // When a pending title exists and a session now exists, the pending title wins and
                // is saved first. If it is still pending afterwards (the save failed, or another
                // save was running), the method stops without applying newTitle or refreshing.
                // E.g. with pending "Budget" and a failed save, newTitle is ignored.
                if (!string.IsNullOrWhiteSpace(_pendingConversationTitle) && !string.IsNullOrWhiteSpace(CurrentSessionId))
                {
                    await PersistPendingConversationTitleAsync().ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(_pendingConversationTitle))
                    {
                        return;
                    }
                }

                // A null or empty title keeps the current one but still refreshes the list. A
                // whitespace-only title is applied.
                if (!string.IsNullOrEmpty(newTitle))
                {
                    ConversationTitle = newTitle;
                }

                await RefreshConversationsAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error updating the conversation title");
            }
        }

        /// <summary>
        /// Refreshes the surface-filtered conversation list and replaces the ordered sidebar items.
        /// A failed/empty call leaves the current list untouched.
        /// </summary>
        public async Task RefreshConversationsAsync()
        {
            try
            {
                // The surface filter is fixed at construction, so every refresh asks for the same
                // surface.
                var (conversations, ok) = await _api.ListAsync(_surfaceFilter).ConfigureAwait(false);
                if (!ok || conversations == null)
                {
                    return;
                }

                // Ordering and local-time conversion happen before the UI callback; only the Clear
                // and Add loop runs inside it.
                var ordered = Order(conversations);

                await _onUi(delegate
                {
                    // The list is cleared and refilled rather than merged. Clear raises a reset
                    // notification and each Add raises its own.
                    HistoricalChats.Clear();
                    foreach (var conversation in ordered)
                    {
                        HistoricalChats.Add(conversation);
                    }
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error refreshing the conversation history");
            }
        }

        /// <summary>Pinned conversations first, each partition newest first; UTC times become local.</summary>
        public static List<AIConversationSummary> Order(IEnumerable<AIConversationSummary> conversations)
        {
            // Null input is treated as empty and null items are dropped; a null Pinned counts as
            // unpinned. E.g. pinned older A, unpinned newest B and pinned newer C give C, A, B.
            var ordered = (conversations ?? Enumerable.Empty<AIConversationSummary>())
                .Where(c => c != null)
                .OrderByDescending(c => c.Pinned.GetValueOrDefault())
                .ThenByDescending(c => c.CreatedTime)
                .ToList();

            // Times are converted in place on the caller's summaries. Local and Unspecified times
            // are left as they are, so ordering the same items again does not shift them twice.
            foreach (var conversation in ordered)
            {
                if (conversation.CreatedTime.Kind == DateTimeKind.Utc)
                {
                    conversation.CreatedTime = conversation.CreatedTime.ToLocalTime();
                }
            }

            return ordered;
        }

        private async Task LoadConversationAsync(AIConversationSummary summary)
        {
            if (summary == null)
            {
                return;
            }

            try
            {
                // If the fetch fails, the open session, title and messages are left as they were.
                var (conversation, ok) = await _api.GetAsync(summary.SessionId).ConfigureAwait(false);
                if (!ok || conversation == null)
                {
                    Logger.Warn("Could not load conversation {SessionId}", summary.SessionId);
                    return;
                }

                // This is stored before the messages are published, so a rename of the current
                // chat can reuse this summary once CurrentSessionId matches.
                _currentConversation = summary;

                // Message times are converted in place, so listeners receive local times. Null
                // messages are skipped, and a null list is looped over as empty but still passed
                // on as null below.
                foreach (var message in conversation.Messages ?? new List<Message>())
                {
                    if (message == null)
                    {
                        continue;
                    }

                    if (message.Timestamp.Kind == DateTimeKind.Utc)
                    {
                        message.Timestamp = message.Timestamp.ToLocalTime();
                    }
                }

                // Both events fire on whatever thread the fetch resumed on, not through _onUi.
                // They fire before the title and session id change.
                ConversationLoaded?.Invoke(conversation.Messages);
                ConversationClashSetLoaded?.Invoke(conversation.ClashSetId);

                // Setting CurrentSessionId here can start the pending-title save.
                // ToggleHistoryPanel flips the panel, which closes it when it was open for the
                // pick from the list.
                await _onUi(delegate
                {
                    ConversationTitle = conversation.Title;
                    CurrentSessionId = conversation.SessionId;
                    ToggleHistoryPanel();
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error loading conversation {SessionId}", summary.SessionId);
            }
        }

        private async Task RenameCurrentConversationAsync()
        {
            // Whitespace and surrounding double quotes are stripped before the prompt and the
            // comparison, e.g. ' "Plan" ' becomes Plan.
            var current = ConversationTitle?.Trim().Trim('"');
            var newTitle = _promptTitle(current);
            // The method returns on a cancel or an unchanged entry. The comparison is
            // case-sensitive, so "plan" against "Plan" counts as a rename.
            if (string.IsNullOrWhiteSpace(newTitle) || string.Equals(newTitle, current, StringComparison.Ordinal))
            {
                return;
            }

            // With no session yet, nothing is sent to the server. The title is shown now and saved
            // later by the CurrentSessionId setter.
            if (string.IsNullOrWhiteSpace(CurrentSessionId))
            {
                _pendingConversationTitle = newTitle;
                ConversationTitle = newTitle;
                return;
            }

            // The loaded summary is reused only if it belongs to the open session. Otherwise the
            // list row with that id is used, or a minimal summary with just the id and the current
            // title is built.
            if (_currentConversation == null || !string.Equals(_currentConversation.SessionId, CurrentSessionId, StringComparison.Ordinal))
            {
                _currentConversation = HistoricalChats.FirstOrDefault(item => string.Equals(item.SessionId, CurrentSessionId, StringComparison.Ordinal))
                    ?? new AIConversationSummary { SessionId = CurrentSessionId, Title = current };
            }

            await SaveTitleAsync(_currentConversation, newTitle).ConfigureAwait(false);
        }

        private async Task PersistPendingConversationTitleAsync()
        {
            if (_isPendingTitleSaveRunning || string.IsNullOrWhiteSpace(_pendingConversationTitle) || string.IsNullOrWhiteSpace(CurrentSessionId))
            {
                return;
            }

            // The title saved is this copy, taken before any await.
            var pendingTitle = _pendingConversationTitle;
            _isPendingTitleSaveRunning = true;
            try
            {
                // A new summary is built rather than using a list row, so a successful save
                // updates only this object's Title before the refresh.
                var conversation = new AIConversationSummary
                {
                    SessionId = CurrentSessionId,
                    Title = ConversationTitle
                };

                if (await SaveTitleAsync(conversation, pendingTitle).ConfigureAwait(false))
                {
                    _pendingConversationTitle = null;
                }
            }
            finally
            {
                // Reset in finally so that a thrown save does not block later attempts.
                _isPendingTitleSaveRunning = false;
            }
        }

        private async Task RenameConversationAsync(AIConversationSummary conversation)
        {
            if (conversation == null)
            {
                return;
            }

            // The raw title is offered in the prompt, but the unchanged test compares against its
            // trimmed, unquoted form.
            var newTitle = _promptTitle(conversation.Title);
            if (string.IsNullOrWhiteSpace(newTitle) || string.Equals(newTitle, conversation.Title?.Trim().Trim('"'), StringComparison.Ordinal))
            {
                return;
            }

            await SaveTitleAsync(conversation, newTitle).ConfigureAwait(false);
        }

        private async Task<bool> SaveTitleAsync(AIConversationSummary conversation, string newTitle)
        {
            // A blank session id or title returns false without calling the server; callers treat
            // false as not saved.
            if (conversation == null || string.IsNullOrWhiteSpace(conversation.SessionId) || string.IsNullOrWhiteSpace(newTitle))
            {
                return false;
            }

            try
            {
                var success = await _api.RenameAsync(conversation.SessionId, newTitle).ConfigureAwait(false);
                if (!success)
                {
                    Logger.Warn("Rename failed for conversation {SessionId}", conversation.SessionId);
                    return false;
                }

                // The passed summary is updated in place before the refresh replaces the list
                // contents.
                conversation.Title = newTitle;
                // The header changes only when the renamed row is the open chat, matched by
                // session id.
                if (string.Equals(CurrentSessionId, conversation.SessionId, StringComparison.Ordinal))
                {
                    ConversationTitle = newTitle;
                }

                await RefreshConversationsAsync().ConfigureAwait(false);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error renaming conversation {SessionId}", conversation.SessionId);
                return false;
            }
        }

        /// <summary>Flips the stored pin, applies it locally and re-fetches the list.</summary>
        private async Task ToggleConversationPinAsync(AIConversationSummary conversation)
        {
            if (conversation == null || string.IsNullOrWhiteSpace(conversation.SessionId))
            {
                return;
            }

            // A null Pinned counts as unpinned, so the first toggle pins the conversation.
            var target = !conversation.Pinned.GetValueOrDefault();

            try
            {
                var success = await _api.SetPinnedAsync(conversation.SessionId, target).ConfigureAwait(false);
                if (!success)
                {
                    Logger.Warn("Pin update failed for conversation {SessionId}", conversation.SessionId);
                    return;
                }

                // The summary is updated locally only after the server accepts the change.
                ConversationPinState.Apply(conversation, target);
                await RefreshConversationsAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error pinning conversation {SessionId}", conversation.SessionId);
            }
        }

        private async Task DeleteConversationAsync(AIConversationSummary conversation)
        {
            if (conversation == null)
            {
                return;
            }

            try
            {
                // DeleteAsync reports no success value, so the local removal and refresh follow
                // whenever it completes without throwing.
                await _api.DeleteAsync(conversation.SessionId).ConfigureAwait(false);

                await _onUi(delegate
                {
                    // Removes this instance by equality. If the list no longer holds it, nothing
                    // changes here and the refresh below still brings the list in line with the
                    // server.
                    HistoricalChats.Remove(conversation);
                }).ConfigureAwait(false);

                await RefreshConversationsAsync().ConfigureAwait(false);

                // Compared by session id with the open chat, so deleting an equal copy from a
                // refreshed list also resets the open chat.
                if (!string.IsNullOrWhiteSpace(conversation.SessionId) && string.Equals(CurrentSessionId, conversation.SessionId, StringComparison.Ordinal))
                {
                    await InitializeChat().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error deleting conversation {SessionId}", conversation.SessionId);
            }
        }

        private void OnSignInChanged(object sender, EventArgs e)
        {
            // Reads the current state rather than the event args. An unchanged value does nothing
            // because the setter returns early.
            IsLoggedIn = _user.IsLoggedIn;
        }

        private void Raise(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Awaits a started task without blocking its caller and logs any exception that escapes
        /// it. This includes one thrown by the title prompt, which sits outside the rename methods'
        /// try blocks.
        /// </summary>
        private static async void Fire(Task task)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Conversation history operation failed");
            }
        }
    }
}
