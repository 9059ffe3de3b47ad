using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxlaZo.Shared.Assistant;
using LorleVan.Shared.Models;

namespace LorleVan.Core.Inbox
{
    /// <summary>
    /// Client half of follow-up. Keeps the follow set locally, toggles follow flags, and
    /// drives the unseen badge from the backend diff.
    ///
    /// The follow set and the seen time are local disposable state. Losing them only
    /// means a one-time "updates since this device last looked" catch-up.
    /// </summary>
    public sealed class ClashFollowTracker : ObservableModel
    {
        private readonly IClashFollowDataSource _source;
        private readonly IFollowSeenStore? _seenStore;

        // One row per followed clash.
        private readonly Dictionary<string, FollowedClashDto> _follows = new(StringComparer.Ordinal);

        private bool _isAvailable;
        private int _unseenCount;
        private DateTimeOffset? _lastAsOf;
        /// <summary>
        /// Guards against overlapping polls; PollAsync returns at once while one is in flight.
        /// </summary>
        private bool _polling;

        public ClashFollowTracker(IClashFollowDataSource source, IFollowSeenStore? seenStore = null, Func<string>? seenKey = null)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
            _seenStore = seenStore;
            // Without a key provider every seen marker is stored under one shared "default" entry.
            _seenKey = seenKey ?? (() => "default");
        }

        /// <summary>Key under which the seen marker is stored.</summary>
        private readonly Func<string> _seenKey;

        /// <summary>The seen marker as last loaded or saved, kept in memory.</summary>
        private DateTimeOffset? _memorySeen;

        /// <summary>
        /// False once the server reports the host-context scope missing, so the UI can
        /// hide every follow affordance rather than offer buttons that cannot work.
        /// </summary>
        public bool IsAvailable
        {
            get => _isAvailable;
            private set
            {
                if (_isAvailable == value) return;
                _isAvailable = value;
                Raise(nameof(IsAvailable));
            }
        }

        /// <summary>The amber dot. 0 hides it.</summary>
        public int UnseenCount
        {
            get => _unseenCount;
            private set
            {
                if (_unseenCount == value) return;
                _unseenCount = value;
                Raise(nameof(UnseenCount));
                Raise(nameof(BadgeText));
                Raise(nameof(HasUnseen));
            }
        }

        public bool HasUnseen => _unseenCount > 0;

        /// <summary>Capped tight so the pill stays small.</summary>
        public string? BadgeText => _unseenCount > 0
            ? (_unseenCount > 9 ? "9+" : _unseenCount.ToString(CultureInfo.CurrentCulture))
            : null;

        /// <summary>Tooltip for the badge.</summary>
        public string? BadgeTooltip
            => AssistantDisplayStrings.Format("Inbox_FollowUpdates",
                "{0} followed clashes changed since you last looked", CultureInfo.CurrentCulture, _unseenCount);

        /// <summary>What Pull changed, for the Follow-Ups popup. Null until a diff has run.</summary>
        public FollowedClashUpdatesDto? LastUpdates { get; private set; }

        /// <summary>How many clashes are followed across every cached set.</summary>
        public int FollowCount => _follows.Count;

        /// <summary>Fires when the set changes, so open clash sets can refresh their [Fu] dots.</summary>
        public event Action? FollowsChanged;

        public bool IsFollowing(string? clashSetId, string? clashId)
            => !string.IsNullOrEmpty(clashSetId) && !string.IsNullOrEmpty(clashId)
               && _follows.ContainsKey(Key(clashSetId, clashId));

        /// <summary>
        /// Followed clash numbers for one set, available from the very first load,
        /// before Pull has ever run.
        /// </summary>
        public IReadOnlyList<int> FollowedNumbers(string clashSetId)
            => _follows.Values
                .Where(f => string.Equals(f.ClashSetId, clashSetId, StringComparison.Ordinal) && f.ClashNumber.HasValue)
                .Select(f => f.ClashNumber!.Value)
                .Distinct()
                .OrderBy(n => n)
                .ToList();

