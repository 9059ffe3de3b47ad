/*
 * Holds the inbox's filter settings as observable state and turns them into a
 * ClashCardQueryRequest, or into and back from a saved-filter JSON object. Each setter stores a
 * value only when it really changes, then raises its own name plus any derived flags that depend
 * on it. ToQuery combines the settings with the current element selection: "changed by me"
 * short-circuits everything to a list of clash guids, otherwise selection, model and people scope,
 * closed, status, priority, tag, search and following filters are layered onto the request. Saved
 * filters carry statuses, priorities, tags, the closed flag, assigned-to-me and the search text,
 * and ApplySavedFilter reads that shape back. InboxOptionChip is a named, coloured checkable item
 * that reports its own changes to a callback.
 */
using LorleVan.Shared.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using IxlaZo.Shared.Assistant;

namespace LorleVan.Core.Inbox
{
    public sealed class InboxFilterState : ObservableModel
    {
        /// <summary>
        /// Default for ToQuery's pageSize; ToQuery still clamps any page size to the range 1 to 50.
        /// </summary>
        public const int DefaultPageSize = 25;

        private bool _followSelection = true;
        /// <summary>
        /// Only "any" or "between" is ever stored here, because the SelectionMatch setter
        /// normalises every other input.
        /// </summary>
        private string _selectionMatch = "any";
        private InboxModelScope _modelScope;
        private InboxPeopleScope _people;
        private bool _showClosed;
        private string _searchText;
        private bool _compact;
        /// <summary>
        /// Collection fields start empty and their setters swap null for an empty array, so the
        /// query code never checks them for null.
        /// </summary>
        private IReadOnlyList<ClashSetModelSource> _sources = Array.Empty<ClashSetModelSource>();
        private string _currentSourceIdentity;
        private string _currentDiscipline;
        /// <summary>
        /// These sets compare case-insensitively, so "Open" and "open" are one entry and count
        /// once.
        /// </summary>
        private readonly HashSet<string> _statuses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _priorities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool _changedByMe;
        /// <summary>
        /// Read only by ToQuery, and only while _changedByMe is on.
        /// </summary>
        private IReadOnlyList<string> _changedClashGuids = Array.Empty<string>();
        private bool _followingOnly;
        private IReadOnlyList<int> _followedNumbers = Array.Empty<int>();
        private bool _showChips = true;

        public bool FollowSelection
        {
            get { return _followSelection; }
            set
            {
                if (_followSelection == value) { return; }
                _followSelection = value;
                Raise("FollowSelection");
            }
        }

        // "any" (a group tagged on any selected element) or "between" (only a
        // group tagged on every one of them — the segment between them all).
        public string SelectionMatch
        {
            get { return _selectionMatch; }
            set
            {
                // Any value other than "between" in any casing, null included, falls back to
                // "any"; e.g. "BETWEEN" stores "between", "both" stores "any".
                string next = string.Equals(value, "between", StringComparison.OrdinalIgnoreCase) ? "between" : "any";
                if (_selectionMatch == next) { return; }
                _selectionMatch = next;
                Raise("SelectionMatch");
                // MatchBetween is derived from this field, so its listeners are told as well.
                Raise("MatchBetween");
            }
        }

        public bool MatchBetween
        {
            get { return _selectionMatch == "between"; }
            // Setting false selects "any", so this works as a two-way checkbox.
            set { SelectionMatch = value ? "between" : "any"; }
        }

        public InboxModelScope ModelScope
        {
            get { return _modelScope; }
            set
            {
                if (_modelScope == value) { return; }
                _modelScope = value;
                Raise("ModelScope");
                // The two radio-style flags below are derived from _modelScope and need their own
                // change events.
                Raise("IsThisModel");
                Raise("IsAllModels");
            }
        }

        public bool IsThisModel
        {
            get { return _modelScope == InboxModelScope.ThisModel; }
            // Setting false does nothing; a scope is only left by setting another flag true, as
            // radio buttons do.
            set { if (value) { ModelScope = InboxModelScope.ThisModel; } }
        }

