/*
 * Keeps three dictionaries in step: cards by card key, card keys by element key, and the element
 * keys each card was indexed under, so a card can be re-indexed or removed without scanning.
 * Upsert clears a card's old entries before adding new ones. Find collects candidate cards from
 * the element buckets of a selection, then filters them by mode. Card elements and selection refs
 * are turned into keys by the same rules, so the two sides can match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxlaZo.Shared.Assistant;
using LorleVan.Shared.Models;

namespace LorleVan.Core.Inbox
{
    /// <summary>
    /// Index of clash cards by the elements they involve, answering lookups by element key.
    /// Keys are identity + id/uniqueId, never name -- the same name recurs all over the model.
    /// </summary>
    public sealed class ClashElementIndex
    {
        private readonly Dictionary<string, ClashCardDto> _cards = new(StringComparer.Ordinal);
        /// <summary>
        /// Maps an element key to the keys of the cards that touch it. Remove drops a bucket once
        /// it is empty, so any key still present has at least one card.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _byElement = new(StringComparer.Ordinal);
        /// <summary>
        /// Reverse map that lets Remove find exactly which element buckets hold a card.
        /// </summary>
        private readonly Dictionary<string, List<string>> _keysByCard = new(StringComparer.Ordinal);

        public int Count => _cards.Count;

        public void Clear()
        {
            _cards.Clear();
            _byElement.Clear();
            _keysByCard.Clear();
        }

        public void Upsert(IEnumerable<ClashCardDto> cards)
        {
            if (cards is null) return;
            foreach (var c in cards) Upsert(c);
        }

        public void Upsert(ClashCardDto card)
        {
            var cardKey = CardKey(card);
            // A card with neither ClashId nor ClashGuid gets no key and is skipped without error.
            if (cardKey is null) return;

            // Clears the previous version's element keys first, so an element the card no longer
            // involves keeps no stale entry pointing at it.
            Remove(cardKey); // re-index cleanly

            _cards[cardKey] = card;

            var keys = new List<string>(4);
            foreach (var element in new[] { card.ElementA, card.ElementB })
            {
                foreach (var key in ElementKeys(element))
                {
                    // ElementA and ElementB can yield the same key, so each key is kept once in
                    // the card's key list.
                    if (keys.Contains(key)) continue;
                    keys.Add(key);
                    if (!_byElement.TryGetValue(key, out var set))
                    {
                        set = new HashSet<string>(StringComparer.Ordinal);
                        _byElement[key] = set;
                    }
                    set.Add(cardKey);
                }
            }
            _keysByCard[cardKey] = keys;
        }

        public bool Remove(string? cardKey)
        {
            // An unknown or null key returns false and changes nothing.
            if (cardKey is null || !_cards.Remove(cardKey)) return false;
            if (_keysByCard.TryGetValue(cardKey, out var keys))
            {
                foreach (var key in keys)
                {
                    if (_byElement.TryGetValue(key, out var set))
                    {
                        set.Remove(cardKey);
                        if (set.Count == 0) _byElement.Remove(key);
                    }
                }
                _keysByCard.Remove(cardKey);
            }
            return true;
        }

        public bool Contains(string? cardKey) => cardKey is not null && _cards.ContainsKey(cardKey);

        /// <summary>
        /// The cards that carry a picked element. <paramref name="mode"/> "any" matches
        /// either end; "between" only pairs whose both ends are among the picked elements.
        /// Honest about misses -- an unmatched pick yields zero, never a guess.
        /// </summary>
        public IReadOnlyList<ClashCardDto> Find(IEnumerable<ClashCardElementRef> selection, string mode = "any")
        {
            var wanted = new HashSet<string>(StringComparer.Ordinal);
            if (selection is not null)
            {
                foreach (var e in selection)
                    foreach (var key in RefKeys(e)) wanted.Add(key);
            }
            // A selection with no usable identity returns nothing rather than every card.
            if (wanted.Count == 0) return Array.Empty<ClashCardDto>();

            bool between = string.Equals(mode, "between", StringComparison.OrdinalIgnoreCase);

            var candidates = new HashSet<string>(StringComparer.Ordinal);
            foreach (var key in wanted)
                if (_byElement.TryGetValue(key, out var set)) candidates.UnionWith(set);

            var results = new List<ClashCardDto>();
            foreach (var entry in _cards)
            {
                if (!candidates.Contains(entry.Key)) continue;
                var card = entry.Value;
                if (between)
                {
                    // In between mode each end must match a picked element. Picking only wall W1
                    // returns a card for W1 against pipe P1 in any mode, but not in between mode.
                    bool aHit = ElementKeys(card.ElementA).Any(wanted.Contains);
                    bool bHit = ElementKeys(card.ElementB).Any(wanted.Contains);
                    if (!(aHit && bHit)) continue;
                }
                results.Add(card);
            }
            return results;
        }

        public static string? CardKey(ClashCardDto? card)
        {
            if (card is null) return null;
            // ClashId takes priority. The "guid:" prefix keeps a GUID from colliding with a
            // ClashId of the same text: an empty ClashId with ClashGuid "ab" gives "guid:ab".
            if (!string.IsNullOrWhiteSpace(card.ClashId)) return card.ClashId;
            if (!string.IsNullOrWhiteSpace(card.ClashGuid)) return "guid:" + card.ClashGuid;
            return null;
        }

        // A card element carries stable element identity: [source + ElementId/UniqueId].
        // There is deliberately no value/name/host-category fallback.
        internal static IEnumerable<string> ElementKeys(ElementSummaryDto? element)
        {
            if (element is null || string.IsNullOrWhiteSpace(element.SourceIdentity)) yield break;
            // The source is trimmed and upper-cased, and UniqueId is trimmed and upper-cased, but
            // ElementId is only trimmed. Source " Rvt " with ElementId "123" gives "RVT|id|123".
            // An element without a source yields no keys, so it is never indexed or matched.
            var source = element.SourceIdentity.Trim().ToUpperInvariant();
            if (!string.IsNullOrWhiteSpace(element.ElementId)) yield return $"{source}|id|{element.ElementId!.Trim()}";
            if (!string.IsNullOrWhiteSpace(element.UniqueId))  yield return $"{source}|uid|{element.UniqueId!.Trim().ToUpperInvariant()}";
        }

        internal static IEnumerable<string> RefKeys(ClashCardElementRef? element)
        {
            // Must build keys exactly as ElementKeys does, or Find would miss cards that involve
            // the picked element.
            if (element is null || string.IsNullOrWhiteSpace(element.SourceIdentity)) yield break;
            var source = element.SourceIdentity.Trim().ToUpperInvariant();
            if (!string.IsNullOrWhiteSpace(element.ElementId)) yield return $"{source}|id|{element.ElementId!.Trim()}";
            if (!string.IsNullOrWhiteSpace(element.UniqueId))  yield return $"{source}|uid|{element.UniqueId!.Trim().ToUpperInvariant()}";
        }
    }
}
