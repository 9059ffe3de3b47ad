using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using IxlaZo.Shared.Assistant;
using LorleVan.Shared.Models;

namespace LorleVan.Core.Inbox;

/// <summary>
/// Follows the presenter of the live coordination session of a clash set: polls the presenting
/// state with its ETag, asks the dock to show each clash the presenter shows, and, when this user
/// may present, publishes the clashes shown here.
/// </summary>
public sealed class PresenterFollowTracker : ObservableModel
{
    /// <summary>Polled often while a session is live, seldom while none is.</summary>
    public static readonly TimeSpan LivePollInterval = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan IdlePollInterval = TimeSpan.FromSeconds(30);

    private readonly IPresentingDataSource _source;
    private readonly bool _hostCanPresent;
    private string _clashSetId;
    private string _etag;
    private SessionPresentingState _state;
    private string _shownGuid;
    private string _notShownGuid;
    private bool _isFollowing = true;

    public PresenterFollowTracker(IPresentingDataSource source, bool hostCanPresent)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _hostCanPresent = hostCanPresent;
    }

    /// <summary>Raised with each clash the presenter shows, while following and not presenting.</summary>
    public event Action<SessionPresentingClash> ShowRequested;

    public TimeSpan PollInterval => IsLive ? LivePollInterval : IdlePollInterval;

    public bool IsLive => _state?.Live == true;

    /// <summary>This user presents: the host can, the server allows it, and nobody else is presenting.</summary>
    public bool IsPresenter => _hostCanPresent && IsLive && _state.CanPresent && (_state.Clash == null || _state.PresentedByYou);

    public string ChipText => IsLive ? "Live: " + (_state.SessionTitle ?? "coordination session") : null;

    public string StatusText
    {
        get
        {
            if (!IsLive) return null;
            var clash = _state.Clash;
            if (clash == null) return IsPresenter ? "Nobody is presenting. Show a clash to present it." : "Nobody is presenting.";
            var label = clash.ClashNumber.HasValue ? "#" + clash.ClashNumber.Value.ToString(CultureInfo.CurrentCulture) : "a clash";
            if (_state.PresentedByYou) return "You are presenting " + label + ".";
            return (clash.PresenterName ?? "The presenter") + " is presenting " + label + "."
                + (clash.ClashGuid == _notShownGuid ? " It could not be shown here." : string.Empty);
        }
    }

    /// <summary>Following shows the presenter's clashes here; turning it on shows the current one.</summary>
    public bool IsFollowing
    {
        get => _isFollowing;
        set
        {
            if (_isFollowing == value) return;
            _isFollowing = value;
            Raise(nameof(IsFollowing));
            if (value)
            {
                _shownGuid = null;
                RequestShow();
            }
        }
    }

    /// <summary>Follows another clash set's session; its state is read afresh on the next poll.</summary>
    public void SetClashSet(string clashSetId)
    {
        if (string.Equals(_clashSetId, clashSetId, StringComparison.Ordinal)) return;
        _clashSetId = clashSetId;
        _etag = null;
        _state = null;
        _shownGuid = null;
        _notShownGuid = null;
        RaiseState();
    }

    /// <summary>
    /// Reads the presenting state; an unchanged ETag changes nothing. A set without a live session
    /// (404) is not live; other failures keep the last state until the next poll.
    /// </summary>
    public async Task PollAsync(CancellationToken ct)
    {
        var clashSetId = _clashSetId;
        if (string.IsNullOrEmpty(clashSetId)) return;
        PresentingPoll poll;
        try
        {
            poll = await _source.GetPresentingAsync(clashSetId, null, _etag, ct);
        }
        catch (InboxRequestException ex) when (ex.StatusCode == 404)
        {
            poll = new PresentingPoll();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return;
        }
        if (!string.Equals(clashSetId, _clashSetId, StringComparison.Ordinal) || ReferenceEquals(poll, PresentingPoll.Unchanged)) return;
        _etag = poll.ETag;
        _state = poll.State;
        RaiseState();
        RequestShow();
    }

    /// <summary>A presenter's shown clash becomes the session's presented clash.</summary>
    public async Task OnClashShownAsync(string clashGuid, CancellationToken ct)
    {
        if (!IsPresenter || string.IsNullOrWhiteSpace(clashGuid)) return;
        var state = await _source.SetPresentingAsync(_clashSetId, _state.SessionId, clashGuid, ct);
        if (state == null) return;
        _state = state;
        _shownGuid = clashGuid;
        RaiseState();
    }

    /// <summary>The dock could not show the presented clash; the status says so until the next one.</summary>
    public void NoteNotShown(SessionPresentingClash clash)
    {
        _notShownGuid = clash?.ClashGuid;
        Raise(nameof(StatusText));
    }

    private void RequestShow()
    {
        var clash = _state?.Clash;
        if (!IsLive || !_isFollowing || clash == null || _state.PresentedByYou
            || string.Equals(clash.ClashGuid, _shownGuid, StringComparison.OrdinalIgnoreCase)) return;
        _shownGuid = clash.ClashGuid;
        _notShownGuid = null;
        ShowRequested?.Invoke(clash);
    }

    private void RaiseState()
    {
        Raise(nameof(IsLive));
        Raise(nameof(IsPresenter));
        Raise(nameof(ChipText));
        Raise(nameof(StatusText));
        Raise(nameof(PollInterval));
    }
}
