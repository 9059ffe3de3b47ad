/*
 * Checks the assistant's helper code with xUnit facts, each of which builds its own inputs and
 * asserts on what comes back, so no state passes from one test to another. The first class covers
 * how export and session-report requests are built from clash cards and model arguments, how
 * search arguments become a search set, how server replies are parsed, and how retired statuses
 * and colours are handled in the workflow options. The second class covers inlining web images in
 * chat markdown, pins that depend on a fake conversation API, client tool dispatch with its error
 * and timeout texts, and cutting an event stream that arrives in small reads into named frames.
 */
using System.Text;
using IxlaZo.Shared.Assistant;
using IxlaZo.Shared.Models;
using LorleVan.Core.Chat;
using LorleVan.Shared.SearchSets;
using Newtonsoft.Json.Linq;

namespace LorleVan.Tests;

/// <summary>The assistant's export and report requests, search mapping, reply parsing and workflow vocabulary.</summary>
public class AssistantRequestTests
{
    /// <summary>
    /// Builds a card whose ids follow from its number, so Card(5) has ClashId "c5" and ClashGuid
    /// "g5" in "set-1". Tests can then predict the expected SelectedIds from clash numbers alone.
    /// </summary>
    private static ClashCardItem Card(int number, string set = "set-1", bool selected = false) =>
        new() { ClashId = "c" + number, ClashGuid = "g" + number, ClashSetId = set, ClashNumber = number, IsSelected = selected };

    [Fact]
    public void Export_of_numbered_clashes_targets_their_cards_once()
    {
        // Numbers 5, 5, 7 are matched against cards 5, 6 and 7. The duplicate 5 counts once and
        // card 6 is skipped, which gives two ids in order. The blank file name comes back as null,
        // and "excel" is expected to become the "xlsx" format.
        var build = ExportRequestBuilder.Build("excel", "numbers", new[] { 5, 5, 7 }, "  ",
            new[] { Card(5), Card(6), Card(7) }, null);

        Assert.True(build.Success);
        Assert.Equal("set-1", build.ClashSetId);
        Assert.Equal(2, build.SelectedCount);
        Assert.Equal(("selectedIds", "xlsx", null), (build.Request.Scope, build.Request.Format, build.Request.FileName));
        Assert.Equal(new[] { "c5", "c7" }, build.Request.SelectedIds);
    }

    [Fact]
    public void Export_scopes_refuse_what_they_cannot_target()
    {
        // Two cards in different clash sets, with only the second one selected, so the scopes that
        // need one set and the scopes that use the selection both have something to refuse or
        // pick.
        var twoSets = new[] { Card(1), Card(2, "set-2", selected: true) };
        // The format error is what comes back, even though these cards also span two sets, so
        // "pdf" is rejected before the scope is looked at.
        Assert.Contains("Unknown format 'pdf'", ExportRequestBuilder.Build("pdf", "all", null, null, twoSets, null).Error);
        Assert.Contains("more than one clash set", ExportRequestBuilder.Build("csv", "all", null, null, twoSets, null).Error);
        // The conversation's scoped set settles "all" whatever the cards show.
        var all = ExportRequestBuilder.Build("bcf", "all", null, "out.bcfzip", twoSets, "set-9");
        // With a scoped set, "all" becomes "allInSet" on that set, and SelectedCount stays null
        // because no cards are counted.
        Assert.Equal(("set-9", "allInSet", "bcf", (int?)null), (all.ClashSetId, all.Request.Scope, all.Request.Format, all.SelectedCount));
        Assert.Contains("span more than one clash set", ExportRequestBuilder.Build("csv", "visible", null, null, twoSets, null).Error);
        // "selected" takes its clash set from the selected card, so "set-2" wins over the
        // unselected card's "set-1".
        var selected = ExportRequestBuilder.Build("csv", "selected", null, null, twoSets, null);
        Assert.Equal("set-2", selected.ClashSetId);
        Assert.Equal(new[] { "c2" }, selected.Request.SelectedIds);
        Assert.Contains("No clash cards are selected", ExportRequestBuilder.Build("csv", "selected", null, null, new[] { Card(1) }, null).Error);
        // Clash number 9 has no card here, and the error names it as "#9".
        Assert.Contains("#9", ExportRequestBuilder.Build("csv", "numbers", new[] { 1, 9 }, null, twoSets, null).Error);
        Assert.Contains("needs at least one clash number", ExportRequestBuilder.Build("csv", "numbers", null, null, twoSets, null).Error);
        Assert.Contains("Unknown scope 'some'", ExportRequestBuilder.Build("csv", "some", null, null, twoSets, null).Error);
    }