        public bool IsAllModels
        {
            get { return _modelScope == InboxModelScope.AllModels; }
            set { if (value) { ModelScope = InboxModelScope.AllModels; } }
        }

        public InboxPeopleScope People
        {
            get { return _people; }
            set
            {
                if (_people == value) { return; }
                _people = value;
                // Raises the three derived IsMe, IsMyDiscipline and IsEveryone flags after the
                // scope itself.
                Raise("People");
                Raise("IsMe");
                Raise("IsMyDiscipline");
                Raise("IsEveryone");
            }
        }

        public bool IsMe
        {
            get { return _people == InboxPeopleScope.Me; }
            set { if (value) { People = InboxPeopleScope.Me; } }
        }

        public bool IsMyDiscipline
        {
            get { return _people == InboxPeopleScope.MyDiscipline; }
            set { if (value) { People = InboxPeopleScope.MyDiscipline; } }
        }

        public bool IsEveryone
        {
            get { return _people == InboxPeopleScope.Everyone; }
            set { if (value) { People = InboxPeopleScope.Everyone; } }
        }

        public bool ShowClosed
        {
            get { return _showClosed; }
            set
            {
                if (_showClosed == value) { return; }
                _showClosed = value;
                Raise("ShowClosed");
            }
        }

        // Keyword freetext (server-side) and the "#number" clash-number search.
        public string SearchText
        {
            get { return _searchText; }
            set
            {
                // Whitespace-only input becomes null and other text is trimmed; the ordinal
                // compare means a change of case alone still counts as a change.
                string next = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                if (string.Equals(_searchText, next, StringComparison.Ordinal)) { return; }
                _searchText = next;
                Raise("SearchText");
            }
        }

        public bool FollowingOnly
        {
            get { return _followingOnly; }
            set
            {
                if (_followingOnly == value) { return; }
                _followingOnly = value;
                Raise("FollowingOnly");
            }
        }

        // The bookmarked clash numbers used by the Following filter.
        public IReadOnlyList<int> FollowedNumbers
        {
            get { return _followedNumbers; }
            set
            {
                // SequenceEqual is order-sensitive, so the same numbers in a new order replace the
                // list and raise a change.
                var next = value ?? Array.Empty<int>();
                if (_followedNumbers.SequenceEqual(next)) { return; }
                _followedNumbers = next;
                Raise("FollowedNumbers");
            }
        }

        public bool Compact
        {
            get { return _compact; }
            set
            {
                if (_compact == value) { return; }
                _compact = value;
                Raise("Compact");
            }
        }

        public bool ShowChips
        {
            get { return _showChips; }
            set
            {
                if (_showChips == value) { return; }
                _showChips = value;
                Raise("ShowChips");
            }
        }

        // The number of non-default filters in play. Defaults (This model, Everyone,
        // closed hidden, Following off) count as zero.
        public int ChangedChipCount
        {
            get
            {
                // Each active filter adds exactly one, however many values it holds: AllModels
                // plus ShowClosed plus two statuses gives 3. Search text and the selection are not
                // counted, and none of the setters here raises a change for this property.
                return (_modelScope != InboxModelScope.ThisModel ? 1 : 0)
                    + (_people != InboxPeopleScope.Everyone ? 1 : 0)
                    + (_showClosed ? 1 : 0)
                    + (_followingOnly ? 1 : 0)
                    + (_changedByMe ? 1 : 0)
                    + (_statuses.Count > 0 ? 1 : 0)
                    + (_priorities.Count > 0 ? 1 : 0)
                    + (_tags.Count > 0 ? 1 : 0);
            }
        }

        /// <summary>
        /// Exposes the live set through a read-only view; changes go through SetStatus so that
        /// notifications are raised.
        /// </summary>
        public IReadOnlyCollection<string> Statuses { get { return _statuses; } }
        public IReadOnlyCollection<string> Priorities { get { return _priorities; } }

        public void SetStatus(string name, bool on)
        {
            // Toggle reports true only when membership actually changed, so adding an existing
            // status raises nothing.
            if (Toggle(_statuses, name, on))
            {
                Raise("Statuses");
            }
        }

