using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LorleVan.Core.Hosting;
using LorleVan.Core.Inbox;
using LorleVan.Shared.Localization;
using LorleVan.Shared.Models;
using LorleVan.Shared.Services;
using LorleVan.UI.Wpf.Inbox;
using IxlaZo.Shared;
using IxlaZo.Shared.Assistant;
using NLog;

namespace LorleVan.UI.Wpf.Chat;

/// <summary>
/// A host's Wise dock: Wise's assistant chat and the clash inbox, switched between by mode.
/// </summary>
public partial class WiseDockView : UserControl
{
    #region card events

    /// <summary>Wires one clash-card list's events; the shared card handlers resolve their own view and presenter.</summary>
    private void WireCardEvents(AssistantChatView view, bool isInbox)
    {
        view.ImageViewRequested += url => _host.Services.ShowImage(url);
        view.CardAttachmentViewRequested += attachment => _host.Services.ShowImage(attachment.Bytes);
        view.CoordinatorViewEnabled = _host.Options?.CoordinatorView ?? false;
        view.CardShowRequested += card => ShowCardAsync(view, card, isInbox, ClashFocusOptions.Default);
        view.CardCoordinatorViewRequested += card => ShowCardAsync(view, card, isInbox,
            new ClashFocusOptions { Camera = ClashCameraMode.CoordinatorView });
        view.CardFollowRequested += card => ToggleFollowAsync(card);
        view.VerifyClashEnabled = _host.Options?.ClashVerifier != null;
        view.CardVerifyRequested += card => VerifyCardAsync(view, card);
        view.CardOpenWebRequested += card =>
        {
            var url = !string.IsNullOrEmpty(card.WebUrl)
                ? card.WebUrl
                : ApiEndpoints.WebBaseUrl + "/my/clash-sets/" + card.ClashSetId;
            if (!UpdateUrl.TryGetHttpUri(url, out _))
            {
                Logger.Warn("Not opening clash set URL without an http(s) scheme: {Url}", url);
                return;
            }
            try
            {
                Logger.Debug("Opening clash set URL: {Url}", url);
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to open clash set URL");
                MessageBox.Show(LocalizationHelper.GetFormattedString("MainWindow_FailedToOpenBrowser", ex.Message), T("Error_Title", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        };
        view.CardsSelectAllRequested += async list =>
        {
            try
            {
                // The dock selection starts before the host selects, so the selection change it
                // causes can be traced back to the dock.
                _inbox?.BeginDockSelection(ElementRefsOf(list.Cards));
                await _host.Navigator.SelectClashElementsAsync(
                    list.Cards.Select(c => c.ToNavigationDto()).ToList());
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "select-all failed");
            }
        };
        view.CardsSaveFilteredRequested += list =>
        {
            // Saving the filtered list needs the Wise conversation it sends - switch to it.
            if (isInbox) SetMode(DockMode.Wise);
            var selected = list.Cards.Where(c => c.IsSelected).ToList();
            if (selected.Count > 0)
            {
                var numbers = string.Join(", ", selected.Select(c => $"#{c.ClashNumber}"));
                SendAssistantTurnAsync(
                    TFormat("Assistant_CodeBehind_SaveSpecificClashesPrompt",
                        "Create a new filtered clash set containing only these specific clashes: {0}", numbers));
            }
            else
            {
                SendAssistantTurnAsync(T("Assistant_CodeBehind_SaveFilteredPrompt",
                    "Save the current filtered clashes as a filtered set."));
            }
        };
        // Paging and refresh only apply to conversation lists; the inbox's own presenter loads its
        // list.
        if (!isInbox)
        {
            view.CardsLoadMoreRequested += list => LoadMoreCardsAsync(list);
            view.CardsRefreshRequested += list => RefreshCardsAsync(list);
        }
        view.CardsShowAllRequested += list =>
        {
            _inbox?.BeginDockSelection(ElementRefsOf(list.Cards));
            OnCardsShowAllRequested(list);
        };
        view.CardTitleSaveRequested += card => OnCardTitleSaveRequestedAsync(card);
        view.CardAiRenameRequested += card => OnCardAiRenameRequestedAsync(card);
        view.WorkflowFieldChanged += OnWorkflowFieldChanged;
        view.BulkFieldChanged += OnBulkFieldChanged;
        view.BulkSelectionCleared += list => list.ClearSelection();
        view.AddCommentRequested += OnAddCommentRequested;
        view.CardCaptureRequested += card => CaptureMarkupForCardAsync(card);
        view.AnalysisLockToggleRequested += req => OnAnalysisLockToggleRequested(req);
        view.CloseToggleRequested += req => OnCloseToggleRequested(req);
    }

    /// <summary>The card view that holds <paramref name="card"/> - the inbox's, or the active conversation's.</summary>
    private AssistantChatView ErrorViewFor(ClashCardItem card)
    {
        if (card is null || _inbox is null || !_inbox.List.Cards.Contains(card))
            return assistantChat;
        return clashInbox.CardList;
    }

    /// <summary>The card view that holds <paramref name="list"/>.</summary>
    private AssistantChatView ErrorViewFor(ClashCardListItem list)
    {
        // Only the inbox's own list object counts; an equal-looking list in a conversation still
        // resolves to the chat view.
        if (list is null || _inbox is null || !ReferenceEquals(list, _inbox.List))
            return assistantChat;
        return clashInbox.CardList;
    }

    /// <summary>Marks the inbox cards of this clash viewed and clears the viewed flag on the rest.</summary>
    private void MarkInboxCardViewed(ClashCardItem card)
    {
        if (_inbox is null || card is null) return;
        // The guid falls back to ClashId. Cards sharing it, ignoring case, are all marked viewed,
        // since one clash can have several cards. With neither id, only this exact card is marked.
        var guid = card.ClashGuid ?? card.ClashId;
        foreach (var other in _inbox.List.Cards)
        {
            var otherGuid = other.ClashGuid ?? other.ClashId;
            other.IsViewed = guid is not null
                ? string.Equals(otherGuid, guid, StringComparison.OrdinalIgnoreCase)
                : ReferenceEquals(other, card);
        }
    }

    #endregion

    #region host services

    /// <summary>
    /// Reports the outcome of a show on a card. A missing element is the one Wise can act on: it's
    /// offered the card's resolved status. The offer is the card's own affordance - never a
    /// conversation turn the user didn't type.
    /// </summary>
    private void ReportShowResult(AssistantChatView view, IxlaZo.Shared.Assistant.ClashCardItem card,
        ClashFocusResult shown)
    {
        if (shown is null || card is null) return;

        if (shown.HasMissingElement)
        {
            var reason = string.IsNullOrWhiteSpace(shown.Message)
                ? T("Dock_ElementMissing", "An element of this clash wasn't found in the model. It may have been deleted or moved.")
                : shown.Message;
            // OfferResolvedStatus returns false when no resolved status exists or the card already
            // has it. Then, or when the clash can't be fixed, the reason shows as a plain note, so
            // the user always sees why the show fell short.
            if (!shown.MayBeFixed || !OfferResolvedStatus(card, reason, T("Dock_MarkLikelyFixedTitle", "Likely fixed?")))
                ShowNote(view, reason);
            return;
        }
        // A failed show without a message stays silent; only a message gets shown.
        if (!shown.Shown && !string.IsNullOrWhiteSpace(shown.Message))
            ShowNote(view, shown.Message);
    }

    /// <summary>A note for one clash: under its card in the conversation, a dialog otherwise.</summary>
    private void ShowNote(AssistantChatView view, string message)
    {
        if (view.DataContext is ConversationPresenter)
            view.ShowInlineError(message);
        else
            Inform(T("Dock_ClashNoteTitle", "LorleVan"), message);
    }

    /// <summary>
    /// Remotes that keep their own notification UI install this and get the whole notes story -
    /// clash outcomes included. Unset, notes fall back to the host window's dialog.
    /// </summary>
    public Action<string, string> InfoPrompt { get; set; }

    /// <summary>Shows one note: the host's prompt if set, else a dialog over the dock's own window.</summary>
    private void Inform(string title, string message)
    {
        if (InfoPrompt is not null)
        {
            InfoPrompt(title, message);
            return;
        }
        var owner = Window.GetWindow(this);
        if (owner is not null)
            MessageBox.Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        else
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Offers the card's resolved status - the "likely fixed" answer an inconclusive re-check
    /// usually wants. Shows the confirmation first, per the card-workflow contract, and stays
    /// silent when the tenant has no resolved-flavoured status to offer. Returns true when an
    /// offer was shown (whatever the user answered).
    /// </summary>
    private bool OfferResolvedStatus(ClashCardItem card, string reason, string title)
    {
        var resolved = LorleVan.Core.Inbox.LikelyFixedStatus.Find(ListFor(card)?.WorkflowOptions);
        // The offer is skipped if the card already recommends the resolved status, so a repeat
        // re-check doesn't ask twice.
        if (resolved is null || LorleVan.Core.Inbox.LikelyFixedStatus.IsAlready(card.RecommendedStatus, resolved))
            return false;

        var label = card.ClashNumber.HasValue
            ? "#" + card.ClashNumber.Value.ToString(System.Globalization.CultureInfo.CurrentCulture)
            : T("Dock_ThisClash", "this clash");
        var message = reason + Environment.NewLine + Environment.NewLine
            + TFormat("Dock_MarkLikelyFixed", "Mark {0} as {1}?", label, resolved.Name);
        if (Confirm(title, message))
            OnWorkflowFieldChanged(new WorkflowFieldChange { Card = card, Field = "status", Option = resolved });
        // True even when the user says No, so the caller doesn't also show a note for the same
        // reason.
        return true;
    }

    /// <summary>
    /// Re-checks one card: re-runs the clash against the model and shows what now happens.
    /// Only offered when the host has a verifier; failures end as an undetermined result.
    /// </summary>
    private async void VerifyCardAsync(AssistantChatView view, IxlaZo.Shared.Assistant.ClashCardItem card)
    {
        var verifier = _host.Options?.ClashVerifier;
        // IsVerifying stops a second click from starting an overlapping re-check on the same card.
        if (verifier is null || card is null || card.IsVerifying) return;

        card.BeginVerification();
        LorleVan.Core.Hosting.ClashVerification result;
        try
        {
            result = await verifier.VerifyAsync(card.ToNavigationDto());
        }
        catch (LorleVan.Core.Hosting.HostBusyException)
        {
            result = LorleVan.Core.Hosting.ClashVerification.Undetermined(card.ToNavigationDto(),
                T("Dock_VerifyBusy", "the model is busy (an edit mode or a dialog is open). Try again."));
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Re-check failed for {Guid}", card.ClashGuid);
            result = LorleVan.Core.Hosting.ClashVerification.Undetermined(card.ToNavigationDto(),
                T("Dock_VerifyFailed", "the re-check failed. Try again."));
        }
        // Every path reaches ApplyVerification, including failures turned into Undetermined, so
        // the card always leaves its verifying state.
        card.ApplyVerification(result);
        Logger.Info("re-check clash: guid={Guid}, outcome={Outcome}, overlapM3={Overlap}, gapM={Gap}",
            card.ClashGuid, result?.Outcome, result?.OverlapCubicMetres, result?.ClearanceMetres);
        if (result is null) return;

        // A clear result offers "resolved" and a may-be-fixed one offers "likely fixed". Any other
        // outcome only updates the card.
        if (result.IsClear)
            OfferResolvedStatus(card, card.VerificationText, T("Dock_MarkResolvedTitle", "Mark as resolved?"));
        else if (result.MayBeFixed)
            OfferResolvedStatus(card, card.VerificationText, T("Dock_MarkLikelyFixedTitle", "Likely fixed?"));
    }

    /// <summary>
    /// Remotes that keep their own dialogs install this to answer the dock's confirmations.
    /// Unset, the dock asks with a Yes/No dialog over its window.
    /// </summary>
    public Func<string, string, bool> ConfirmPrompt { get; set; }

    /// <summary>Confirms with the user: the host's prompt if set, else a Yes/No sheet over the dock.</summary>
    private bool Confirm(string title, string message)
    {
        if (ConfirmPrompt is not null) return ConfirmPrompt(title, message);
        var owner = Window.GetWindow(this);
        var result = owner is not null
            ? MessageBox.Show(owner, message, title, MessageBoxButton.YesNo, MessageBoxImage.Question)
            : MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question);
        return result == MessageBoxResult.Yes;
    }

    /// <summary>Wherever the card lives - the inbox list or the active chat's list.</summary>
    private ClashCardListItem ListFor(IxlaZo.Shared.Assistant.ClashCardItem card)
    {
        if (card is null) return null;
        if (_inbox is not null && _inbox.List.Cards.Contains(card)) return _inbox.List;
        return _presenter?.Items.OfType<ClashCardListItem>().FirstOrDefault(l => l.Cards.Contains(card));
    }

    #region element verbs (partner seam)

    /// <summary>
    /// The clash card the inbox (or the active conversation) holds for this clash, as the
    /// navigation DTO the element verbs act on. Hops to the dock's UI thread when called from
    /// elsewhere, waiting up to five seconds; returns <see langword="null"/> when nobody holds it
    /// or the lookup fails. A fresh copy, not the presenter's own card.
    /// </summary>
    private IxlaZo.Shared.Assistant.ClashCardDto FindHeldCard(string clashGuid)
    {
        if (string.IsNullOrWhiteSpace(clashGuid)) return null;
        Func<IxlaZo.Shared.Assistant.ClashCardDto> find = () =>
        {
            IEnumerable<ClashCardItem> held = _inbox?.List.Cards ?? Enumerable.Empty<ClashCardItem>();
            if (_presenter is not null)
                held = held.Concat(_presenter.Items.OfType<ClashCardListItem>().SelectMany(l => l.Cards));
            // Inbox cards come first, so when the inbox and a conversation both hold the clash,
            // the inbox card wins. The guid match ignores case.
            return held.FirstOrDefault(c => string.Equals(c?.ClashGuid, clashGuid, StringComparison.OrdinalIgnoreCase))
                ?.ToNavigationDto();
        };
        try
        {
            // Off the UI thread the lookup runs through Invoke at Send priority and waits up to
            // five seconds. A timeout or any failure in find comes back as null, the same answer
            // as no held card.
            return Dispatcher.CheckAccess()
                ? find()
                : Dispatcher.Invoke(find, DispatcherPriority.Send, CancellationToken.None, TimeSpan.FromSeconds(5));
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "Looking up a held card failed for {Guid}", clashGuid);
            return null;
        }
    }

    #endregion

    /// <summary>The distinct element refs of these cards' elements. Only elements with a source and an
    /// element or unique id qualify.</summary>
    internal static List<ClashCardElementRef> ElementRefsOf(IEnumerable<ClashCardItem> cards)
    {
        var refs = new List<ClashCardElementRef>();
        if (cards is null) return refs;
        foreach (var card in cards)
        {
            if (card is null) continue;
            // A card contributes up to two refs, one per element. Blank ids become null so "" and
            // null refs compare equal in the duplicate check.
            foreach (var el in new[] { card.ElementA, card.ElementB })
            {
                if (el is null || string.IsNullOrWhiteSpace(el.SourceIdentity)) continue;
                if (string.IsNullOrWhiteSpace(el.ElementId) && string.IsNullOrWhiteSpace(el.UniqueId)) continue;
                var r = new ClashCardElementRef
                {
                    SourceIdentity = el.SourceIdentity,
                    ElementId = string.IsNullOrWhiteSpace(el.ElementId) ? null : el.ElementId,
                    UniqueId = string.IsNullOrWhiteSpace(el.UniqueId) ? null : el.UniqueId
                };
                // List.Contains keeps the first-seen order; for n refs the duplicate check costs
                // O(n²), which is fine for a card list.
                if (!refs.Contains(r)) refs.Add(r);
            }
        }
        return refs;
    }

    /// <summary>Show the clash in the host model with the given focus options.</summary>
    private async void ShowCardAsync(AssistantChatView view, IxlaZo.Shared.Assistant.ClashCardItem card,
        bool isInbox, ClashFocusOptions options)
    {
        try
        {
            _inbox?.BeginDockSelection(ElementRefsOf(new[] { card }));
            var dto = card.ToNavigationDto();
            // _lastShown is set before the await, so it records this clash even if the show then
            // throws.
            _lastShown = new[] { dto };
            var shown = await _host.Navigator.ShowClashAsync(dto, options);

            // Cards are marked viewed only after the show returns; a throwing show leaves viewed
            // flags unchanged.
            _presenter.MarkCardViewed(card);
            if (isInbox) MarkInboxCardViewed(card);
            CaptureViewedClash(card.ClashGuid);
            Logger.Info("show clash: guid={Guid}, camera={Camera}, selectedItemsAfter={Count}", card.ClashGuid, options.Camera, shown?.SelectedCount ?? -1);
            ReportShowResult(view, card, shown);
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "show clash failed for guid {Guid}", card.ClashGuid);
        }
    }