    [Fact]
    public void Clash_numbers_are_whole_numbers_however_the_model_writes_them()
    {
        // A null return means success. Integers, numeric strings and whole floats such as 114.0
        // all become ints.
        Assert.Null(ExportRequestBuilder.ParseClashNumbers(JArray.Parse("[112, \"113\", 114.0]"), out var numbers));
        Assert.Equal(new[] { 112, 113, 114 }, numbers);
        // On a fractional value the error quotes it, and numbers holds only what was read before
        // it: here just 1, without the 3 that follows.
        Assert.Contains("112.5", ExportRequestBuilder.ParseClashNumbers(JArray.Parse("[1, 112.5, 3]"), out numbers));
        Assert.Equal(new[] { 1 }, numbers);
    }

    [Fact]
    public void Session_report_takes_the_named_session_then_the_active_one()
    {
        // The session id " s-2 " is trimmed. A null clash set falls back to the scoped "set-1".
        var named = SessionReportRequestBuilder.Build(" s-2 ", null, "s-1", "set-1");
        Assert.Equal(("s-2", "set-1"), (named.SessionId, named.ClashSetId));
        // An empty session id falls back to the active "s-1". A clash set that is given, "set-2",
        // is kept over the scoped one.
        Assert.Equal("s-1", SessionReportRequestBuilder.Build("", "set-2", "s-1", "set-1").SessionId);
        Assert.Equal("set-2", SessionReportRequestBuilder.Build("", "set-2", "s-1", "set-1").ClashSetId);
        // The scoped clash set is never taken for a session.
        Assert.Contains("no sessionId was provided", SessionReportRequestBuilder.Build(null, null, null, "set-1").Error);
        // A clash set that is only whitespace counts as absent, and with no scoped set the request
        // fails.
        Assert.Contains("No clash set is in scope", SessionReportRequestBuilder.Build("s-1", " ", null, null).Error);
    }

    [Fact]
    public void Assistant_search_arguments_become_one_group_of_conditions()
    {
        // Five conditions are given and three are expected back. A missing category becomes
        // "Item", "equals" and "gt" map to their operators, an empty value turns Equals into
        // Contains, and a condition is dropped if it has an empty property or no value.
        var set = AssistantSearchMapper.Map(JObject.Parse("""
            {"conditions":[
              {"property":"Level","value":"L2","op":"equals"},
              {"category":"Element","property":"Width","value":"300","op":"gt"},
              {"property":"Name","value":"","op":"Equals"},
              {"property":"","value":"x"},
              {"property":"Mark"}]}
            """), "Level 2 ducts");

        Assert.Equal("Level 2 ducts", set.Name);
        var conditions = Assert.Single(set.Groups).Conditions;
        Assert.Equal(new[] { ("Item", "Level", SearchOperator.Equals), ("Element", "Width", SearchOperator.GreaterThan), ("Item", "Name", SearchOperator.Contains) },
            conditions.Select(c => (c.Category, c.Property, c.Operator)));
        // When no condition survives, the set has no group at all rather than one empty group.
        Assert.Empty(AssistantSearchMapper.Map(JObject.Parse("{\"conditions\":[{\"property\":\"Mark\"}]}"), "none").Groups);
    }

    [Fact]
    public void Replies_are_read_for_the_due_date_and_the_auto_mark_setting()
    {
        Assert.True(MatchedRuleResponseParser.TryParseDueDate("{\"dueDate\":\"2026-03-01T00:00:00+00:00\"}", out var due));
        Assert.Equal(new DateTimeOffset(2026, 3, 1, 0, 0, 0, TimeSpan.Zero), due);
        // A null or absent date means the rule's default.
        Assert.True(MatchedRuleResponseParser.TryParseDueDate("{\"dueDate\":null}", out due));
        Assert.Null(due);
        // A date string that doesn't parse, or a reply that isn't a JSON object, makes the parse
        // fail.
        Assert.False(MatchedRuleResponseParser.TryParseDueDate("{\"dueDate\":\"soon\"}", out _));
        Assert.False(MatchedRuleResponseParser.TryParseDueDate("[]", out _));

        // Only a literal false turns auto-mark off. A non-boolean value such as "no", or a missing
        // key, counts as true. A non-object reply or empty text gives null.
        Assert.False(OrgSettingsParsing.ParseOrgAutoMark("{\"autoMarkReviewedDuringSession\":false}"));
        Assert.True(OrgSettingsParsing.ParseOrgAutoMark("{\"autoMarkReviewedDuringSession\":\"no\"}"));
        Assert.True(OrgSettingsParsing.ParseOrgAutoMark("{}"));
        Assert.Null(OrgSettingsParsing.ParseOrgAutoMark("[true]"));
        Assert.Null(OrgSettingsParsing.ParseOrgAutoMark(""));
    }