        public void SetPriority(string name, bool on)
        {
            if (Toggle(_priorities, name, on))
            {
                Raise("Priorities");
            }
        }

        public IReadOnlyCollection<string> Tags { get { return _tags; } }

        public void SetTag(string name, bool on)
        {
            if (Toggle(_tags, name, on))
            {
                Raise("Tags");
            }
        }

        public bool ChangedByMe
        {
            get { return _changedByMe; }
            set
            {
                if (_changedByMe == value) { return; }
                _changedByMe = value;
                Raise("ChangedByMe");
            }
        }
        public IReadOnlyList<string> ChangedClashGuids
        {
            get { return _changedClashGuids; }
            // Unlike the other setters this neither compares values nor raises a change.
            set { _changedClashGuids = value ?? Array.Empty<string>(); }
        }

        public string CurrentSourceIdentity
        {
            get { return _currentSourceIdentity; }
            set
            {
                // Unlike CurrentDiscipline the value is not trimmed, and the case-insensitive
                // compare keeps the old casing when only case differs.
                string next = string.IsNullOrWhiteSpace(value) ? null : value;
                if (string.Equals(_currentSourceIdentity, next, StringComparison.OrdinalIgnoreCase)) { return; }
                _currentSourceIdentity = next;
                Raise("CurrentSourceIdentity");
                // HasCurrentModel depends on this field.
                Raise("HasCurrentModel");
            }
        }

        public string CurrentDiscipline
        {
            get { return _currentDiscipline; }
            set
            {
                // Trimmed so it lines up with the trimmed source.Discipline compared in
                // SourceScope.
                string next = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                if (string.Equals(_currentDiscipline, next, StringComparison.OrdinalIgnoreCase)) { return; }
                _currentDiscipline = next;
                Raise("CurrentDiscipline");
            }
        }

        public IReadOnlyList<LorleVan.Shared.Models.ClashSetModelSource> Sources
        {
            get { return _sources; }
            set
            {
                // Raises on every assignment, even when the same list is set again.
                _sources = value ?? Array.Empty<LorleVan.Shared.Models.ClashSetModelSource>();
                Raise("Sources");
            }
        }

        public bool HasCurrentModel { get { return _currentSourceIdentity != null; } }

