/*
 * Drives InboxPresenter, PresenterFollowTracker and a few static workflow rules through the shared
 * Global.ApiClient against the StubServer fixture. The assertions expect that fixture's clash set
 * SetId to hold 30 numbered clashes. Most tests sign in a distinct user and open a presenter on
 * the set through OpenAsync. They then change state through the API or the presenter and assert on
 * the loaded cards, counts and notices. Sign-in changes the one shared client, so the "global"
 * collection keeps these tests from running in parallel with one another, and every test in the
 * class shares the same fixture instance.
 */
using IxlaZo.Shared;
using IxlaZo.Shared.Assistant;
using LorleVan.Core.Inbox;
using LorleVan.Shared.Models;
using static LorleVan.Tests.StubServer;

namespace LorleVan.Tests;

/// <summary>The inbox and the presenter follow-up, over the API client against the stand-in.</summary>
[Collection("global")]
public class InboxPresenterTests : IClassFixture<StubServer>
{
    /// <summary>
    /// Signing in comes first so that the card query SetClashSetAsync runs is made as that user.
    /// The short TimeSpan lets the host-selection tests see the settled selection within their
    /// Eventually and 200 ms waits.
    /// </summary>
    private static async Task<InboxPresenter> OpenAsync(string user)
    {
        await SignInAsync(user + "@harbour.test");
        var inbox = new InboxPresenter(Global.ApiClient, null, null, TimeSpan.FromMilliseconds(50));
        await inbox.SetClashSetAsync(SetId);
        return inbox;
    }

    /// <summary>
    /// Card numbers in list order, so assertions can compare against literal arrays such as { 3 }.
    /// </summary>
    private static IEnumerable<int?> Numbers(InboxPresenter inbox) => inbox.List.Cards.Select(c => c.ClashNumber);

    /// <summary>
    /// The element reference the assertions tie to clash N: number 3 gives ("src-mep", "100003").
    /// </summary>
    private static ClashCardElementRef ElementOf(int number) => new("src-mep", (100000 + number).ToString());

    [Fact]
    public async Task The_inbox_lists_a_page_at_a_time_and_loads_the_rest()
    {
        var inbox = await OpenAsync("ana");
        // The first page holds DefaultPageSize of the 30 clashes, and CanLoadMore stays true until
        // all of them are loaded.
        Assert.Equal(InboxFilterState.DefaultPageSize, inbox.List.Cards.Count);
        Assert.Equal(30, inbox.List.TotalCount);
        Assert.True(inbox.List.CanLoadMore);

        // One more page brings the list to all 30, clears CanLoadMore and leaves no empty reason.
        await inbox.LoadMoreAsync();
        Assert.Equal(30, inbox.List.Cards.Count);
        Assert.False(inbox.List.CanLoadMore);
        Assert.Equal(InboxEmptyReason.None, inbox.EmptyReason);
    }

    [Fact]
    public async Task Selecting_all_in_the_filter_loads_and_selects_every_page()
    {
        var inbox = await OpenAsync("amy");
        // Selecting all in the filter reaches all 30 clashes, not only the loaded first page.
        await inbox.SelectAllInFilterAsync();
        Assert.Equal(30, inbox.List.SelectedCount);
    }

    [Fact]
    public async Task An_unlinked_model_is_offered_its_sources_and_its_claim_scopes_the_inbox()
    {
        var inbox = await OpenAsync("joe");
        var document = new ModelDocumentIdentity { Title = "Harbour-MEP.rvt", CentralPath = @"\\server\Harbour-MEP.rvt" };
        // With no claim yet, setting the host document makes the presenter offer candidate
        // sources, and only src-mep is expected for this title.
        await inbox.SetHostDocumentAsync(document);
        Assert.Equal("src-mep", Assert.Single(inbox.ClaimSuggestions).SourceId);

        // Once the claim is made, no claim is needed any more, and the discipline filter takes the
        // source's discipline, Mechanical here.
        await inbox.ClaimCurrentModelAsync("src-mep");
        Assert.False(inbox.NeedsModelClaim);
        Assert.Equal("Mechanical", inbox.Filter.CurrentDiscipline);

        // A second user opening the same document gets the source filter from the first user's
        // claim without claiming, and sees a full first page of 25.
        var colleague = await OpenAsync("kim");
        await colleague.SetHostDocumentAsync(document);
        Assert.Equal("src-mep", colleague.Filter.CurrentSourceIdentity);
        Assert.Equal(25, colleague.List.Cards.Count);
    }

    [Fact]
    public async Task A_status_chip_filters_the_inbox()
    {
        var inbox = await OpenAsync("bea");
        // Index 6 is clash #7, and giving it recommended status st-1 makes it the only clash the
        // Active chip keeps.
        Assert.True((await Global.ApiClient.SetRecommendedStatusAsync(SetId, inbox.List.Cards[6].ClashId, "st-1")).Success);

        inbox.StatusChips.Single(c => c.Name == "Active").IsChecked = true;
        // A checked chip takes effect only when the list is refreshed.
        await inbox.RefreshAsync();
        Assert.Equal(new int?[] { 7 }, Numbers(inbox));
    }