    [Fact]
    public void Retired_closed_statuses_leave_the_workflow_options()
    {
        // " STATUS-CLOSED" is expected to match despite its space and case, and " closed " matches
        // by name. The null entry goes too. Rule r1 points at a retired status.
        var options = new WorkflowOptionsDto
        {
            Statuses = new() { new() { Id = "s-open", Name = "Open" }, new() { Id = " STATUS-CLOSED", Name = "Done" }, new() { Id = "s-x", Name = " closed " }, null },
            Rules = new() { new() { Id = "r1", DefaultStatus = new() { Id = "cw-status-closed" } }, new() { Id = "r2", DefaultStatus = new() { Id = "s-open" } } },
        };
        // The assertions read the options back through the list item, so the filtering is expected
        // to happen there. Rule r1 is kept, but its default status is cleared to null.
        var list = new ClashCardListItem { WorkflowOptions = options };

        Assert.Equal(new[] { "s-open" }, list.WorkflowOptions.Statuses.Select(s => s.Id));
        Assert.Equal(new[] { null, "s-open" }, list.WorkflowOptions.Rules.Select(r => r.DefaultStatus?.Id));
        // A card never recommends a retired status.
        Assert.Null(ClashCardItem.From(new ClashCardDto { RecommendedStatus = new() { Id = "x", Name = "Closed" } }).RecommendedStatus);
    }

    [Fact]
    public void Workflow_colours_come_from_the_option_or_its_name_and_stay_readable()
    {
        // A valid hex value on the option wins. Without one, the trimmed name is matched in any
        // case ("HIGH"). An invalid colour with an unknown name falls back to grey.
        Assert.Equal("#123456", WorkflowColors.Resolve("#123456", "High", WorkflowColors.Kind.Priority));
        Assert.Equal("#FF9800", WorkflowColors.Resolve(null, " HIGH ", WorkflowColors.Kind.Priority));
        Assert.Equal("#9E9E9E", WorkflowColors.Resolve("red", "Urgent", WorkflowColors.Kind.Priority));

        // The text colour must reach at least 4.5:1 contrast against the tint laid over white, the
        // usual minimum for normal text.
        var text = WorkflowColors.ReadableTextOnTint("#FFEB3B", 40);
        Assert.True(WorkflowColors.Contrast(text, WorkflowColors.TintOver("#FFEB3B", 40, "#FFFFFF")) >= 4.5);
        var darkText = WorkflowColors.ReadableTextOnDarkTint("#1E3A8A", 60, "#1E1E1E");
        Assert.True(WorkflowColors.Contrast(darkText, WorkflowColors.TintOver("#1E3A8A", 60, "#1E1E1E")) >= 4.5);
        // Eight-digit values carrying alpha are read as well as six-digit ones.
        Assert.True(WorkflowColors.IsDarkSurface("#FF1E1E1E"));
        Assert.False(WorkflowColors.IsDarkSurface("#F0F0F0"));
        // A malformed five-digit hex gives null instead of a colour.
        Assert.Null(WorkflowColors.TintOver("#12345", 40, "#FFFFFF"));
    }
}