        /// <summary>
        /// Page is clamped to at least 1 and pageSize to 1..50: pageSize 0 becomes 1 and 200
        /// becomes 50.
        /// </summary>
        public ClashCardQueryRequest ToQuery(string clashSetId, IReadOnlyCollection<ClashCardElementRef> selection, int page = 1, int pageSize = DefaultPageSize)
        {
            var request = new ClashCardQueryRequest
            {
                ClashSetId = clashSetId,
                Page = Math.Max(1, page),
                PageSize = Math.Max(1, Math.Min(50, pageSize))
            };

            // Changed-by-me replaces every other filter, closed and scope included; blank guids
            // are dropped and case-insensitive duplicates merged, so ["a","A"," "] sends ["a"].
            if (_changedByMe)
            {
                request.ClashGuids = _changedClashGuids.Where(g => !string.IsNullOrWhiteSpace(g)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                return request;
            }

            // Empty when follow-selection is off, changed-by-me is on or no selection is given.
            var elementRefs = SelectionRefs(selection);
            if (elementRefs.Count > 0)
            {
                request.ElementRefs = elementRefs;
                if (_selectionMatch == "between")
                {
                    // Only "between" is written; for "any" the request keeps whatever
                    // ElementRefsMatch it was created with.
                    request.ElementRefsMatch = "between";
                }
            }
            // With a non-empty selection the ThisModel restriction is skipped, so selected
            // elements from other models can still match.
            var sourceIdentities = SourceScope(followingSelection: elementRefs.Count > 0);
            if (sourceIdentities.Count > 0)
            {
                request.SourceIdentities = sourceIdentities;
            }
            // Only Me adds a flag here; MyDiscipline works through SourceScope's identities and
            // Everyone adds nothing.
            if (_people == InboxPeopleScope.Me)
            {
                request.AssignedToMe = true;
            }

            if (!_showClosed)
            {
                // Closed items are hidden by sending isClosed=false; ShowClosed drops the filter
                // rather than sending true.
                request.Filters["isClosed"] = false;
            }
            if (_statuses.Count > 0)
            {
                // Sorted so the array order stays fixed, whatever the order of insertion into the
                // set.
                request.Filters["statuses"] = new JArray(_statuses.OrderBy(s => s, StringComparer.OrdinalIgnoreCase));
            }
            if (_priorities.Count > 0)
            {
                request.Filters["priorities"] = new JArray(_priorities.OrderBy(s => s, StringComparer.OrdinalIgnoreCase));
            }
            if (_tags.Count > 0)
            {
                request.Filters["tags"] = new JArray(_tags.OrderBy(s => s, StringComparer.OrdinalIgnoreCase));
            }
            // Keyword freetext is matched server-side. A "#123" clash-number term rides in an
            // And advancedFilter so the server matches the number.
            if (TryParseClashNumber(_searchText, out int clashNumber))
            {
                // "#12", "12" and "# 12" all reach this branch; "0" or "-5" fail the parse and go
                // out as keyword text instead.
                request.Filters["advancedFilter"] = new JObject
                {
                    ["logic"] = "And",
                    ["conditions"] = new JArray(new JObject
                    {
                        ["field"] = "ClashNumber",
                        ["operator"] = "Equals",
                        ["value"] = clashNumber.ToString(CultureInfo.InvariantCulture)
                    })
                };
            }
            else if (_searchText != null)
            {
                // Keyword and clash-number search are exclusive: the text is sent one way or the
                // other, never both.
                request.Filters["keyword"] = _searchText;
            }
            // "Following" — only the bookmarked numbers, an Or group over the listed numbers,
            // combined with the rest of the filter.
            if (_followingOnly)
            {
                // Runs after the search branch so it can nest inside an advancedFilter that the
                // "#number" search has already created.
                ApplyFollowing(request.Filters);
            }
            return request;
        }

        // Adds an Or group to the query's advancedFilter, keeping the conditions the filter
        // already holds — an "#123" clash-number exact match is never discarded.
        private void ApplyFollowing(IDictionary<string, JToken> filters)
        {
            // An empty bookmark list still yields a condition, on the number 0, so the Following
            // filter is sent rather than dropped.
            var numbers = _followedNumbers.Count > 0 ? _followedNumbers : new[] { 0 };
            // One ClashNumber InList condition per 100-number chunk (never per number).
            var conditions = numbers
                .Select((n, i) => new { n, chunk = i / 100 })
                .GroupBy(x => x.chunk)
                .Select(g => (JObject)new JObject
                {
                    // For 250 numbers, indices 0-99, 100-199 and 200-249 form chunks 0, 1 and 2,
                    // giving three InList conditions OR-ed together.
                    ["field"] = "ClashNumber",
                    ["operator"] = "InList",
                    ["values"] = new JArray(g.Select(x => x.n.ToString(CultureInfo.InvariantCulture)))
                });
            // The Or over the chunks means a number matches if it is in any chunk.
            var following = new JObject { ["logic"] = "Or", ["conditions"] = new JArray(conditions) };

            // Assigning "groups" replaces any groups the existing object held; the And group that
            // ToQuery builds has none.
            if (filters.TryGetValue("advancedFilter", out var existing) && existing is JObject existingGroup)
            {
                // Already an And group (e.g. the "#123" number filter) — its conditions stay and
                // the following filter joins as its nested group.
                existingGroup["groups"] = new JArray(following);
            }
            else
            {
                // With no prior advanced filter the Or group becomes the top-level advancedFilter.
                filters["advancedFilter"] = following;
            }
        }

        /// <summary>
        /// Public so callers can see which selected elements ToQuery would send. Duplicates are
        /// dropped through List.Contains, which uses ClashCardElementRef's Equals.
        /// </summary>
        public List<ClashCardElementRef> SelectionRefs(IReadOnlyCollection<ClashCardElementRef> selection)
        {
            var refs = new List<ClashCardElementRef>();
            if (!_followSelection || _changedByMe || selection == null)
            {
                return refs;
            }
            foreach (var item in selection)
            {
                // A usable reference needs a source identity plus at least one of ElementId or
                // UniqueId; anything less is skipped.
                if (item != null
                    && !string.IsNullOrWhiteSpace(item.SourceIdentity)
                    && (!string.IsNullOrWhiteSpace(item.ElementId) || !string.IsNullOrWhiteSpace(item.UniqueId))
                    && !refs.Contains(item))
                {
                    refs.Add(item);
                }
            }
            return refs;
        }

        /// <summary>
        /// Returns the source identities to restrict the query to, or an empty list for no
        /// restriction. With no selection, ThisModel and a known current model the result is just
        /// that model. Otherwise only MyDiscipline adds entries: every source whose trimmed
        /// discipline matches case-insensitively, deduplicated, or the current model if none match.
        /// </summary>
        private List<string> SourceScope(bool followingSelection)
        {
            var sources = new List<string>();
            if (!followingSelection && _modelScope == InboxModelScope.ThisModel && _currentSourceIdentity != null)
            {
                sources.Add(_currentSourceIdentity);
                return sources;

            }
            if (_people == InboxPeopleScope.MyDiscipline)
            {
                if (_currentDiscipline != null)
                {
                    foreach (var source in _sources)
                    {
                        if (source != null
                            && !string.IsNullOrWhiteSpace(source.SourceId)
                            && string.Equals(source.Discipline?.Trim(), _currentDiscipline, StringComparison.OrdinalIgnoreCase)
                            && !sources.Contains(source.SourceId, StringComparer.OrdinalIgnoreCase))
                        {
                            sources.Add(source.SourceId);
                        }
                    }
                }
                // Without a discipline, or with no matching source, the scope narrows to the
                // current model rather than widening to all models.
                if (sources.Count == 0 && _currentSourceIdentity != null)
                {
                    sources.Add(_currentSourceIdentity);
                }
            }
            return sources;
        }

        /// <summary>
        /// Model scope, selection, Following, changed-by-me and MyDiscipline are not saved, so a
        /// restored filter comes back with Everyone in place of MyDiscipline.
        /// </summary>
        public JObject ToSavedFilter()
        {
            var filter = new JObject();
            if (_statuses.Count > 0) { filter["statuses"] = new JArray(_statuses.OrderBy(s => s, StringComparer.OrdinalIgnoreCase)); }
            if (_priorities.Count > 0) { filter["priorities"] = new JArray(_priorities.OrderBy(s => s, StringComparer.OrdinalIgnoreCase)); }
            if (!_showClosed) { filter["isClosed"] = false; }
            if (_people == InboxPeopleScope.Me) { filter["assignedToMe"] = true; }
            if (_tags.Count > 0) { filter["tags"] = new JArray(_tags.OrderBy(s => s, StringComparer.OrdinalIgnoreCase)); }
            // A "#number" keeps the "#" prefix.
            if (TryParseClashNumber(_searchText, out int number)) { filter["keyword"] = "#" + number.ToString(CultureInfo.InvariantCulture); }
            else if (_searchText != null) { filter["keyword"] = _searchText; }
            return filter;
        }

        public void ApplySavedFilter(JObject filter)
        {
            // A null filter is treated as empty: sets cleared, closed shown, people Everyone,
            // search cleared.
            filter = filter ?? new JObject();
            if (Replace(_statuses, Strings(filter["statuses"]))) { Raise("Statuses"); }
            if (Replace(_priorities, Strings(filter["priorities"]))) { Raise("Priorities"); }
            if (Replace(_tags, Strings(filter["tags"]))) { Raise("Tags"); }
            // A missing or non-boolean isClosed means closed items are shown, which matches
            // ToSavedFilter writing isClosed only when they are hidden.
            ShowClosed = filter["isClosed"]?.Type != JTokenType.Boolean || (bool)filter["isClosed"];
            // Only Me or Everyone can be restored; any other people scope is replaced by Everyone.
            People = filter["assignedToMe"]?.Type == JTokenType.Boolean && (bool)filter["assignedToMe"] ? InboxPeopleScope.Me : InboxPeopleScope.Everyone;
            // Keyword freetext restores into the shared box (server-side match). An older saved
            // "#123" without a keyword is an advancedFilter condition — fold it back to the "#123" text.
            SearchText = Text(filter["keyword"]) ?? ClashNumberCondition(filter["advancedFilter"]);
            // Cleared so the guid short-circuit in ToQuery cannot hide the restored filter.
            ChangedByMe = false;
        }

        private static string Text(JToken token)
        {
            // Any non-null JValue is stringified with invariant culture; arrays, objects, JSON
            // null and missing tokens give null.
            return token is JValue value && value.Type != JTokenType.Null ? value.ToString(CultureInfo.InvariantCulture) : null;
        }

        private static List<string> Strings(JToken token)
        {
            // A non-array gives an empty list; non-string items and blanks are dropped and the
            // rest trimmed, so ["Open", 3, " ", " Done "] gives ["Open", "Done"].
            return (token as JArray) == null
                ? new List<string>()
                : ((JArray)token).Select(v => (string)(v.Type == JTokenType.String ? v : null)).Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()).ToList();
        }