    [Fact]
    public async Task Refreshing_brings_in_changes_and_the_notice_reviews_them()
    {
        var inbox = await OpenAsync("cal");
        var card = inbox.List.Cards[8];
        // Index 8 is clash #9, retitled through the API by the same signed-in user, so the merged
        // card is flagged as changed by that user.
        Assert.True(await Global.ApiClient.UpdateClashTitleAsync(SetId, card.ClashId, "Duct through beam"));

        // RefreshChangesAsync merges the change into the loaded card at the same index and sets
        // the notice text. ReviewChangedAsync then narrows the list to the changed clashes and
        // clears the notice.
        await inbox.RefreshChangesAsync();
        Assert.Equal("Duct through beam", inbox.List.Cards[8].Title);
        Assert.True(inbox.List.Cards[8].IsChangedByMe);
        Assert.Equal("1 clash changed since you opened the inbox.", inbox.SyncNoticeText);

        await inbox.ReviewChangedAsync();
        Assert.Equal(new int?[] { 9 }, Numbers(inbox));
        Assert.False(inbox.HasSyncNotice);
    }

    [Fact]
    public async Task A_saved_view_brings_its_filter_back()
    {
        var inbox = await OpenAsync("dot");
        // "#5" is expected to match clash 5 alone, not 15 or 25.
        inbox.Filter.SearchText = "#5";
        await inbox.RefreshAsync();
        var view = await inbox.SaveCurrentViewAsync("Five");
        // View names are compared without regard to case, so "five" collides with "Five": the save
        // returns null and sets ViewsError.
        Assert.Null(await inbox.SaveCurrentViewAsync("five"));
        Assert.Equal("A view with that name already exists.", inbox.ViewsError);

        inbox.Filter.SearchText = null;
        await inbox.RefreshAsync();
        Assert.Equal(25, inbox.List.Cards.Count);
        // Applying the view restores its search, reloads the list and records the view's name as
        // active.
        await inbox.ApplyViewAsync(view);
        Assert.Equal(new int?[] { 5 }, Numbers(inbox));
        Assert.Equal("Five", inbox.ActiveViewName);
    }

    [Fact]
    public async Task Following_a_clash_narrows_the_inbox_to_it()
    {
        var inbox = await OpenAsync("eli");
        // The tracker is loaded before it is attached. ToggleAsync returns null when the follow
        // succeeds.
        var follows = new ClashFollowTracker(Global.ApiClient);
        await follows.LoadAsync();
        inbox.Follows = follows;
        var card = inbox.List.Cards[3];

        Assert.Null(await follows.ToggleAsync(card));
        Assert.Equal(1, inbox.FollowingCount);
        // FollowingOnly applies on refresh and leaves only the followed clash #4, marked
        // IsFollowed.
        inbox.Filter.FollowingOnly = true;
        await inbox.RefreshAsync();
        Assert.Equal(new int?[] { 4 }, Numbers(inbox));
        Assert.True(inbox.List.Cards[0].IsFollowed);
    }

    [Fact]
    public async Task The_host_selection_filters_once_it_settles_and_its_own_echo_does_not()
    {
        var inbox = await OpenAsync("fin");
        var replaced = 0;
        inbox.ListReplaced += () => replaced++;

        // Three selections follow one another quickly. Only the last is applied, so exactly one
        // replacement follows, and it shows clash #3.
        foreach (var number in new[] { 1, 2, 3 }) inbox.SetHostSelection(new[] { ElementOf(number) });
        await Eventually(() => replaced > 0);
        // The extra wait shows that no later replacement arrives for the earlier selections.
        await Task.Delay(200);
        Assert.Equal(1, replaced);
        Assert.Equal(new int?[] { 3 }, Numbers(inbox));

        // BeginDockSelection announces the selection the dock is about to make itself. The
        // matching host selection of element 5 is treated as its echo and leaves the list alone.
        inbox.BeginDockSelection(new[] { ElementOf(5) });
        inbox.SetHostSelection(new[] { ElementOf(5) });
        await Task.Delay(200);
        Assert.Equal(1, replaced);
    }