/// <summary>Chat images, conversation pins, client tools and the event stream.</summary>
public class AssistantPlumbingTests
{
    [Fact]
    public void Web_images_are_inlined_where_fetched_and_linked_otherwise()
    {
        // The same image appears twice, once with a title, and a second image has empty alt text.
        const string markdown = "See ![Duct](https://x.test/a.png \"t\") and ![](http://x.test/b.png), again ![Duct](https://x.test/a.png).";
        Assert.True(ChatImageInliner.MayContainWebImage(markdown));
        // URLs come back once each, in order of first appearance.
        Assert.Equal(new[] { "https://x.test/a.png", "http://x.test/b.png" }, ChatImageInliner.ExtractImageUrls(markdown));

        // Only a.png was fetched. Both of its uses are inlined and the title is dropped, while
        // b.png becomes a "View image" link.
        var inlined = ChatImageInliner.Apply(markdown, new Dictionary<string, string> { ["https://x.test/a.png"] = "data:image/png;base64,AA==" });
        Assert.Equal("See ![Duct](data:image/png;base64,AA==) and [View image](http://x.test/b.png), again ![Duct](data:image/png;base64,AA==).", inlined);
        // Alt text is trimmed and marked " (image)" when an image becomes a plain link.
        Assert.Equal("[Duct (image)](https://x.test/a.png)", ChatImageInliner.DegradeToLinks("![ Duct ](https://x.test/a.png)"));
    }

    [Fact]
    public void A_pin_sticks_only_once_the_server_confirms_it()
    {
        // The dispatch delegate runs each action at once. Since the fake API's tasks are already
        // complete, each command finishes before the next assertion.
        var api = new HistoryApi();
        var history = new ConversationHistory(api, new SignedInUser(), a => { a(); return Task.CompletedTask; }, _ => null);
        var summary = new AIConversationSummary { SessionId = "chat-1" };

        // A refused pin leaves Pinned unset. The second toggle therefore asks to pin again, which
        // is why both recorded requests are (chat-1, true).
        api.Confirms = false;
        history.TogglePinCommand.Execute(summary);
        Assert.Null(summary.Pinned);
        api.Confirms = true;
        history.TogglePinCommand.Execute(summary);
        Assert.True(summary.Pinned);
        Assert.Equal(new[] { ("chat-1", true), ("chat-1", true) }, api.PinRequests);
    }

    [Fact]
    public async Task Client_tools_answer_each_call_or_say_why_not()
    {
        var tools = new ClientToolDispatcher();
        tools.Register("echo", args => Task.FromResult("got " + (args["n"]?.ToString() ?? "nothing")));
        tools.Register("broken", _ => throw new InvalidOperationException("no model"));
        // The slow tool waits 5 s but is given a 100 ms limit, so its call must time out.
        tools.Register("slow", async _ => { await Task.Delay(5000); return "late"; }, TimeSpan.FromMilliseconds(100));

        var results = await tools.ExecuteAsync(new List<PendingToolCall>
        {
            new() { ToolCallId = "1", Name = "echo", ArgumentsJson = "{\"n\":3}" },
            new() { ToolCallId = "2", Name = "echo", ArgumentsJson = "not json" },
            new() { ToolCallId = "3", Name = "broken" },
            new() { ToolCallId = "4", Name = "slow" },
            new() { ToolCallId = "5", Name = "missing" },
        }, CancellationToken.None);

        // Results come back one per call, in the order the calls were given, whatever happens to
        // each.
        Assert.Equal(new[] { "1", "2", "3", "4", "5" }, results.Select(r => r.ToolCallId));
        Assert.Equal((false, "got 3"), (results[0].IsError, results[0].Content));
        // Arguments that aren't valid JSON reach the handler as an object without "n", and the
        // call still succeeds.
        Assert.Equal("got nothing", results[1].Content);
        Assert.Equal((true, "Tool 'broken' failed: no model"), (results[2].IsError, results[2].Content));
        // The timeout is reported in seconds, so 100 ms reads as 0.1s.
        Assert.Equal((true, "Tool 'slow' timed out after 0.1s."), (results[3].IsError, results[3].Content));
        Assert.True(results[4].IsError);
        // The text for an unknown tool depends on which host surface is running.
        Assert.Equal(ClientToolDispatcher.UnavailableMessage("missing", LorleVan.Core.Hosting.HostInfo.Current.Surface), results[4].Content);
    }