        private static bool Replace(HashSet<string> set, List<string> values)
        {
            // SetEquals uses the set's case-insensitive comparer, so a difference only in case
            // counts as equal, raises nothing and keeps the old casing.
            if (set.SetEquals(values)) { return false; }
            set.Clear();
            foreach (string value in values)
            {
                set.Add(value);
            }
            return true;
        }

        // A single ClashNumber Equals condition as saved by the "#123" search — its value as the
        // "#123" search text. Any other advanced filter is ignored by the text box.
        private static string ClashNumberCondition(JToken advanced)
        {
            // Exactly one condition is required; a group with more conditions, or with Following
            // groups, is not turned back into text.
            var conditions = (advanced as JObject)?["conditions"] as JArray;
            if (conditions == null || conditions.Count != 1) { return null; }
            var condition = conditions[0] as JObject;
            if (condition == null) { return null; }
            return string.Equals(Text(condition["field"]), "ClashNumber", StringComparison.OrdinalIgnoreCase)
                && string.Equals(Text(condition["operator"]), "Equals", StringComparison.OrdinalIgnoreCase)
                && TryParseClashNumber(Text(condition["value"]), out int number)
                ? "#" + number.ToString(CultureInfo.InvariantCulture)
                : null;
        }

        /// <summary>
        /// Accepts an optional leading "#" and then positive digits: "#42" and " # 42 " give 42,
        /// while "+42", "4 2", "42.0" and "0" return false with number 0.
        /// </summary>
        public static bool TryParseClashNumber(string text, out int number)
        {
            number = 0;
            if (string.IsNullOrWhiteSpace(text)) { return false; }
            string value = text.Trim();
            if (value.StartsWith("#", StringComparison.Ordinal))
            {
                value = value.Substring(1).Trim();
            }
            // Explicit digits only — int.TryParse alone accepts signs and surrounding whitespace.
            return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out number) && number > 0;
        }

        private static bool Toggle(HashSet<string> set, string name, bool on)
        {
            // Blank names are ignored; others are trimmed, so " Open" and "open" hit the same
            // entry.
            if (string.IsNullOrWhiteSpace(name)) { return false; }
            return on ? set.Add(name.Trim()) : set.Remove(name.Trim());
        }
    }

    /// <summary>
    /// A named, coloured option with a checked flag. The constructor sets the flag directly, so the
    /// initial state fires no callback.
    /// </summary>
    public sealed class InboxOptionChip : ObservableModel
    {
        private readonly Action<InboxOptionChip> _changed;
        private bool _isChecked;

        public InboxOptionChip(string name, string color, bool isChecked, Action<InboxOptionChip> changed)
        {
            Name = name;
            Color = color;
            _isChecked = isChecked;
            _changed = changed;
        }

        public string Name { get; }
        public string Color { get; }
        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                if (_isChecked == value) { return; }
                _isChecked = value;
                Raise("IsChecked");
                // Fires after the change notification and only on a real change; a null callback
                // is allowed.
                _changed?.Invoke(this);
            }
        }
    }
}