        /// <summary>Load the follow set once at startup. Quiet on failure -- no follows is a fine answer.</summary>
        public async Task LoadAsync(CancellationToken ct = default)
        {
            try
            {
                var rows = await _source.ListFollowedClashesAsync(ct);
                // The set is cleared only after the fetch succeeds, so a failed load leaves any
                // earlier follows in place.
                _follows.Clear();
                foreach (var row in rows ?? Array.Empty<FollowedClashDto>())
                {
                    if (row is null || string.IsNullOrWhiteSpace(row.ClashSetId) || string.IsNullOrWhiteSpace(row.ClashId)) continue;
                    _follows[Key(row.ClashSetId, row.ClashId)] = row;
                }

                // Availability is set only by a successful load, so before that PollAsync does
                // nothing and Apply marks every row unfollowable.
                IsAvailable = true;
                Raise(nameof(FollowCount));
                FollowsChanged?.Invoke();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (InboxRequestException ex) when (ex.IsUnsupported)
            {
                // An unsupported answer hides follow features; other failures leave IsAvailable
                // unchanged, which is false until a load succeeds.
                IsAvailable = false;
            }
            catch (Exception)
            {
                // Best effort.
            }
        }

        /// <summary>
        /// Recompute the unseen count against the local seen marker. Needed because nothing
        /// fires when a clash mutation elsewhere changes a follow row, so the count must be
        /// re-read rather than assumed.
        /// </summary>
        public async Task PollAsync(CancellationToken ct = default)
        {
            if (!_isAvailable || _polling) return;
            _polling = true;
            try
            {
                // A null seen marker asks the backend for all updates, the one-time catch-up after
                // the marker is lost.
                var updates = await _source.GetFollowedClashUpdatesAsync(LoadSeen(), ct);
                if (updates is null) return;
                LastUpdates = updates;
                // Stored so MarkSeen moves the marker to the backend's time rather than the local
                // clock, avoiding clock skew between the two.
                _lastAsOf = updates.AsOf;
                // Negative counts from the backend are clamped so the badge never shows a negative
                // number.
                UnseenCount = Math.Max(0, updates.ChangedCount);
                // The tooltip text depends on the count but is not raised by the UnseenCount
                // setter, so it is raised here.
                Raise(nameof(BadgeTooltip));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (InboxRequestException ex) when (ex.IsUnsupported)
            {
                IsAvailable = false;
                UnseenCount = 0;
            }
            catch (Exception)
            {
                // One failed poll just leaves the badge where it was.
            }
            finally
            {
                _polling = false;
            }
        }

        /// <summary>Open Follow-Ups: the dot clears and the marker moves to the backend clock.</summary>
        public void MarkSeen()
        {
            // Before any poll there is no backend time, so only the dot clears and the stored
            // marker stays as it was.
            if (_lastAsOf.HasValue)
            {
                try
                {
                    _seenStore?.Save(_seenKey(), _lastAsOf.Value);
                }
                catch (Exception)
                {
                    // The in-memory marker still holds for this session.
                }
                // Set even when saving fails, so later polls in this session still use the new
                // marker.
                _memorySeen = _lastAsOf;
            }
            UnseenCount = 0;
        }

        private DateTimeOffset? LoadSeen()
        {
            // The memory copy takes priority, so the file is read at most once per session after a
            // marker has been loaded.
            if (_memorySeen.HasValue) return _memorySeen;
            try
            {
                // A null result is not cached, so the store is asked again on the next poll.
                return _memorySeen = _seenStore?.Load(_seenKey());
            }
            catch (Exception)
            {
                return null;
            }
        }

        // -- Row flags ------------------------------------------------ //

        /// <summary>
        /// Stamp CanFollow/IsFollowed onto freshly loaded rows. A clash that arrived without a
        /// backend identity (ClashId or ClashSetId missing) stays unfollowable rather than guessed at.
        /// </summary>
        public void Apply(IEnumerable<ClashCardItem> cards)
        {
            if (cards is null) return;
            foreach (var card in cards)
            {
                if (card is null) continue;
                card.CanFollow = _isAvailable && !string.IsNullOrWhiteSpace(card.ClashId) && !string.IsNullOrWhiteSpace(card.ClashSetId);
                card.IsFollowed = card.CanFollow && IsFollowing(card.ClashSetId, card.ClashId);
            }
        }

        /// <summary>
        /// Toggle one clash's follow flag. Optimistic: the row flips at once and rolls back
        /// if the backend refuses.
        /// </summary>
        /// <returns>
        /// An error the caller shows once, or null on success. Returning it instead of
        /// raising keeps the per-row busy/x state trivially cleared on the failure path.
        /// </returns>
        public async Task<string?> ToggleAsync(ClashCardItem card, CancellationToken ct = default)
        {
            if (card is null || !card.CanFollow) return null;
            var want = !card.IsFollowed;
            card.IsFollowed = want; // optimistic

            try
            {
                var state = await _source.SetClashFollowAsync(card.ClashSetId!, card.ClashId!, want, ct);
                // When the backend returns no state, the requested value is taken as confirmed.
                var following = state?.Following ?? want;
                var key = Key(card.ClashSetId!, card.ClashId!);
                if (following)
                    _follows[key] = new FollowedClashDto
                    {
                        ClashSetId = card.ClashSetId,
                        ClashId = card.ClashId,
                        ClashNumber = card.ClashNumber,
                        FollowedAt = state?.FollowedAt ?? DateTimeOffset.UtcNow,
                    };
                else
                    _follows.Remove(key);

                card.IsFollowed = following;
                Raise(nameof(FollowCount));
                FollowsChanged?.Invoke();
                return null;
            }
            catch (OperationCanceledException)
            {
                // Every failure path restores the pre-toggle flag before returning or rethrowing.
                card.IsFollowed = !want;
                throw;
            }
            catch (InboxRequestException ex)
            {
                card.IsFollowed = !want;
                // An unsupported answer also hides follow features, but the error text is still
                // returned for the caller to show.
                if (ex.IsUnsupported) IsAvailable = false;
                return string.IsNullOrWhiteSpace(ex.Detail) ? AssistantDisplayStrings.Get("Inbox_FollowFailed", "The follow couldn't be saved. Try again.") : ex.Detail;
            }
            catch (Exception)
            {
                card.IsFollowed = !want;
                return AssistantDisplayStrings.Get("Inbox_FollowFailed", "The follow couldn't be saved. Try again.");
            }
        }

        /// <summary>
        /// A newline separator keeps different set/clash pairs from joining into the same key,
        /// provided neither id contains one.
        /// </summary>
        private static string Key(string clashSetId, string clashId) => clashSetId + "\n" + clashId;
    }
}
