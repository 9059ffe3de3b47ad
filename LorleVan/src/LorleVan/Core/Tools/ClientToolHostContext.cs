using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LorleVan.Core.Hosting;
using IxlaZo.Shared.Assistant;
using Newtonsoft.Json.Linq;
using LorleVan.Shared.Models;

namespace LorleVan.Core.Tools
{
    /// <summary>
    /// A read-only cache of the structured clash cards the server has projected for the live conversation.
    /// The model quotes back only a GUID and one inspection verb; everything consequential on this computer
    /// is resolved here against data the server itself supplied, never against model-authored content.
    /// </summary>
    /// <remarks>
    /// Bounded and scoped to one conversation: projections arrive in the order they were issued for THIS
    /// chat, and LRU eviction keeps an enormous clashset from growing memory without limit. The live
    /// <see cref="ClientToolHostContext.FindCard"/> is consulted first so a card the plugin has since
    /// correlated (a reader supplies visual evidence the assistant never saw) is not masked by a stale copy.
    /// THREAD SAFETY: mutated from the chat thread; read from the tool source's own thread.
    /// </remarks>
    public sealed class ClashCardLookup
    {
        /// <summary>
        /// Upper limit on remembered cards; adding the 501st drops the card that was least recently
        /// remembered.
        /// </summary>
        public const int Capacity = 500;

        private readonly Func<string, string, Task<ClashCardDto>> _fetch;
        private readonly object _gate = new object();
        /// <summary>
        /// GUID lookups ignore case, so keys that differ only in case refer to one card.
        /// </summary>
        private readonly Dictionary<string, ClashCardDto> _cards = new Dictionary<string, ClashCardDto>(StringComparer.OrdinalIgnoreCase);
        private readonly LinkedList<string> _order = new LinkedList<string>();

        public ClashCardLookup(Func<string, string, Task<ClashCardDto>> fetch = null)
        {
            _fetch = fetch;
        }

        public ClientToolHostContext Context { get; set; }

        public void Remember(IEnumerable<ClashCardDto> cards)
        {
            if (cards == null) return;
            lock (_gate)
            {
                foreach (ClashCardDto c in cards.Where(c => !string.IsNullOrWhiteSpace(c?.ClashGuid)))
                {
                    // Moves a remembered GUID to the back of the order, so it is evicted last, and
                    // stops it showing twice in the list.
                    if (_cards.ContainsKey(c.ClashGuid)) _order.Remove(c.ClashGuid);
                    _cards[c.ClashGuid] = c;
                    _order.AddLast(c.ClashGuid);
                    // Evicts from the front until the count is back within Capacity.
                    while (_order.Count > Capacity)
                    {
                        _cards.Remove(_order.First.Value);
                        _order.RemoveFirst();
                    }
                }
            }
        }

        /// <summary>The locally correlated card first (it reflects facts the server has confirmed since
        /// projection), then the server's projection — so a similarity reveal prefers video when the reader
        /// has produced it, without discarding the structured description.</summary>
        public ClashCardDto Peek(string clashGuid)
        {
            if (string.IsNullOrWhiteSpace(clashGuid)) return null;
            // Only whitespace is trimmed; the key is not otherwise normalised.
            string key = clashGuid.Trim();
            try
            {
                // Lookup errors from the host are swallowed, so any failure falls back to the
                // cached projection.
                ClashCardDto live = Context?.FindCard?.Invoke(key);
                if (live != null) return live;
            }
            catch (Exception) { }
            lock (_gate) { return _cards.TryGetValue(key, out ClashCardDto card) ? card : null; }
        }

        /// <summary>A known card, or one fetched for the current clashset and then remembered.</summary>
        public async Task<ClashCardDto> FindAsync(string clashGuid)
        {
            ClashCardDto known = Peek(clashGuid);
            // A blank GUID or a missing fetcher returns whatever Peek gave, without a network
            // call.
            if (known != null || _fetch == null || string.IsNullOrWhiteSpace(clashGuid)) return known;
            string clashSetId;
            try { clashSetId = Context?.CurrentClashSetId?.Invoke(); }
            catch (Exception) { clashSetId = null; }
            // Without a current clashset there is nothing to fetch against, so the result is null,
            // not an error.
            if (string.IsNullOrWhiteSpace(clashSetId)) return null;
            ClashCardDto fetched = await _fetch(clashSetId, clashGuid.Trim()).ConfigureAwait(false);
            // Only a successful fetch is cached; misses are asked for again on the next call.
            if (fetched != null) Remember(new[] { fetched });
            return fetched;
        }
    }

    /// <summary>
    /// One atomic property condition. Conjunctions live here on the client because the host's live API
    /// accepts a single (parameter, op, value) triple: the batch path intersects N of these rather than
    /// asking the model to pre-order a sequence it cannot verify.
    /// </summary>
    public sealed class ModelSearchCondition
    {
        public const string OpEquals = "equals";
        public const string OpContains = "contains";
        public const string OpGreater = "gt";
        public const string OpLess = "lt";

        public string Group { get; set; }
        public string Parameter { get; set; }
        /// <summary>
        /// A condition built without an operator means an equality match.
        /// </summary>
        public string Op { get; set; } = OpEquals;
        public string Value { get; set; }