    #endregion

    #region mode switch

    /// <summary>The dock's current tab.</summary>
    public DockMode Mode => _mode;

    /// <summary>
    /// The dock shell's mode state. The dock's switch is bound to it, and a change made from
    /// the host's own control switches the dock too.
    /// </summary>
    public DockShellState ShellState => _shellState;

    #endregion

    #region inbox (clashes mode)

    /// <summary>The inbox presenter.</summary>
    public InboxPresenter Inbox => _inbox;

    /// <summary>The clash set the inbox filters to (null: everything).</summary>
    public string ScopedClashSetId => _scopedClashSetId;

    private void InitializeInbox()
    {
        var options = _host.Options ?? new WiseDockOptions();
        _modeStore = options.ModeStore ?? JsonDockModeStore.Default;

        var dataSource = options.InboxDataSource ?? new SignedInInboxSource();
        _inbox = new InboxPresenter(dataSource, null, null, options.InboxSelectionDebounce);
        InitializeFollows(dataSource as IClashFollowDataSource);
        InitializePresenting(options.PresentingDataSource ?? dataSource as IPresentingDataSource,
            dataSource, options.CanPresent);
        // A standalone install has no document of its own - the model scope is offered but off.
        if (!options.InboxFollowsDocument)
            _inbox.Filter.ModelScope = InboxModelScope.AllModels;
        // The model card only appears when the inbox is following a document: without one there's
        // nothing to scope it to.
        clashInbox.ShowsHostModel = options.InboxFollowsDocument;
        clashInbox.Bind(_inbox);
        clashInbox.CardList.IsolationPreference = _host.Services.IsolationPreference;
        clashInbox.CardList.ClashDisplayPreference = options.ClashDisplay;
        clashInbox.CardList.ClashDisplayChanged += OnClashDisplayChanged;
        // Thumbnails load for the whole inbox list on every add, not just for the new cards.
        _inbox.CardsAdded += _ => LoadThumbnailsAsync(_inbox.List);
        WireCardEvents(clashInbox.CardList, isInbox: true);
        clashSetCombo.ItemsSource = _clashSetChoices;
        _clashSetList = options.ClashSetList ?? new SignedInClashSetList();

        modeSwitch.SetBinding(DockModeSwitch.ModeProperty, new System.Windows.Data.Binding(nameof(_shellState.Mode))
        {
            Source = _shellState,
            Mode = System.Windows.Data.BindingMode.TwoWay
        });
        // The shell switches from the host's own control too - follow that, without feeding back.
        _shellState.PropertyChanged += (_, e) =>
        {
            // Three guards stop feedback: a property other than Mode, a change the dock is
            // applying itself, and a mode the dock already shows. Without them a dock-side switch
            // would re-enter SetMode and persist twice.
            if (e.PropertyName == nameof(DockShellState.Mode) && !_applyingMode && _shellState.Mode != _mode)
                SetMode(_shellState.Mode);
        };

        if (options.WiseAvailability is not null)
            options.WiseAvailability.PropertyChanged += WiseAvailability_PropertyChanged;

        // A failed or empty read falls back to the host's default mode, and that startup choice
        // isn't written back.
        var stored = LoadStoredMode();
        SetMode(stored ?? options.DefaultMode, persist: false);
    }

