/*
 * Code-behind for a WPF dock control that hosts an assistant chat, a clash inbox and a live
 * presenting session. The constructor mounts the header slots, sets up the inbox, attaches Loaded
 * and Unloaded, and shows an environment badge outside production. InitializeChatServices builds a
 * ConversationPresenter, a transport and a tool dispatcher, joins them in an
 * AssistantTurnCoordinator, and routes the chat control's events to the scope, picker and send
 * handlers. The background watchers poll the API every 5 seconds and push their results back
 * through the Dispatcher, because the items they update are bound to the UI. _scopedClashSetId is
 * shared state: the tool context, the presenting tracker and the picker handlers all read or set
 * it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using NLog;
using System.Net.Http;
using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LorleVan.Core.Hosting;
using LorleVan.Core.Inbox;
using LorleVan.Shared.Localization;
using LorleVan.Shared.Models;
using LorleVan.UI.Wpf.Inbox;
using LorleVan.Core.Chat;
using Newtonsoft.Json.Linq;
using IxlaZo.Shared;
using IxlaZo.Shared.Assistant;

namespace LorleVan.UI.Wpf.Chat;

/// <summary>
/// "Wise" — the dock's assistant.
/// </summary>
public partial class WiseDockView : UserControl
{
	/// <summary>
	/// Tracker for the live presenting session. It stays null until InitializePresenting gets a
	/// source, and every presenting method returns early while it is null.
	/// </summary>
	private PresenterFollowTracker? _presenting;
	private IInboxDataSource? _presentingCards;
	/// <summary>
	/// Non-null only while the presenting poll runs. StartPresentingPoll uses it to avoid creating
	/// a second timer, and SyncPresentingScope polls immediately only when it is set.
	/// </summary>
	private DispatcherTimer? _presentingPollTimer;
	private readonly NLog.Logger Logger;
	private readonly WiseDockHost _host;
	// Session-review capture: only what flows through this dock's own tools this session.
	private readonly SessionReviewCapture _reviewCapture = new SessionReviewCapture();
	/// <summary>
	/// Read by OnAssistantTurnCompleted to update the conversation title.
	/// </summary>
	private IConversationHistory? chatViewModel;

	// --- shared conversation module ---
	private ConversationPresenter? _presenter;
	private AssistantTurnCoordinator? _coordinator;
	private IAssistantTransport? _transport;
	/// <summary>
	/// Set to a fresh GUID string each time InitializeChatServices runs.
	/// </summary>
	private string _assistantSessionId;
	private DispatcherTimer? _dwellTimer;
	private DispatcherTimer? _sessionPollTimer;
	/// <summary>
	/// Current clash set scope, where null means no scope. The tool context reads it through a
	/// delegate on each call, so tools always see the latest value.
	/// </summary>
	private string? _scopedClashSetId;
	private string? _scopedClashSetName;
	private bool _clearScopeOnNextTurn;
	private string? _lastViewedClashGuid;
	private bool _pickerInFlight;
	/// <summary>
	/// Last cards sent to the navigator. OnClashDisplayChanged resends them so a display change
	/// takes effect in the view.
	/// </summary>
	private IReadOnlyList<ClashCardDto>? _lastShown;
	private readonly Dictionary<string, string> _clashSetNames = new Dictionary<string, string>();
	private readonly Dictionary<string, (int ClashCount, DateTimeOffset LastUpdated)> _clashSetStats = new Dictionary<string, (int, DateTimeOffset)>();
	private readonly DockShellState _shellState = new DockShellState();
	private DockMode _mode = DockMode.Wise;
	private readonly ObservableCollection<ClashSetChoice> _clashSetChoices = new ObservableCollection<ClashSetChoice>();
	private InboxPresenter? _inbox;
	private bool _applyingMode;
	private IDockModeStore? _modeStore;
	private DispatcherTimer? _inboxRefreshTimer;
	private bool _dockLoaded;
	private string? _inboxDocumentKey;
	private IClashSetList? _clashSetList;
	private bool _clashSetsLoading;
	private bool _clashSetsLoaded;
	private bool _clashSetsFailed;
	private bool _clashSetsStale;
	private bool _syncingClashSetCombo;

	private LorleVan.Core.Inbox.ClashFollowTracker? _follows;
	private DispatcherTimer? _followPollTimer;
	// One-shot attach of the host's window/conversation-session events.
	private bool _hostEventsHooked;
	/// <summary>
	/// 3 * 1024 * 1024 = 3,145,728 bytes.
	/// </summary>
	private const int ChatImageMaxBytes = 3 * 1024 * 1024;
	private const int ChatImageMaxPerMessage = 4;
	private const int ChatImageCacheCap = 100;
	public LorleVan.Core.Inbox.PresenterFollowTracker? Presenting { get { return _presenting; } }
	public WiseDockHost Host => _host;

	public WiseDockView(WiseDockHost host)
	{
		// Must run before any T or TFormat call, including the one ShowEnvironmentBadge makes at
		// the end of the constructor.
		AssistantDisplayStrings.Configure(LocalizationHelper.GetString);
		Logger = LogManager.GetCurrentClassLogger();
		// Uses host?. because this line runs before the null check below: a null host logs an
		// empty surface here, and the next line then throws ArgumentNullException.
		Logger.Info("Initializing Wise dock for {Surface}", host?.Session?.Surface);
		_host = host ?? throw new ArgumentNullException(nameof(host));
		// Attached before InitializeComponent so the handler is already in place while the XAML is
		// loaded.
		Initialized += chatWindow_Initialized;
		InitializeComponent();
		// Needs the named header elements, so it can only run after InitializeComponent.
		MountHeaderSlots();
		InitializeInbox();
		Loaded += WiseDockView_Loaded;
		Unloaded += WiseDockView_Unloaded;
		ShowEnvironmentBadge();
		Logger.Info("Wise dock initialization completed");
	}

	// The mode switch and the Wise actions live in the dock header's slots.
	private void MountHeaderSlots()
	{
		// WPF elements allow a single logical parent, so each element is removed from the holding
		// panel before it is assigned as header content.
		headerSlotSource.Children.Remove(modeSwitch);
		headerSlotSource.Children.Remove(wiseActions);
		dockHeader.SwitchContent = modeSwitch;
		dockHeader.ActionsContent = wiseActions;
	}

	private void ShowEnvironmentBadge()
	{
		// No badge in production. Staging gets the staging brush, any other environment the local
		// brush, and the label shows the base URL.
		if (ApiEndpoints.IsProduction)
			return;
		dockHeader.SetEnvironment(
			ApiEndpoints.ActiveEnvironment.ToString(),
			ApiEndpoints.ActiveEnvironment == DeployEnvironment.Staging ? "CwEnvStagingBrush" : "CwEnvLocalBrush",
			TFormat("Assistant_CodeBehind_ConnectedTo", "Connected to {0}", ApiEndpoints.BaseUrl));
	}

	private void InitializeChatServices()
	{
		// UI work is queued with BeginInvoke. The URL builder trims a trailing slash, so a base
		// "…/" with matrix id 7 yields "…/my/clash-matrices/7" without a double slash.
		_presenter = new ConversationPresenter(
			action => Dispatcher.BeginInvoke(action),
			matrixId => ApiEndpoints.WebBaseUrl.TrimEnd('/') + $"/my/clash-matrices/{matrixId}",
			true,
			null,
			null);
		_presenter.TurnCompleted += OnAssistantTurnCompleted;
		// Returns focus to the composer once a turn ends, when IsBusy turns false.
		_presenter.PropertyChanged += (_, e) =>
		{
			if (e.PropertyName == "IsBusy" && !_presenter.IsBusy)
				assistantChat.FocusComposerWhenReady();
		};
		// The watcher tasks are not awaited here. Each watcher catches its own exceptions.
		_presenter.AnalysisWatchRequested += item => WatchAnalysisAsync(item);
		_presenter.SessionMinutesWatchRequested += item => WatchSessionMinutesAsync(item);
		_presenter.ImageInlineRequested += (item, raw, urls) => InlineChatImagesAsync(item, raw, urls);
		// Ending the active session resets the review capture and stops both session timers.
		_presenter.ActiveSessionCleared += () =>
		{
			_reviewCapture.SessionCleared();
			StopDwellWatch();
			StopSessionPoll();
		};
		ConversationPresenter.Diagnostic = message => Logger.Info(message);

		// Reads Global.ApiClient on every use instead of capturing the client once.
		_transport = new AssistantTransport(() => Global.ApiClient);
		var tools = new ClientToolDispatcher();
		var toolContext = new ClientToolHostContext
		{
			ClashViewed = CaptureViewedClash,
			FindCard = FindHeldCard,
			CurrentClashSetId = () => _scopedClashSetId,
		};
		// Each host provider registers its tools with the same shared context before the dock's
		// own three tools are added.
		foreach (IClientToolProvider provider in _host.ToolProviders)
			provider.Register(tools, toolContext);

		// InvokeAsync on an async lambda returns an operation that wraps a Task. The first await
		// gets the inner task and the second await gets its result, so the card count and the
		// refresh both run on the UI thread.
		tools.Register("refresh_clash_cards", async (JObject args) =>
			await await Dispatcher.InvokeAsync(async () =>
			{
				// Counts distinct cards by ClashGuid, falling back to ClashId. The same guid shown
				// in two lists counts once, so lists holding A, B and B, C give 3.
				int count = _presenter.Items
					.OfType<ClashCardListItem>()
					.SelectMany(list => list.Cards)
					.Select(card => card.ClashGuid ?? card.ClashId)
					.Distinct()
					.Count();
				if (count == 0)
					return ClientToolResultText.RefreshNoCards();
				return await RefreshCardsAsync(null)
					? ClientToolResultText.RefreshSucceeded(count)
					: ClientToolResultText.RefreshFailed();
			}), null);
		// The export tools get ExportToolTimeout, while refresh passed null.
		tools.Register("export_clashes", (JObject args) => HandleExportClashesAsync(args), ExportToolTimeout);
		tools.Register("export_session_report", (JObject args) => HandleExportSessionReportAsync(args), ExportToolTimeout);

		// Built only after all tools are registered, so the coordinator receives the complete
		// dispatcher.
		_coordinator = new AssistantTurnCoordinator(_transport, tools, _presenter);
		_assistantSessionId = Guid.NewGuid().ToString();

		assistantChat.Bind(_presenter);
		assistantChat.Preferences = _host.Services.ChatPreferences;
		assistantChat.IsolationPreference = _host.Services.IsolationPreference;
		assistantChat.ClashDisplayPreference = _host.Options?.ClashDisplay;
		assistantChat.ClashDisplayChanged += OnClashDisplayChanged;
		if (_host.Services.SpeechService != null)
			assistantChat.SetLocalSpeechService(_host.Services.SpeechService);
		assistantChat.DictationAvailable = _host.Services.SpeechService != null;
		// A plain send attaches no extra payload (both extras are null).
		assistantChat.SendRequested += text => SendAssistantTurnAsync(text, null, null);
		assistantChat.ScreenshotRequested += () => CaptureMarkupAndSendAsync();
		assistantChat.ChoiceSelected += OnChoiceSelected;
		assistantChat.ScopeClearRequested += () => ApplyScope(null, null);
		assistantChat.EndSessionRequested += () => EndActiveSessionAsync();
		assistantChat.SessionDetailsRequested += () => ShowSessionDetailsAsync();
		assistantChat.ScopePickerRequested += () => ShowClashSetPickerAsync();
		// Picking a row both scopes the chat and shows the first clashes of that set.
		assistantChat.ClashSetPicked += row =>
		{
			ApplyScope(row.Id, row.Name);
			ShowFirstClashesAsync(row.Id);
		};
		assistantChat.ClashSetPickerRefreshRequested += item => LoadClashSetPickerRowsAsync(item);
		assistantChat.ClashSetPickerGeneralSelected += () => ApplyScope(null, null);
		assistantChat.PickerMatrixOpenRequested += row =>
			OpenWebUrl(ApiEndpoints.WebBaseUrl + $"/my/clash-matrices/{row.MatrixId}");
		// Scopes to the row and only prefills the prompt; the user still has to send it.
		assistantChat.PickerCreateMatrixRequested += row =>
		{
			ApplyScope(row.Id, row.Name);
			assistantChat.PrefillComposer(T("Assistant_CodeBehind_CreateMatrixPrompt", "Create a clash matrix from this clash set, then run the analysis."));
		};
		assistantChat.IncludeSelectionChanged += RefreshSelectionChip;
		// Called once here so the chip matches the initial preference before any change event
		// fires.
		RefreshSelectionChip();
		WireCardEvents(assistantChat, false);

		// Loads thumbnails for each card list added to the conversation. Events without NewItems,
		// such as removals and resets, are ignored.
		_presenter.Items.CollectionChanged += (sender, e) =>
		{
			if (e.NewItems == null)
				return;
			foreach (object added in e.NewItems)
			{
				if (added is ClashCardListItem list)
					LoadThumbnailsAsync(list);
			}
		};
	}

	private void OnAssistantTurnCompleted(TurnCompletedPayload payload)
	{
		// Only a non-empty title triggers an update, and the update is queued to the UI thread.
		if (!string.IsNullOrEmpty(payload?.ConversationTitle))
		{
			Dispatcher.BeginInvoke(new Action(async () =>
				await chatViewModel.UpdateConversationTitle(payload.ConversationTitle)));
		}
	}

	// Polls the clash set until its analysis ends (or 30 minutes pass) and reports the outcome on the item.
	private async Task WatchAnalysisAsync(AnalysisProgressItem item)
	{
		if (item == null || string.IsNullOrEmpty(item.ClashSetId))
			return;
		// With a 5-second delay per pass and a 30-minute deadline, the loop makes at most about
		// 360 polls.
		var deadline = DateTime.UtcNow.AddMinutes(30);
		try
		{
			while (DateTime.UtcNow < deadline)
			{
				// The delay comes before each fetch, so the first check happens 5 seconds after
				// the watch starts.
				await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
				string? status = null;
				int failedCount = 0;
				try
				{
					var response = await Global.ApiClient.GetAsync("clash-sets/" + item.ClashSetId, CancellationToken.None).ConfigureAwait(false);
					// A failed HTTP status retries silently. Only thrown exceptions are logged, at
					// Debug level.
					if (response == null || !response.IsSuccessStatusCode)
						continue;
					var json = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
					status = (string?)json["analysisStatus"];
					failedCount = ((int?)json["lastAnalysisFailedCount"]).GetValueOrDefault();
				}
				catch (Exception exception)
				{
					Logger.Debug(exception, "Analysis status poll failed for {ClashSetId}; retrying", item.ClashSetId);
					continue;
				}
				// Only Completed, Failed and Canceled end the loop; any other or missing status
				// keeps polling.
				if (status != "Completed" && status != "Failed" && status != "Canceled")
					continue;

				// Completed with 2 failures gives "2 clash(es) failed to analyze." Completed with
				// none gives a prompt to ask for results. Failed or Canceled with 3 gives "3
				// clash(es) failed." Failed or Canceled with 0 gives no detail.
				string? detail = status == "Completed"
					? (failedCount > 0
						? TFormat("Assistant_CodeBehind_ClashesFailedAnalysis", "{0} clash(es) failed to analyze.", failedCount)
						: T("Assistant_CodeBehind_AskForAnalysisResults", "Ask the assistant for the results or an unmatched summary."))
					: (failedCount > 0
						? TFormat("Assistant_CodeBehind_ClashesFailed", "{0} clash(es) failed.", failedCount)
						: null);
				// The item is bound to the UI, so it is updated on the Dispatcher. A Completed
				// analysis also refreshes the shown cards.
				Dispatcher.BeginInvoke(new Action(() =>
				{
					item.Status = status;
					item.Detail = detail;
					if (status == "Completed")
						RefreshCardsAsync(null);
				}));
				return;
			}
			// Reached only when the deadline passes without a terminal status.
			Dispatcher.BeginInvoke(new Action(() =>
			{
				item.Status = "Unknown";
				item.Detail = T("Assistant_CodeBehind_AnalysisStillRunning", "Still running after 30 minutes — ask the assistant to check the status later.");
			}));
		}
		catch (Exception exception)
		{
			Logger.Warn(exception, "Analysis watch crashed for {ClashSetId}", item.ClashSetId);
		}
	}

	// Polls the coordination session until its minutes are written (or 10 minutes pass).
	private async Task WatchSessionMinutesAsync(SessionMinutesItem item)
	{
		if (item == null || string.IsNullOrEmpty(item.ClashSetId) || string.IsNullOrEmpty(item.SessionId))
			return;
		var deadline = DateTime.UtcNow.AddMinutes(10);
		// Link to the coordination session on the web, with the session id in the coord query
		// parameter.
		string webUrl = $"{ApiEndpoints.WebBaseUrl.TrimEnd('/')}/my/clash-sets/{item.ClashSetId}?coord={item.SessionId}";
		try
		{
			bool first = true;
			while (DateTime.UtcNow < deadline)
			{
				// Unlike the analysis watch, the first fetch is immediate and later fetches wait 5
				// seconds.
				if (!first)
					await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
				bool isFirstFetch = first;
				first = false;
				IxlaZo.Shared.Models.CoordinationSessionDto? session;
				try
				{
					session = await Global.ApiClient.GetCoordinationSessionAsync(item.ClashSetId, item.SessionId).ConfigureAwait(false);
				}
				catch
				{
					// Fetch errors are swallowed and retried until the deadline.
					continue;
				}
				// For an item reopened from history, a first fetch that finds no session, or finds
				// it Ended with a summary NotStarted, reports Unknown at once instead of polling
				// for 10 minutes.
				bool historyFirstFetch = item.FromHistory && isFirstFetch;
				if (session == null)
				{
					if (!historyFirstFetch)
						continue;
					await Dispatcher.InvokeAsync(() =>
					{
						item.Status = "Unknown";
						item.WebUrl = webUrl;
					});
					return;
				}
				if (historyFirstFetch
					&& string.Equals(session.Status, "Ended", StringComparison.OrdinalIgnoreCase)
					&& string.Equals(session.SummaryStatus, "NotStarted", StringComparison.OrdinalIgnoreCase))
				{
					await Dispatcher.InvokeAsync(() =>
					{
						item.Status = "Unknown";
						item.WebUrl = webUrl;
					});
					return;
				}
				// Completed and Failed are terminal and end the watch; any other summary status
				// keeps polling.
				if (string.Equals(session.SummaryStatus, "Completed", StringComparison.OrdinalIgnoreCase)
					|| string.Equals(session.SummaryStatus, "Failed", StringComparison.OrdinalIgnoreCase))
				{
					await Dispatcher.InvokeAsync(() =>
					{
						item.WebUrl = webUrl;
						item.StatsLine = TFormat("Assistant_CodeBehind_SessionStats",
							"{0} reviewed · {1} changes · {2} notes · {3} decisions · {4} action items",
							session.ReviewedCount, session.ChangeCount, session.NoteCount, session.DecisionCount, session.ActionItemCount);
						// Completed needs non-blank summary text. Completed with blank text is
						// shown as Failed.
						if (string.Equals(session.SummaryStatus, "Completed", StringComparison.OrdinalIgnoreCase)
							&& !string.IsNullOrWhiteSpace(session.AiSummary?.Text))
						{
							item.MinutesMarkdown = session.AiSummary.Text;
							item.Status = "Completed";
							return;
						}
						item.Status = "Failed";
					});
					return;
				}
			}
			// Deadline reached: the status becomes Unknown and the item gets the web link.
			await Dispatcher.InvokeAsync(() =>
			{
				item.Status = "Unknown";
				item.WebUrl = webUrl;
			});
		}
		catch (Exception exception)
		{
			Logger.Warn(exception, "Session minutes watch failed for {ClashSetId}/{SessionId}", item.ClashSetId, item.SessionId);
		}
	}

	/// <summary>
	/// async void because it handles an event. It records the cards as _lastShown so a later
	/// display change can resend them.
	/// </summary>
	private async void OnCardsShowAllRequested(ClashCardListItem list)
	{
		var cards = list.Cards.Select(card => card.ToNavigationDto()).ToList();
		_lastShown = cards;
		await _host.Navigator.ShowClashesAsync(cards, ClashFocusOptions.Default);
	}

	private void InitializePresenting(IPresentingDataSource? source, IInboxDataSource cards, bool hostCanPresent)
	{
		// Without a source, no tracker is created and all presenting features stay inert.
		if (source == null)
			return;
		_presenting = new PresenterFollowTracker(source, hostCanPresent);
		_presentingCards = cards;
		// Every tracker property change resyncs the live session bar.
		_presenting.PropertyChanged += (_, __) => SyncLiveSessionBar();
		_presenting.ShowRequested += clash => PresentActiveClashAsync(clash);
		SyncLiveSessionBar();
	}
	// Clash set changed: refetch the session for this set.
	private void SyncPresentingScope()
	{
		if (_presenting == null)
			return;
		// After a scope change the tracker is refetched at once, but only while polling is active.
		_presenting.SetClashSet(_scopedClashSetId);
		if (_presentingPollTimer != null)
			PollPresentingAsync();
	}
	// Polls only while the dock is open: a closed dock must not trigger follower navigation.
	private void StartPresentingPoll()
	{
		if (_presenting == null || _presentingPollTimer != null)
			return;
		// A refresh interval of zero or less turns the poll off. Missing options default to 60
		// seconds.
		if ((_host.Options?.InboxRefreshInterval ?? TimeSpan.FromSeconds(60)) <= TimeSpan.Zero)
			return;
		_presentingPollTimer = new DispatcherTimer { Interval = _presenting.PollInterval };
		// Ticks are skipped while the dock is hidden. The extra call below polls once immediately
		// instead of waiting a full interval.
		_presentingPollTimer.Tick += (_, __) => { if (IsVisible) PollPresentingAsync(); };
		_presentingPollTimer.Start();
		PollPresentingAsync();
	}
	private void StopPresentingPoll()
	{
		_presentingPollTimer?.Stop();
		_presentingPollTimer = null;
	}
	/// <summary>
	/// Returns a completed task when there is no tracker, so callers can always await.
	/// </summary>
	internal Task PollPresentingAsync()
	{
		return _presenting != null
			? _presenting.PollAsync(CancellationToken.None)
			: Task.CompletedTask;
	}
	private void SyncLiveSessionBar()
	{
		if (_presenting == null || liveSessionBar == null)
			return;
		// Property changes may arrive off the UI thread, so the update is requeued onto the
		// Dispatcher.
		if (!Dispatcher.CheckAccess())
		{
			Dispatcher.BeginInvoke(new Action(SyncLiveSessionBar));
			return;
		}
		liveSessionBar.Visibility = _presenting.IsLive ? Visibility.Visible : Visibility.Collapsed;
		liveSessionText.Text = _presenting.ChipText;
		liveSessionText.ToolTip = _presenting.ChipText;
		presentingStatusText.Text = _presenting.StatusText;
		presentingStatusText.ToolTip = _presenting.IsPresenter
			? T("Session_PresenterTooltip", "You can present: the clashes you show here are shown to everyone following the presenter.")
			: _presenting.StatusText;
		followPresenterToggle.IsChecked = _presenting.IsFollowing;
		// Keeps the timer interval in step with the tracker's current PollInterval.
		if (_presentingPollTimer != null && _presentingPollTimer.Interval != _presenting.PollInterval)
			_presentingPollTimer.Interval = _presenting.PollInterval;
	}
	private void followPresenterToggle_Click(object sender, RoutedEventArgs e)
	{
		if (_presenting == null)
			return;
		// Only a checked value of true counts as following; unchecked or indeterminate turns
		// following off.
		_presenting.IsFollowing = followPresenterToggle.IsChecked == true;
		SyncLiveSessionBar();
	}
	private async Task ShowPresentedClashAsync(SessionPresentingClash clash)
	{
		try
		{
			// A follower holds a slim ref; the full DTO comes from the held page or one lookup.
			var card = FindHeldCard(clash.ClashGuid)
				?? await FetchPresentedCardAsync(clash.ClashGuid).ConfigureAwait(false);
			// Neither the held page nor the lookup found the card, so nothing is shown.
			if (card == null)
				return;
			_lastShown = new[] { card };
			await _host.Navigator.ShowClashesAsync(_lastShown, ClashFocusOptions.Default);
		}
		catch (Exception exception)
		{
			Logger.Warn(exception, "Showing the presenter's clash failed");
		}
	}
	private void PresentShownClash(string clashGuid)
	{
		if (_presenting == null || string.IsNullOrWhiteSpace(clashGuid))
			return;
		// The IsPresenter check runs when send executes on the UI thread, not when it is queued.
		void send()
		{
			if (_presenting.IsPresenter)
				_presenting.OnClashShownAsync(clashGuid, CancellationToken.None);
		}
		if (Dispatcher.CheckAccess())
			send();
		else
			Dispatcher.BeginInvoke(new Action(send));
	}

	/// <summary>
	/// Looks up a localized string by key and falls back to the given English text.
	/// </summary>
	private static string T(string key, string englishFallback)
	{
		return AssistantDisplayStrings.Get(key, englishFallback);
	}

	private static string TFormat(string key, string englishFallback, params object[] args)
	{
		return AssistantDisplayStrings.Format(key, englishFallback, CultureInfo.CurrentCulture, args);
	}

	/// <summary>
	/// Resyncs the chips in both the chat and the inbox, then resends the last shown cards without
	/// reframing the view. When nothing was shown, only the chips change.
	/// </summary>
	private async void OnClashDisplayChanged()
	{
		assistantChat.SyncClashDisplayChips();
		clashInbox.CardList.SyncClashDisplayChips();
		var shown = _lastShown;
		if (shown == null || shown.Count == 0)
			return;
		try
		{
			await _host.Navigator.ShowClashesAsync(shown, new ClashFocusOptions { Frame = false });
		}
		catch (Exception exception)
		{
			Logger.Warn(exception, "Re-applying the clash display failed");
		}
	}
}