        public override string ToString()
            => (string.IsNullOrEmpty(Group) ? string.Empty : Group + ".") + Parameter + " " + Op + " '" + Value + "'";
    }

    /// <summary>
    /// Tolerant extraction of model-supplied tool arguments. A field the server promised but this build
    /// does not yet receive must mean "ignore", never "refuse" — that asymmetry is what lets the cheaper
    /// desktop cross-release independently of the server and every other client.
    /// </summary>
    public static class ModelToolArgs
    {
        public static IReadOnlyList<ModelSearchCondition> Conditions(JObject args)
        {
            var result = new List<ModelSearchCondition>();
            // A missing or non-array "conditions" gives an empty list, not an error; non-object
            // entries are skipped.
            if (!(args?["conditions"] is JArray raw)) return result;
            foreach (JObject c in raw.OfType<JObject>())
            {
                // "property" is used before "parameter"; a condition with neither is dropped.
                string parameter = Text(c, "property") ?? Text(c, "parameter");
                if (string.IsNullOrWhiteSpace(parameter)) continue;
                string op = (Text(c, "op") ?? ModelSearchCondition.OpEquals).Trim().ToLowerInvariant();
                if (op != ModelSearchCondition.OpEquals && op != ModelSearchCondition.OpContains
                    && op != ModelSearchCondition.OpGreater && op != ModelSearchCondition.OpLess)
                    op = ModelSearchCondition.OpEquals;
                result.Add(new ModelSearchCondition
                {
                    Group = NullIfBlank(Text(c, "category")),
                    Parameter = parameter.Trim(),
                    Op = op,
                    Value = Text(c, "value") ?? string.Empty
                });
            }
            return result;
        }

        public static bool Flag(JObject args, string name)
        {
            JToken t = args?[name];
            if (t == null || t.Type == JTokenType.Null) return false;
            if (t.Type == JTokenType.Boolean) return (bool)t;
            // String forms such as "true" are accepted; numbers and any other text count as false.
            return bool.TryParse(t.ToString(), out bool b) && b;
        }

        /// <summary>A string, a JSON array of strings or null — whichever the server sent — as non-empty values.</summary>
        public static IReadOnlyList<string> Strings(JObject args, string name)
        {
            JToken t = args?[name];
            if (t is JArray a)
                return a.Select(v => v == null ? null : v.ToString()).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToList();
            string single = t == null ? null : t.ToString();
            return string.IsNullOrWhiteSpace(single) ? new List<string>() : new List<string> { single.Trim() };
        }

        public static string String(JObject args, string name)
            => NullIfBlank(Text(args, name));

        private static string Text(JObject obj, string name)
        {
            JToken t = obj?[name];
            return t == null || t.Type == JTokenType.Null ? null : t.ToString();
        }

        private static string NullIfBlank(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }

    /// <summary>
    /// Client-side property semantics. The host compares in Navisworks' internal units, which answers
    /// "1000mm vs 1m" by luck; this compares the value a human reads in the panel, because that is the
    /// question the engineer actually asked.
    /// </summary>
    public static class ModelConditionMatcher
    {
        /// <summary>
        /// Accepts a comma or a dot as the decimal mark and ignores trailing text, so "1200 mm"
        /// reads as 1200.
        /// </summary>
        private static readonly Regex LeadingNumber = new Regex(@"^\s*([-+]?\d+(?:[.,]\d+)?)", RegexOptions.Compiled);

        public static bool Matches(ModelSearchCondition condition, string displayValue)
        {
            if (condition == null) return false;
            string shown = (displayValue ?? string.Empty).Trim();
            string wanted = (condition.Value ?? string.Empty).Trim();
            switch (condition.Op)
            {
                case ModelSearchCondition.OpContains:
                    // An empty wanted value always matches.
                    return shown.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0;
                case ModelSearchCondition.OpGreater:
                case ModelSearchCondition.OpLess:
                    // Comparing a free-text parameter as though it were a number would select elements the
                    // caller never asked for. Refuse rather than guess — an absent match is an honest answer.
                    if (!TryNumber(shown, out double a) || !TryNumber(wanted, out double b)) return false;
                    // Only the leading numbers are compared, so units are ignored: "1000 mm" is
                    // greater than "5 m".
                    return condition.Op == ModelSearchCondition.OpGreater ? a > b : a < b;
                default:
                    if (string.Equals(shown, wanted, StringComparison.OrdinalIgnoreCase)) return true;
                    if (TryNumber(shown, out double x) && TryNumber(wanted, out double y))
                    {
                        // The wanted value must be a bare number; exact decimal text is still accepted by the
                        // string comparison above.
                        return Math.Abs(x - y) < 1e-9 && LeadingNumber.Match(wanted).Length == wanted.Length;
                    }
                    return false;
            }
        }

        public static bool TryNumber(string text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            Match m = LeadingNumber.Match(text);
            if (!m.Success) return false;
            // A comma is read as a decimal mark, so "1,5" gives 1.5; thousands separators are not
            // supported.
            return double.TryParse(m.Groups[1].Value.Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value);
        }
    }
}