    [Fact]
    public async Task The_empty_inbox_says_why()
    {
        await SignInAsync("gil@harbour.test");
        // The shorter interval here speeds up the selection steps further down.
        var inbox = new InboxPresenter(Global.ApiClient, null, null, TimeSpan.FromMilliseconds(10));
        // No clash set has been chosen, so refresh reports NoClashSet rather than a plain empty
        // list.
        await inbox.RefreshAsync();
        Assert.Equal(InboxEmptyReason.NoClashSet, inbox.EmptyReason);

        await inbox.SetClashSetAsync(SetId);
        inbox.Filter.SearchText = "#999";
        await inbox.RefreshAsync();
        Assert.Equal(InboxEmptyReason.NoMatches, inbox.EmptyReason);

        inbox.Filter.SearchText = null;
        // Element "42" belongs to no clash, so the settled selection empties the list with
        // NoSelectionMatches. An empty selection then restores the list.
        inbox.SetHostSelection(new[] { new ClashCardElementRef("src-mep", "42") });
        await Eventually(() => inbox.EmptyReason == InboxEmptyReason.NoSelectionMatches);

        inbox.SetHostSelection(Array.Empty<ClashCardElementRef>());
        await Eventually(() => inbox.EmptyReason == InboxEmptyReason.None);
        // With nothing followed, FollowingOnly gives the NoChangedClashes reason the assertion
        // expects.
        inbox.Filter.FollowingOnly = true;
        await inbox.RefreshAsync();
        Assert.Equal(InboxEmptyReason.NoChangedClashes, inbox.EmptyReason);

        // An unknown set id is reported as ServerUnsupported, and HasError stays false.
        await inbox.SetClashSetAsync("no-such-set");
        Assert.Equal(InboxEmptyReason.ServerUnsupported, inbox.EmptyReason);
        Assert.False(inbox.HasError);
    }

    [Fact]
    public async Task A_follower_is_shown_what_the_presenter_shows_once()
    {
        await SignInAsync("hal@harbour.test");
        // hal polls first with hostCanPresent and becomes the live presenter, polled at
        // LivePollInterval.
        var presenter = new PresenterFollowTracker(Global.ApiClient, hostCanPresent: true);
        presenter.SetClashSet(SetId);
        await presenter.PollAsync(default);
        Assert.True(presenter.IsLive && presenter.IsPresenter);
        Assert.Equal(PresenterFollowTracker.LivePollInterval, presenter.PollInterval);

        // A separate ApiClient gives the follower its own session, so two users are signed in at
        // once.
        var other = new ApiClient();
        Assert.True((await other.LoginAsync("ivy@harbour.test", "secret", "")).Success);
        var follower = new PresenterFollowTracker(other, hostCanPresent: true);
        var shown = new List<string>();
        follower.ShowRequested += clash => shown.Add(clash.ClashGuid);
        follower.SetClashSet(SetId);

        // Card index 1 is clash #2, the number the follower's status text later names.
        var guid = (await other.QueryClashCardsAsync(new ClashCardQueryRequest { ClashSetId = SetId }, default)).Cards[1].ClashGuid;
        await presenter.OnClashShownAsync(guid, default);
        // Two polls after one showing raise ShowRequested once for that clash, not once per poll.
        await follower.PollAsync(default);
        await follower.PollAsync(default);
        Assert.Equal(new[] { guid }, shown);
        Assert.False(follower.IsPresenter);
        Assert.Equal("hal is presenting #2.", follower.StatusText);

        // Reporting that the clash could not be shown appends a sentence to the status text.
        follower.NoteNotShown(new SessionPresentingClash { ClashGuid = guid });
        Assert.EndsWith("It could not be shown here.", follower.StatusText);
    }
}

/// <summary>The small card-workflow rules the dock relies on.</summary>
public class CardWorkflowRuleTests
{
    [Fact]
    public void Resolved_status_capture_kind_and_remote_access_follow_their_rules()
    {
        var resolved = new WorkflowOptionDto { Id = "st-9", Name = "Resolved" };
        var options = new WorkflowOptionsDto { Statuses = new() { new() { Id = "st-0", Name = "New" }, resolved } };
        // Find picks the status named Resolved and gives null when no status has that name.
        Assert.Same(resolved, LikelyFixedStatus.Find(options));
        Assert.Null(LikelyFixedStatus.Find(new WorkflowOptionsDto { Statuses = new() { new() { Name = "New" } } }));
        // IsAlready matches names ignoring case and surrounding spaces, and a null current status
        // does not count as already fixed.
        Assert.True(LikelyFixedStatus.IsAlready(new WorkflowOptionDto { Name = " resolved " }, resolved));
        Assert.False(LikelyFixedStatus.IsAlready(null, resolved));

        // With no capture id there is nothing to attach. With one, a blank caption becomes null
        // and the kind is Markup.
        Assert.False(ClashCapturePublisher.Decide(null, true, "x").Attach);
        var decision = ClashCapturePublisher.Decide("c-1", true, "  ");
        Assert.Equal(("Markup", (string)null), (decision.Kind, decision.Caption));

        // An offline session blocks remote loading even when the user is logged in and a client
        // exists.
        Assert.False(ChatRemoteAccessPolicy.CanLoadRemoteData(isLoggedIn: true, isOfflineSession: true, hasApiClient: true));
        Assert.True(ChatRemoteAccessPolicy.CanLoadRemoteData(isLoggedIn: true, isOfflineSession: false, hasApiClient: true));
    }
}