    /// <summary>True when Wise can be reached here. Always true for a host without a gate.</summary>
    public bool IsWiseAvailable => _host.Options?.WiseAvailability?.IsAvailable ?? true;

    /// <summary>The panel's own words, refreshed with each show so a remote's re-dress applies.</summary>
    private string WiseUnavailableMessage
        => _host.Options?.WiseAvailability?.UnavailableMessage
           ?? T("Dock_WiseUnavailable", "Wise isn't available here yet. Your clashes are on the Clashes tab.");

    private void WiseAvailability_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Availability can change off the UI thread. Re-applying the current mode without
        // persisting swaps the conversation and the unavailable panel in place.
        if (Dispatcher.CheckAccess()) SetMode(_mode, persist: false);
        else Dispatcher.BeginInvoke(new Action(() => SetMode(_mode, persist: false)));
    }

    /// <summary>Switch tabs programmatically - remotes with their own chrome set the mode from it.</summary>
    public void SetMode(DockMode mode) => SetMode(mode, persist: true);

    /// <summary>
    /// Preview a mode reversibly: the panel and the chat suppression update, the remembered mode
    /// for next launch doesn't.
    /// </summary>
    public void PreviewMode(DockMode mode) => SetMode(mode, persist: false);

    /// <summary>Scope the inbox to a clash set by id.</summary>
    public void ShowClashSet(string clashSetId, string name = null)
        => ApplyScope(string.IsNullOrWhiteSpace(clashSetId) ? null : clashSetId, name);

    private void SetMode(DockMode mode, bool persist)
    {
        // _mode is set before the shell write so the PropertyChanged handler sees shell and dock
        // agree and does nothing.
        _mode = mode;
        var clashesMode = mode == DockMode.Clashes;
        // The shell's switch and chat suppression go first - hosts remeasure off the show
        // synchronously, and cards that land then fit the narrowed panel instead of a transient width.
        _applyingMode = true;
        // _applyingMode is raised around the write so the shell's PropertyChanged handler doesn't
        // call SetMode back; the finally clears it even if a listener throws, so later host-driven
        // switches still reach the dock.
        try { _shellState.Mode = mode; }
        finally { _applyingMode = false; }
        // A gated Wise plugin keeps the tab but swaps the conversation for its unavailable panel.
        var wiseGated = !clashesMode && !IsWiseAvailable;
        var showWise = !clashesMode && !wiseGated;
        clashesPanel.Visibility = clashesMode ? Visibility.Visible : Visibility.Collapsed;
        assistantChat.Visibility = showWise ? Visibility.Visible : Visibility.Collapsed;
        historyHost.Visibility = showWise ? Visibility.Visible : Visibility.Collapsed;
        ConversationActionBar.Visibility = showWise ? Visibility.Visible : Visibility.Collapsed;
        wiseActions.Visibility = showWise ? Visibility.Visible : Visibility.Collapsed;
        wiseUnavailablePanel.Visibility = wiseGated ? Visibility.Visible : Visibility.Collapsed;
        // The message is re-read on every switch rather than cached, so a changed availability
        // text shows on the next switch.
        if (wiseGated) wiseUnavailableText.Text = WiseUnavailableMessage;

        // Only explicit switches are remembered; startup, previews and availability changes pass
        // persist false so they never overwrite the stored tab.
        if (persist) SaveMode(mode);

        // Order matters: the clash-set choices and document come before the scope, and the
        // selection comes last so it marks cards in the list the scope produced.
        if (clashesMode)
        {
            EnsureClashSetChoices();
            PushHostDocumentToInbox();
            SyncInboxScope();
            PushSelectionToInbox();
            // The refresh only starts once the dock has loaded.
            if (_dockLoaded)
                StartInboxRefresh();
        }
        else StopInboxRefresh();
    }

    private DockMode? LoadStoredMode()
    {
        try { return _modeStore?.Load(_host.Session.Surface); }
        catch (Exception ex) { Logger.Debug(ex, "Could not read the stored dock mode"); return null; }
    }

    private void SaveMode(DockMode mode)
    {
        try { _modeStore?.Save(_host.Session.Surface, mode); }
        catch (Exception ex) { Logger.Debug(ex, "Could not store the dock mode"); }
    }

    private void SyncInboxScope()
    {
        // This runs before the mode check so the combo matches the scope even while the clashes
        // tab is hidden.
        SyncClashSetCombo();  // keep the combobox honest even when scope is absorbed
        if (_inbox is null || _mode != DockMode.Clashes) return;
        // The chat (or anything else) changed the scope while we weren't showing it.
        if (string.Equals(_inbox.ClashSetId, _scopedClashSetId, StringComparison.Ordinal)) return;
        RunInbox(() => _inbox.SetClashSetAsync(_scopedClashSetId));
    }

    /// <summary>Feed the host's active model to the inbox's "current model" scope.</summary>
    private void PushHostDocumentToInbox()
    {
        if (_inbox is null || _mode != DockMode.Clashes || !(_host.Options?.InboxFollowsDocument ?? false)) return;
        HostDocumentIdentity document = null;
        // A failed read is treated as no document and still reaches the inbox as a null identity.
        try { document = _host.Session.ActiveDocument; }
        catch (Exception ex) { Logger.Debug(ex, "Could not read the host's active document"); }

        var key = document?.Key;
        // Ordinal key comparison skips repeats, and two null keys count as equal, so a dock with
        // no document reports it only once. The key is stored before the async set runs, so a
        // failing set isn't retried for the same document.
        if (string.Equals(key, _inboxDocumentKey, StringComparison.Ordinal)) return;
        _inboxDocumentKey = key;
        RunInbox(() => _inbox.SetHostDocumentAsync(document is null ? null : new LorleVan.Shared.Models.ModelDocumentIdentity
        {
            Title = document.Title,
            CentralPath = document.CentralPath,
            CloudProjectGuid = document.CloudProjectGuid,
            CloudModelGuid = document.CloudModelGuid
        }));
    }

    /// <summary>
    /// Feed the host's live selection to the inbox: the clash cards the host's own elements sit in
    /// get marked, so picking a member highlights the whole clash.
    /// </summary>
    private void PushSelectionToInbox()
    {
        if (_inbox is null || _mode != DockMode.Clashes) return;
        SelectionSummary selection;
        try { selection = _host.Selection.Read(new SelectionReadOptions { IncludeElements = true }); }
        catch (Exception ex) { Logger.Debug(ex, "Could not read the host selection for the inbox"); return; }
        // A failed read leaves the previous highlight in place rather than clearing it; an empty
        // selection is sent as an empty list and clears it.
        if (selection is null || selection.ReadFailed) return;

        var refs = new List<LorleVan.Shared.Models.ClashCardElementRef>();
        foreach (var el in selection.Elements ?? Array.Empty<HostElementRef>())
        {
            if (el is null) continue;
            var r = new LorleVan.Shared.Models.ClashCardElementRef
            {
                SourceIdentity = el.SourceIdentity,
                ElementId = string.IsNullOrWhiteSpace(el.ElementId) ? null : el.ElementId,
                UniqueId = string.IsNullOrWhiteSpace(el.UniqueId) ? null : el.UniqueId
            };
            // Duplicates are dropped by ClashCardElementRef equality, so one element reported
            // twice yields one ref. Unlike ElementRefsOf, elements without a source or any id are
            // still sent here.
            if (!refs.Contains(r)) refs.Add(r);
        }
        clashInbox.SetHostSelection(refs);
    }
    #endregion
}