    [Fact]
    public void Tool_result_texts_say_what_was_exported_and_why_a_job_stopped()
    {
        // The count decides "clash" or "clashes", and a failed open adds advice. A null count
        // means the whole set, named when a label is given and generic when it is empty.
        Assert.Equal("Exported 1 clash to a.csv and opened it.", ClientToolResultText.ExportSaved(1, null, "a.csv", true));
        Assert.Equal("Exported 3 clashes to a.csv (couldn't auto-open it — open the file manually).", ClientToolResultText.ExportSaved(3, "L2", "a.csv", false));
        Assert.Equal("Exported all clashes in 'L2' to a.xlsx and opened it.", ClientToolResultText.ExportSaved(null, "L2", "a.xlsx", true));
        Assert.Equal("Exported all clashes in the clash set to a.bcf and opened it.", ClientToolResultText.ExportSaved(null, "", "a.bcf", true));
        // The job status is lower-cased, and any error follows a colon.
        Assert.Equal("the background export job was cancelled.", ClientToolResultText.ExportJobStopped("Cancelled", null));
        Assert.Equal("the report job failed: disk full", ClientToolResultText.ReportJobStopped("failed", "disk full"));
        // A null error reads as "unknown error".
        Assert.Equal("The export could not be completed: unknown error.", ClientToolResultText.ExportCouldNotComplete(null));
        Assert.Equal("Refreshed 1 clash card with its latest server state.", ClientToolResultText.RefreshSucceeded(1));
    }

    [Fact]
    public async Task The_event_stream_is_cut_into_named_frames()
    {
        var frames = new List<AssistantEvent>();
        // A multi-byte character split between reads, CRLF lines, a comment, a two-line data field,
        // a frame with no name and one that isn't JSON.
        var body = Encoding.UTF8.GetBytes(": hello\r\nevent: text_delta\r\ndata: {\"text\":\"Straße\"}\r\n\r\n"
            + "data: {\"orphan\":1}\n\nevent: turn_completed\ndata: {\"a\":\ndata: 1}\n\nevent: bad\ndata: nope\n\n");
        // Reads of at most 7 bytes split lines, and the two-byte "ß", across reads, so the pump
        // must hold bytes back until a character is complete.
        await SseStreamPump.RunAsync(new TrickleStream(body, 7), frames.Add, CancellationToken.None);

        // The comment line and the frame with no event name yield nothing. The two data lines are
        // joined into one valid JSON text. A frame whose data isn't JSON is still passed on, with
        // Data null.
        Assert.Equal(new[] { "text_delta", "turn_completed", "bad" }, frames.Select(f => f.EventName));
        Assert.Equal("Straße", (string)frames[0].Data["text"]);
        Assert.Equal(1, (int)frames[1].Data["a"]);
        Assert.Null(frames[2].Data);
    }

    /// <summary>Hands out a body a few bytes at a time, as a network stream might.</summary>
    private sealed class TrickleStream(byte[] body, int step) : MemoryStream(body)
    {
        /// <summary>
        /// Caps each read at step bytes, however large the caller's buffer is.
        /// </summary>
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
            => base.ReadAsync(buffer, offset, Math.Min(count, step), ct);
    }

    private sealed class SignedInUser : IConversationUser
    {
        public bool IsLoggedIn => true;
        public string? FullName => "Ana";
        /// <summary>
        /// Subscribers are ignored, because this user's sign-in never changes.
        /// </summary>
        public event EventHandler? SignInChanged { add { } remove { } }
    }

    /// <summary>The conversation API as the server would answer it, with pins that it confirms or refuses.</summary>
    private sealed class HistoryApi : IConversationHistoryApi
    {
        /// <summary>
        /// Confirms sets what SetPinnedAsync answers. PinRequests records every call in order,
        /// whether it is confirmed or not.
        /// </summary>
        public bool Confirms { get; set; }
        public List<(string, bool)> PinRequests { get; } = new();

        /// <summary>
        /// The other members answer with empty lists, failures or plain success, so that only the
        /// pin path affects the test.
        /// </summary>
        public Task<(List<AIConversationSummary> Chats, bool Success)> ListAsync(string surface) => Task.FromResult((new List<AIConversationSummary>(), true));
        public Task<(AIConversation? Conversation, bool Success)> GetAsync(string sessionId) => Task.FromResult<(AIConversation?, bool)>((null, false));
        public Task<bool> RenameAsync(string sessionId, string title) => Task.FromResult(true);
        public Task<bool> SetPinnedAsync(string sessionId, bool pinned)
        {
            PinRequests.Add((sessionId, pinned));
            return Task.FromResult(Confirms);
        }
        public Task DeleteAsync(string sessionId) => Task.CompletedTask;
    }
}
