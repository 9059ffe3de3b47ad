using System;
using System.Collections.Generic;
using System.Linq;
using IxlaZo.Shared.Assistant;

namespace LorleVan.Core.Inbox
{
    /// <summary>
    /// Diagnostic memory of clashes pushed back into the add-in ("changed clashes" append).
    /// Grouped per clash set and deduplicated by GUID, so a clash appended twice only counts
    /// once. Bounded (<see cref="MaxPerSet"/>), oldest dropped first; lost on restart.
    /// </summary>
    public sealed class ChangedClashTracker
    {
        /// <summary>Keeps the diagnostic list from growing without bound.</summary>
        public const int MaxPerSet = 500;

        /// <summary>
        /// Keyed by clash set id with ordinal comparison, so set ids differing only in case are
        /// tracked as separate sets.
        /// </summary>
        private readonly Dictionary<string, SetChanges> _sets = new(StringComparer.Ordinal);

        private sealed class SetChanges
        {
            public readonly List<string> Order = new();
            public readonly HashSet<string> Guids = new(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// GUIDs appended or refreshed since the last successful sync acknowledgement.
            /// </summary>
            public readonly HashSet<string> SinceSync = new(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blank ids never get a set; lookups return null unless create is true, so reads never add
        /// empty entries.
        /// </summary>
        private SetChanges? Set(string clashSetId, bool create = false)
        {
            if (string.IsNullOrWhiteSpace(clashSetId)) return null;
            if (_sets.TryGetValue(clashSetId, out var existing)) return existing;
            if (!create) return null;
            var fresh = new SetChanges();
            _sets[clashSetId] = fresh;
            return fresh;
        }

        /// <summary>
        /// Record the just-appended clashes that carry a GUID. Returns the recorded tags
        /// (trimmed, deduplicated, first-seen order) so the endpoint can echo them back.
        /// </summary>
        public IReadOnlyList<string> Add(string clashSetId, IEnumerable<IxlaZo.Shared.Assistant.ClashCardDto> cards)
        {
            var recorded = new List<string>();
            if (string.IsNullOrWhiteSpace(clashSetId) || cards is null) return recorded;

            var set = Set(clashSetId, create: true)!;

            foreach (var card in cards)
            {
                if (card is null || card.IsClosed) continue; // only active clashes can be changed
                var guid = card.ClashGuid;
                if (string.IsNullOrWhiteSpace(guid)) continue; // GUID is the sole identity
                guid = guid.Trim();
                // SinceSync is updated even for a GUID already recorded, so a re-appended clash
                // counts as touched again without being echoed in the returned list.
                set.SinceSync.Add(guid);
                if (set.Guids.Add(guid))
                {
                    set.Order.Add(guid);
                    recorded.Add(guid);
                }
            }

            // Trimming runs after the whole batch, so one call with more than 500 new GUIDs keeps
            // only the newest 500; for example 520 new GUIDs into an empty set drops the first 20.
            while (set.Order.Count > MaxPerSet)
            {
                var oldest = set.Order[0];
                set.Order.RemoveAt(0);
                set.Guids.Remove(oldest);
                set.SinceSync.Remove(oldest);
                // A GUID evicted in the same call is also removed from the returned list, so
                // callers only see tags that are still held.
                recorded.Remove(oldest);
            }

            return recorded;
        }

        /// <summary>Whether a clash (by GUID) was recorded as changed for this clash set.</summary>
        public bool Contains(string clashSetId, string? clashGuid)
            => !string.IsNullOrWhiteSpace(clashGuid) && (Set(clashSetId)?.Guids.Contains(clashGuid.Trim()) ?? false);

        /// <summary>
        /// Returns a copy, so callers can enumerate while later Add calls change the set.
        /// </summary>
        public IReadOnlyList<string> GuidsFor(string clashSetId) => Set(clashSetId)?.Order.ToList() ?? (IReadOnlyList<string>)Array.Empty<string>();

        public int CountFor(string clashSetId) => Set(clashSetId)?.Order.Count ?? 0;

        /// <summary>How many recorded GUIDs are waiting for the add-in to acknowledge them.</summary>
        public int TouchedSinceSync(string clashSetId) => Set(clashSetId)?.SinceSync.Count ?? 0;

        /// <summary>
        /// Acknowledge the current recovery marker after the add-in has successfully rediscovered
        /// and appended the changed cards. Returns how many markers were cleared.
        /// </summary>
        public int MarkSynchronized(string clashSetId)
        {
            var set = Set(clashSetId);
            if (set is null) return 0;
            // Counted before clearing so the caller learns how many markers this acknowledgement
            // cleared; a second call right after returns 0.
            var count = set.SinceSync.Count;
            set.SinceSync.Clear();
            return count;
        }
    }
}
