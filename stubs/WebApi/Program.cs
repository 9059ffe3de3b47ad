// Stand-in for the product's web API, which cannot be had here. A small ASP.NET Core minimal API on
// http://localhost:5200/ (the origin ApiEndpoints gives for LORLEVAN_ENV=local) holding only the
// routes the client calls, with its data in memory. Sign-in accepts any non-empty email and
// password and issues tokens it checks on every call; the subscription (licence) check always
// answers denied; the assistant does no AI: its turns stream events computed from the request.
// Settings (appsettings, environment or --Name value): MfaEmails (comma-separated accounts that
// must give a second factor), AccessTokenSeconds, MinClientVersion, LatestVersion, SyncExportLimit.
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using IxlaZo.Shared;
using IxlaZo.Shared.Assistant;
using IxlaZo.Shared.Models;
using LorleVan.Shared.ContextLibrary;
using LorleVan.Shared.Helpers;
using LorleVan.Shared.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["Urls"] ?? "http://localhost:5200");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var config = app.Configuration;
var store = new Store(config);

// Paths that answer without a session: sign-in, the probes, and the images an upload links to.
string[] anonymous = { "/auth/", "/version/", "/images/", "/model-source-mappings/capabilities", "/model-source-mappings/validate" };
var minClientVersion = Version.Parse(config["MinClientVersion"] ?? "1.0");

app.Use(async (ctx, next) =>
{
    if (Version.TryParse(ctx.Request.Headers["X-Client-Version"].ToString(), out var clientVersion) && clientVersion < minClientVersion)
    {
        await Write(ctx, 426, new { minVersion = minClientVersion.ToString(), currentVersion = clientVersion.ToString(), message = "This version of LorleVan is too old. Please update." });
        return;
    }
    var path = ctx.Request.Path.Value ?? "";
    if (!anonymous.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
    {
        var user = store.Authenticate(ctx.Request.Headers.Authorization.ToString());
        if (user == null)
        {
            await Write(ctx, 401, new { reason = "unauthorized", message = "Sign in again." });
            return;
        }
        ctx.Items["user"] = user;
    }
    await next();
});

static Task Write(HttpContext ctx, int status, object body)
{
    ctx.Response.StatusCode = status;
    ctx.Response.ContentType = "application/json";
    return ctx.Response.WriteAsync(JsonConvert.SerializeObject(body));
}
static IResult Json(object body, int status = 200) => Results.Text(JsonConvert.SerializeObject(body), "application/json", Encoding.UTF8, status);
static IResult Problem(int status, string detail) => Json(new { detail }, status);
static async Task<T> Body<T>(HttpRequest request) => JsonConvert.DeserializeObject<T>(await new StreamReader(request.Body).ReadToEndAsync());
static Account Me(HttpContext ctx) => (Account)ctx.Items["user"];
static JObject With(object value, string name, JToken extra) { var json = JObject.FromObject(value); json[name] = extra; return json; }

// ── Sign-in ──────────────────────────────────────────────────────────────────────────────
app.MapPost("/auth/login", async (HttpRequest req) =>
{
    var body = await Body<JObject>(req);
    var email = (string)body["email"];
    if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty((string)body["password"]))
        return Problem(401, "Enter your email and password.");
    var account = store.AccountFor(email);
    return store.RequiresMfa(email) ? Json(new { challengeToken = store.Challenge(account) }) : Json(store.Issue(account));
});
app.MapPost("/auth/mfa/verify", async (HttpRequest req) =>
{
    var body = await Body<JObject>(req);
    var account = store.Redeem((string)body["challengeToken"]);
    return account == null || string.IsNullOrWhiteSpace((string)body["code"]) ? Problem(401, "The code was not accepted.") : Json(store.Issue(account));
});
app.MapPost("/auth/refresh", async (HttpRequest req) =>
{
    var account = store.Rotate((string)(await Body<JObject>(req))["refreshToken"]);
    return account == null ? Problem(401, "The session has ended.") : Json(store.Issue(account));
});
app.MapPost("/users/logout", async (HttpContext ctx) =>
{
    store.Revoke(ctx.Request.Headers.Authorization.ToString(), (string)(await Body<JObject>(ctx.Request))?["refreshToken"]);
    return Results.NoContent();
});
app.MapPost("/subscription/check", async (HttpRequest req) =>
{
    var request = await Body<CheckSubscriptionRequest>(req);
    return Json(new CheckSubscriptionResponse { HasValidSubscription = false, Message = "There is no active subscription for " + request.FeatureName + "." });
});

// ── Version probe and update feed ───────────────────────────────────────────────────────
app.MapGet("/version/latest", (string? surface) =>
{
    if (!string.Equals(surface, "revit", StringComparison.OrdinalIgnoreCase) && !string.Equals(surface, "navisworks", StringComparison.OrdinalIgnoreCase))
        return Problem(400, "Unknown surface.");
    var latest = config["LatestVersion"] ?? "1.0.0";
    return Results.Text($"<item><version>{latest}</version><url>http://localhost:5200/downloads/{surface}/{latest}</url><mandatory minVersion=\"{minClientVersion}\" /></item>", "application/xml");
});

// ── Images ──────────────────────────────────────────────────────────────────────────────
app.MapPost("/images/upload", async (HttpRequest req) =>
{
    var file = (await req.ReadFormAsync()).Files.FirstOrDefault();
    if (file == null) return Problem(400, "No image.");
    var id = store.SaveBlob(await ReadAll(file), file.ContentType);
    var url = $"{req.Scheme}://{req.Host}/images/{id}";
    return Json(new UploadImageResponse { ImageUrl = url, ResizedImageUrl = url });
});
app.MapGet("/images/{id}", (string id) => store.Blobs.TryGetValue(id, out var blob) ? Results.Bytes(blob.Bytes, blob.Type) : Results.NotFound());
static async Task<byte[]> ReadAll(IFormFile file) { using var ms = new MemoryStream(); await file.CopyToAsync(ms); return ms.ToArray(); }

// ── Assistant ───────────────────────────────────────────────────────────────────────────
app.MapPost("/ai/conversations/{sessionId}/turns", async (HttpContext ctx, string sessionId) =>
{
    var request = await Body<AssistantTurnRequest>(ctx.Request);
    var conversation = store.Conversation(Me(ctx), sessionId, ctx.Request.Headers["X-LorleVan-Surface"]);
    conversation.Add("User", request.Message);
    var turnId = Guid.NewGuid().ToString("N");
    await Sse(ctx, "turn_started", new { turnId });
    var tool = Store.ClientTools.FirstOrDefault(t => (request.Message ?? "").Contains(t, StringComparison.Ordinal));
    if (tool != null)
    {
        await Sse(ctx, "awaiting_client_tools", new AwaitingClientToolsPayload
        {
            TurnId = turnId,
            ToolCalls = new List<PendingToolCall> { new() { ToolCallId = "call-" + turnId, Name = tool, ArgumentsJson = "{}" } }
        });
        return;
    }
    await Reply(ctx, conversation, "You said: \"" + request.Message + "\"");
});
app.MapPost("/ai/conversations/{sessionId}/turns/{turnId}/tool-results", async (HttpContext ctx, string sessionId, string turnId) =>
{
    var results = await Body<List<ClientToolResult>>(ctx.Request);
    var conversation = store.Conversation(Me(ctx), sessionId, ctx.Request.Headers["X-LorleVan-Surface"]);
    await Reply(ctx, conversation, string.Join("\n", results.Select(r => (r.IsError ? "The tool failed: " : "The tool returned: ") + r.Content)));
});
static async Task Sse(HttpContext ctx, string name, object data)
{
    if (!ctx.Response.HasStarted) ctx.Response.ContentType = "text/event-stream";
    await ctx.Response.WriteAsync("event: " + name + "\ndata: " + JsonConvert.SerializeObject(data) + "\n\n");
    await ctx.Response.Body.FlushAsync();
}
static async Task Reply(HttpContext ctx, Conversation conversation, string text)
{
    conversation.Add("Assistant", text);
    await Sse(ctx, "text_delta", new { text });
    await Sse(ctx, "turn_completed", new TurnCompletedPayload { SessionId = conversation.Value.SessionId, ConversationTitle = conversation.Value.Title });
}
app.MapGet("/ai/conversations", (HttpContext ctx, string? sessionId, string? surface) =>
    Json(store.Conversations.Values
        .Where(c => c.Value.UserId == Me(ctx).Id && (string.IsNullOrEmpty(sessionId) || c.Value.SessionId == sessionId)
            && (string.IsNullOrEmpty(surface) || string.Equals(c.Surface, surface, StringComparison.OrdinalIgnoreCase)))
        .OrderByDescending(c => c.Pinned).ThenByDescending(c => c.Value.LastMessageTimestamp)
        .Select(c => With(c.Value, "pinned", c.Pinned))));
app.MapMethods("/ai/conversations/session", new[] { "PATCH", "DELETE" }, async (HttpContext ctx, string? sessionId) =>
{
    if (!store.Conversations.TryGetValue(sessionId ?? "", out var conversation) || conversation.Value.UserId != Me(ctx).Id) return Results.NotFound();
    if (ctx.Request.Method == "DELETE") { store.Conversations.TryRemove(sessionId, out _); return Results.NoContent(); }
    var change = await Body<JObject>(ctx.Request);
    if (change["title"] != null) conversation.Value.Title = (string)change["title"];
    if (change["pinned"] != null) conversation.Pinned = (bool)change["pinned"];
    return Results.NoContent();
});
app.MapPost("/ai/clash-cards/query", async (HttpContext ctx) =>
{
    var query = await Body<ClashCardQueryRequest>(ctx.Request);
    return store.Sets.TryGetValue(query.ClashSetId ?? "", out var set) ? Json(set.Query(query, Me(ctx))) : Problem(404, "No such clash set.");
});

// ── Saved inbox views ───────────────────────────────────────────────────────────────────
app.MapGet("/ai/inbox-views", (HttpContext ctx) => Json(new SavedInboxViewList { Views = store.Views.Values.Where(v => v.Owner == Me(ctx).Id).Select(v => v.View).OrderBy(v => v.CreatedAt).ToList() }));
app.MapPost("/ai/inbox-views", async (HttpContext ctx) =>
{
    var request = await Body<SaveInboxViewRequest>(ctx.Request);
    if (string.IsNullOrWhiteSpace(request.Name)) return Problem(400, "A view needs a name.");
    if (store.Views.Values.Any(v => v.Owner == Me(ctx).Id && string.Equals(v.View.Name, request.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
        return Problem(409, "A view with that name already exists.");
    var now = DateTimeOffset.UtcNow;
    var view = new SavedInboxView { Id = Guid.NewGuid().ToString("N"), Name = request.Name.Trim(), ClashSetId = request.ClashSetId, Filter = request.Filter ?? new JObject(), CreatedAt = now, UpdatedAt = now };
    store.Views[view.Id] = (Me(ctx).Id, view);
    return Json(view);
});
app.MapPut("/ai/inbox-views/{id}", async (HttpContext ctx, string id) =>
{
    if (!store.Views.TryGetValue(id, out var entry) || entry.Owner != Me(ctx).Id) return Problem(404, "No such view.");
    var request = await Body<SaveInboxViewRequest>(ctx.Request);
    if (!string.IsNullOrWhiteSpace(request.Name)) entry.View.Name = request.Name.Trim();
    if (request.Filter != null) entry.View.Filter = request.Filter;
    if (request.ClashSetId != null) entry.View.ClashSetId = request.ClashSetId;
    entry.View.UpdatedAt = DateTimeOffset.UtcNow;
    return Json(entry.View);
});
app.MapDelete("/ai/inbox-views/{id}", (HttpContext ctx, string id) =>
    store.Views.TryGetValue(id, out var entry) && entry.Owner == Me(ctx).Id && store.Views.TryRemove(id, out _) ? Results.NoContent() : Problem(404, "No such view."));

// ── Follow-ups ──────────────────────────────────────────────────────────────────────────
app.MapGet("/ai/followed-clashes", (HttpContext ctx) => Json(new FollowedClashList { Limit = Store.FollowLimit, Follows = store.FollowsOf(Me(ctx)).ToList() }));
app.MapMethods("/clash-sets/{setId}/clashes/{clashId}/follow", new[] { "POST", "DELETE" }, (HttpContext ctx, string setId, string clashId) =>
{
    if (!store.TryCard(setId, clashId, out var set, out var card)) return Problem(404, "No such clash.");
    var follows = store.FollowsOf(Me(ctx));
    var existing = follows.FirstOrDefault(f => f.ClashSetId == setId && f.ClashId == card.ClashId);
    if (ctx.Request.Method == "DELETE")
    {
        if (existing != null) follows.Remove(existing);
        return Json(new ClashFollowStateDto { ClashSetId = setId, ClashId = card.ClashId, Following = false });
    }
    if (existing == null)
    {
        if (follows.Count >= Store.FollowLimit) return Problem(409, "You follow as many clashes as you can. Unfollow one first.");
        follows.Add(existing = new FollowedClashDto { ClashSetId = setId, ClashId = card.ClashId, ClashNumber = card.ClashNumber, ClashSetName = set.Summary.Name, FollowedAt = DateTimeOffset.UtcNow });
    }
    return Json(new ClashFollowStateDto { ClashSetId = setId, ClashId = card.ClashId, Following = true, FollowedAt = existing.FollowedAt });
});
app.MapGet("/ai/followed-clashes/updates", (HttpContext ctx, DateTimeOffset? since) =>
{
    var follows = store.FollowsOf(Me(ctx)).ToList();
    var from = since ?? follows.Select(f => f.FollowedAt).DefaultIfEmpty(DateTimeOffset.UtcNow).Min();
    var clashes = follows
        .Select(f => (follow: f, changes: store.Changes.Where(c => c.SetId == f.ClashSetId && c.Card.ClashId == f.ClashId && c.At > from && c.At > f.FollowedAt).ToList()))
        .Where(x => x.changes.Count > 0)
        .Select(x => new FollowedClashUpdateDto
        {
            ClashSetId = x.follow.ClashSetId, ClashSetName = x.follow.ClashSetName, ClashId = x.follow.ClashId, ClashNumber = x.follow.ClashNumber,
            Title = x.changes[^1].Card.Title, ChangeCount = x.changes.Count, LastChangedAt = x.changes.Max(c => c.At),
            Fields = x.changes.Select(c => c.Field).Distinct().ToList()
        }).ToList();
    return Json(new FollowedClashUpdatesDto { Since = from, AsOf = DateTimeOffset.UtcNow, FollowedCount = follows.Count, ChangedCount = clashes.Count, ChangeCount = clashes.Sum(c => c.ChangeCount), Clashes = clashes });
});

// ── Clash sets, sources and model claims ────────────────────────────────────────────────
app.MapGet("/projects", () => Json(store.Projects));
app.MapGet("/clash-sets", () => Json(store.Sets.Values.Select(s => s.Summary)));
app.MapGet("/clash-sets/{setId}", (string setId) =>
    store.Sets.TryGetValue(setId, out var set) ? Json(With(set.Summary, "lastAnalysisFailedCount", 0)) : Problem(404, "No such clash set."));
app.MapGet("/clash-sets/{setId}/sources", (string setId) =>
    store.Sets.TryGetValue(setId, out var set) ? Json(new ClashSetModelSourcesResponse { ClashSetId = setId, Sources = set.Sources }) : Problem(404, "No such clash set."));
app.MapGet("/clash-sets/{setId}/model-claims", (HttpContext ctx, string setId, string? title, string? centralPath, string? cloudModelGuid) =>
{
    if (!store.Sets.TryGetValue(setId, out var set)) return Problem(404, "No such clash set.");
    var document = new ModelDocumentIdentity { Title = title, CentralPath = centralPath, CloudModelGuid = cloudModelGuid };
    var claim = set.Claims.FirstOrDefault(c => c.Key == Store.DocumentKey(document)).Value;
    var stem = Path.GetFileNameWithoutExtension(title ?? "");
    return Json(new ModelSourceClaimResolution
    {
        Claim = claim,
        Suggestions = claim != null ? new List<ClashSetModelSource>() : set.Sources.Where(s => stem.Length > 0 && (s.FileName ?? "").StartsWith(stem, StringComparison.OrdinalIgnoreCase)).ToList()
    });
});
app.MapPost("/clash-sets/{setId}/model-claims", async (HttpContext ctx, string setId) =>
{
    if (!store.Sets.TryGetValue(setId, out var set)) return Problem(404, "No such clash set.");
    var request = await Body<SaveModelSourceClaimRequest>(ctx.Request);
    if (request.Document == null || request.Document.IsEmpty || set.Sources.All(s => s.SourceId != request.SourceId)) return Problem(400, "Choose a source of this clash set.");
    var claim = new ModelSourceClaimMatch { SourceId = request.SourceId, MatchedBy = "claim", SourceKnown = true, UpdatedById = Me(ctx).Id, UpdatedAt = DateTimeOffset.UtcNow };
    set.Claims[Store.DocumentKey(request.Document)] = claim;
    return Json(new ModelSourceClaimResolution { Claim = claim });
});

// ── Coordination sessions ───────────────────────────────────────────────────────────────
app.MapGet("/clash-sets/{setId}/coordination-sessions", (string setId) => store.Sets.TryGetValue(setId, out var set) ? Json(set.Sessions) : Problem(404, "No such clash set."));
app.MapGet("/clash-sets/{setId}/coordination-sessions/{sessionId}", (string setId, string sessionId) =>
    store.Session(setId, sessionId) is { } s ? Json(s) : Problem(404, "No such session."));
app.MapPost("/clash-sets/{setId}/coordination-sessions/{sessionId}/clashes/{clashId}/reviewed", async (HttpContext ctx, string setId, string sessionId, string clashId) =>
{
    if (store.Session(setId, sessionId) is not { Status: "Live" } session || !store.TryCard(setId, clashId, out _, out var card)) return Problem(404, "No live session or clash.");
    var reviewed = (bool)(await Body<JObject>(ctx.Request))["reviewed"];
    session.ReviewedClashes.RemoveAll(r => r.ClashId == card.ClashId);
    if (reviewed) session.ReviewedClashes.Add(new SessionReviewedClashDto { ClashId = card.ClashId, ClashNumber = card.ClashNumber, ReviewedAt = DateTimeOffset.UtcNow, ReviewedByName = Me(ctx).Name, Source = Surface(ctx) });
    session.ReviewedCount = session.ReviewedClashes.Count;
    return Results.NoContent();
});
app.MapPost("/clash-sets/{setId}/coordination-sessions/{sessionId}/clashes/{clashId}/notes", async (HttpContext ctx, string setId, string sessionId, string clashId) =>
{
    if (store.Session(setId, sessionId) is not { Status: "Live" } session || !store.TryCard(setId, clashId, out _, out var card)) return Problem(404, "No live session or clash.");
    var body = await Body<JObject>(ctx.Request);
    var note = new SessionNoteDto { Id = Guid.NewGuid().ToString("N"), CreatedAt = DateTimeOffset.UtcNow, AuthorName = Me(ctx).Name, Source = Surface(ctx), ClashId = card.ClashId, ClashNumber = card.ClashNumber, Text = (string)body["text"], AttachmentIds = body["attachmentIds"]?.ToObject<List<string>>() ?? new() };
    session.ClashNotes.Add(note);
    session.NoteCount = session.ClashNotes.Count + session.GeneralNotes.Count;
    return Json(note);
});
app.MapPost("/clash-sets/{setId}/coordination-sessions/{sessionId}/attachments", async (HttpContext ctx, string setId, string sessionId) =>
{
    if (store.Session(setId, sessionId) is not { Status: "Live" }) return Problem(404, "No live session.");
    var file = (await ctx.Request.ReadFormAsync()).Files.FirstOrDefault();
    return file == null ? Problem(400, "No file.") : Json(new { id = store.SaveBlob(await ReadAll(file), file.ContentType) });
});
app.MapPost("/clash-sets/{setId}/coordination-sessions/{sessionId}/end", (HttpContext ctx, string setId, string sessionId) =>
{
    if (store.Session(setId, sessionId) is not { Status: "Live" } session) return Problem(404, "No live session.");
    session.Status = "Ended";
    session.EndedAt = DateTimeOffset.UtcNow;
    session.EndedByName = Me(ctx).Name;
    session.EndedSource = Surface(ctx);
    session.SummaryStatus = "Completed";
    session.AiSummary = new SessionAiSummaryDto { Text = Store.Minutes(session) };
    store.Sets[setId].Presenting = null;
    return Results.NoContent();
});
app.MapGet("/organizations/{id}", (string id) => Json(new { id, autoMarkReviewedDuringSession = true }));
static string Surface(HttpContext ctx) => ctx.Request.Headers["X-LorleVan-Surface"].ToString();

// ── Presenting ──────────────────────────────────────────────────────────────────────────
app.MapGet("/clash-sets/{setId}/coordination-sessions/{sessionId}/presenting", (HttpContext ctx, string setId, string sessionId) =>
{
    if (store.Session(setId, sessionId) is not { } session) return Problem(404, "No such session.");
    var state = store.Presenting(setId, session, Me(ctx));
    var etag = "\"" + state.Revision + "-" + state.PresentedByYou + "\"";
    if (ctx.Request.Headers.IfNoneMatch.ToString() == etag) return Results.StatusCode(304);
    ctx.Response.Headers.ETag = etag;
    return Json(state);
});
app.MapPut("/clash-sets/{setId}/coordination-sessions/{sessionId}/presenting", async (HttpContext ctx, string setId, string sessionId) =>
{
    if (store.Session(setId, sessionId) is not { Status: "Live" } session) return Problem(409, "The session is not live.");
    var request = await Body<SetSessionPresentingRequest>(ctx.Request);
    var set = store.Sets[setId];
    if (request.ClashGuid == null && request.ClashId == null) set.Presenting = null;
    else if (!store.TryCard(setId, request.ClashGuid ?? request.ClashId, out _, out var card)) return Problem(404, "No such clash.");
    else set.Presenting = new SessionPresentingClash { ClashId = card.ClashId, ClashGuid = card.ClashGuid, ClashNumber = card.ClashNumber, ClashTitle = card.Title, PresenterId = Me(ctx).Id, PresenterName = Me(ctx).Name, Surface = Surface(ctx), SetAt = DateTimeOffset.UtcNow };
    set.PresentingRevision++;
    return Json(store.Presenting(setId, session, Me(ctx)));
});

// ── Clash edits ─────────────────────────────────────────────────────────────────────────
app.MapPatch("/clash-sets/{setId}/clashes/{clashId}", async (HttpContext ctx, string setId, string clashId) =>
{
    if (!store.TryCard(setId, clashId, out _, out var card)) return Problem(404, "No such clash.");
    var update = await Body<IxlaZo.Shared.UpdateNavClashDto>(ctx.Request);
    if (update.ClashTitle != null) { store.Change(ctx, setId, card, "title", card.Title, update.ClashTitle); card.Title = update.ClashTitle; card.TitleEdited = true; }
    if (update.Status != null) { store.Change(ctx, setId, card, "status", card.Status, update.Status.ToString()); card.Status = update.Status.ToString(); }
    return Json(new { id = card.ClashId, guid = card.ClashGuid, clashTitle = card.Title, status = card.Status });
});
app.MapPatch("/clash-sets/{setId}/clashes/{clashId}/workflow", async (HttpContext ctx, string setId, string clashId) =>
{
    if (!store.TryCard(setId, clashId, out var set, out var card)) return Problem(404, "No such clash.");
    var error = set.ApplyWorkflow(ctx, store, card, await Body<JObject>(ctx.Request));
    return error != null ? Problem(400, error) : Json(Store.Workflow(card));
});
app.MapPost("/clash-sets/{setId}/clashes/bulk-workflow", async (HttpContext ctx, string setId) =>
{
    if (!store.Sets.TryGetValue(setId, out var set)) return Problem(404, "No such clash set.");
    var body = await Body<JObject>(ctx.Request);
    var field = (string)body["field"];
    var change = field switch
    {
        "status" => new JObject { ["recommendedStatusId"] = body["optionId"] },
        "priority" => new JObject { ["recommendedPriorityId"] = body["optionId"] },
        "contact" => new JObject { ["recommendedContactId"] = body["optionId"] },
        _ => null
    };
    if (change == null) return Problem(400, "Unknown field " + field + ".");
    var updated = new List<string>();
    var failed = new List<object>();
    foreach (var id in body["clashIds"]?.ToObject<List<string>>() ?? new())
    {
        if (store.TryCard(setId, id, out _, out var card) && set.ApplyWorkflow(ctx, store, card, change) == null) updated.Add(card.ClashId);
        else failed.Add(new { clashId = id });
    }
    return Json(new { updated, failed });
});
app.MapPost("/clash-sets/{setId}/clashes/{clashId}/analysis-lock/toggle", (HttpContext ctx, string setId, string clashId) =>
{
    if (!store.TryCard(setId, clashId, out _, out var card)) return Problem(404, "No such clash.");
    store.Change(ctx, setId, card, "userModified", card.UserModified.ToString(), (!card.UserModified).ToString());
    card.UserModified = !card.UserModified;
    return Json(new { userModified = card.UserModified });
});
app.MapPut("/clash-sets/{setId}/clashes/{clashId}/closed", async (HttpContext ctx, string setId, string clashId) =>
{
    if (!store.TryCard(setId, clashId, out _, out var card)) return Problem(404, "No such clash.");
    var closed = (bool)(await Body<JObject>(ctx.Request))["closed"];
    store.Change(ctx, setId, card, "isClosed", card.IsClosed.ToString(), closed.ToString());
    card.IsClosed = closed;
    return Json(new { isClosed = closed });
});
app.MapPost("/clash-sets/{setId}/clashes/{clashId}/comments", async (HttpContext ctx, string setId, string clashId) =>
{
    if (!store.TryCard(setId, clashId, out _, out var card)) return Problem(404, "No such clash.");
    var text = (string)(await Body<JObject>(ctx.Request))["text"];
    if (string.IsNullOrWhiteSpace(text)) return Problem(400, "A comment needs text.");
    var comment = new CommentDto { AuthorName = Me(ctx).Name, Text = text, CreatedAt = DateTimeOffset.UtcNow };
    (card.Comments ??= new()).Add(comment);
    card.CommentCount = card.Comments.Count;
    store.Change(ctx, setId, card, "comment", null, text);
    return Json(comment);
});
app.MapPost("/clash-sets/{setId}/clashes/{clashId}/ai-rename", (HttpContext ctx, string setId, string clashId) =>
{
    if (!store.TryCard(setId, clashId, out _, out var card)) return Problem(404, "No such clash.");
    var title = Store.TitleFor(card.ElementA?.Category, card.ElementB?.Category, card.Level, card.GridCell);
    store.Change(ctx, setId, card, "title", card.Title, title);
    card.Title = title;
    return Json(new { title });
});
app.MapPost("/clash-errors/analyze", async (HttpRequest req) =>
{
    var body = await Body<JObject>(req);
    var clash = body["ClashSetId"]?.ToObject<ClashModel>();
    var items = clash?.ClashModelItems ?? new List<ClashModelItem>();
    if (items.Count == 0) return Problem(400, "The clash has no elements.");
    var title = Store.TitleFor(items[0].Category, items.Count > 1 ? items[1].Category : null, null, clash.GridLocation);
    if ((bool?)body["includeClashTestName"] == true && !string.IsNullOrWhiteSpace((string)body["clashTestName"])) title = body["clashTestName"] + " - " + title;
    return Json(new { title });
});
// Viewpoint images come with publishing, which the stand-in does not do, so no clash has one.
app.MapGet("/clash-sets/{setId}/clashes/{clashId}/viewpoint", (string setId, string clashId) => Results.NotFound());
app.MapPost("/clash-sets/{setId}/clashes/{clashId}/attachments", async (HttpContext ctx, string setId, string clashId) =>
{
    if (!store.TryCard(setId, clashId, out _, out var card)) return Problem(404, "No such clash.");
    var form = await ctx.Request.ReadFormAsync();
    var file = form.Files.FirstOrDefault();
    if (file == null) return Problem(400, "No file.");
    var attachment = new CardAttachmentDto { Id = store.SaveBlob(await ReadAll(file), file.ContentType), Kind = form["kind"], Caption = form["caption"], UploadedByName = Me(ctx).Name, UploadedAt = DateTimeOffset.UtcNow };
    (card.Attachments ??= new()).Add(attachment);
    return Json(new { id = attachment.Id });
});
app.MapGet("/clash-sets/{setId}/clashes/{clashId}/attachments/{id}", (string setId, string clashId, string id) =>
    store.TryCard(setId, clashId, out _, out var card) && card.Attachments?.Any(a => a.Id == id) == true ? Results.Bytes(store.Blobs[id].Bytes, store.Blobs[id].Type) : Results.NotFound());

// ── Exports and reports ─────────────────────────────────────────────────────────────────
var syncExportLimit = int.Parse(config["SyncExportLimit"] ?? "500");
app.MapPost("/clash-sets/{setId}/export", async (HttpContext ctx, string setId) =>
{
    if (!store.Sets.TryGetValue(setId, out var set)) return Problem(404, "No such clash set.");
    var request = await Body<ClashExportRequestDto>(ctx.Request);
    var rows = set.ExportRows(request);
    if (rows.Count > syncExportLimit)
        return Json(new ClashExportSyncTooLargeResponseDto { RowCount = rows.Count, SyncLimit = syncExportLimit, SuggestAsync = true, Message = "Too many clashes to export at once." }, 413);
    return File(Store.Csv(rows), "text/csv", Store.ExportName(set, request));
});
app.MapPost("/clash-sets/{setId}/export-jobs", async (HttpContext ctx, string setId) =>
{
    if (!store.Sets.TryGetValue(setId, out var set)) return Problem(404, "No such clash set.");
    var request = await Body<ClashExportRequestDto>(ctx.Request);
    var rows = set.ExportRows(request);
    return Json(store.Job(Store.Csv(rows), "text/csv", Store.ExportName(set, request), rows.Count));
});
app.MapPost("/clash-sets/{setId}/coordination-sessions/{sessionId}/report", async (HttpContext ctx, string setId, string sessionId) =>
{
    if (store.Session(setId, sessionId) is not { } session) return Problem(404, "No such session.");
    var detail = (bool?)(await Body<JObject>(ctx.Request))["includeClashDetail"] == true;
    var report = Encoding.UTF8.GetBytes(Store.Minutes(session) + (detail ? "\n" + string.Join("\n", session.ClashNotes.Select(n => "#" + n.ClashNumber + ": " + n.Text)) : ""));
    // A report with clash detail renders as a job; the short one comes back at once.
    return detail ? Json(store.Job(report, "application/pdf", "session-report.pdf", session.ClashNotes.Count), 202) : File(report, "application/pdf", "session-report.pdf");
});
app.MapGet("/clash-sets/{setId}/{kind}-jobs/{jobId}", (string setId, string kind, string jobId) => store.Jobs.TryGetValue(jobId, out var job) ? Json(job.Status) : Problem(404, "No such job."));
app.MapGet("/clash-sets/{setId}/{kind}-jobs/{jobId}/download", (string setId, string kind, string jobId) =>
    store.Jobs.TryGetValue(jobId, out var job) ? File(job.Bytes, job.Type, job.Status.FileName) : Problem(404, "No such job."));
static IResult File(byte[] bytes, string type, string name) => Results.File(bytes, type, name);

// ── Cloud matrix assignment and analysis ────────────────────────────────────────────────
app.MapGet("/clashsets/{setId}/matrix-assignment", (string setId) => store.Sets.TryGetValue(setId, out var set) ? Json(set.MatrixAssignment()) : Problem(404, "No such clash set."));
app.MapPost("/clashsets/matrix-assignment/validate", async (HttpRequest req) =>
{
    var matrixId = (string)(await Body<JObject>(req))["matrixId"];
    // The default choice has nothing to check, so its reply carries no verdict.
    return Json(new { protocolVersion = 1, valid = matrixId == null ? (bool?)null : Store.Matrices.ContainsKey(matrixId) });
});
app.MapMethods("/clashsets/{setId}/matrix/{matrixId?}", new[] { "PUT", "DELETE" }, (HttpContext ctx, string setId, string? matrixId) =>
{
    if (!store.Sets.TryGetValue(setId, out var set)) return Problem(404, "No such clash set.");
    if (ctx.Request.Headers["X-LorleVan-Matrix-Revision"] != set.MatrixRevision.ToString()) return Problem(412, "The matrix assignment changed since you read it.");
    if (matrixId != null && !Store.Matrices.ContainsKey(matrixId)) return Problem(404, "No such matrix.");
    set.Summary.ClashPriorityAssignmentMatrixId = matrixId;
    set.Summary.MatrixName = matrixId == null ? null : Store.Matrices[matrixId];
    set.Summary.MatrixAssignmentMode = matrixId == null ? MatrixAssignmentMode.ProfileDefault : MatrixAssignmentMode.Explicit;
    set.MatrixRevision++;
    return Json(set.MatrixAssignment());
});
app.MapPost("/clashsets/{setId}/analyze", (HttpContext ctx, string setId) =>
{
    if (!store.Sets.TryGetValue(setId, out var set)) return Problem(404, "No such clash set.");
    if (ctx.Request.Headers["X-LorleVan-Matrix-Revision"] != set.MatrixRevision.ToString()) return Problem(409, "The matrix assignment changed. Review it before analysing.");
    var key = ctx.Request.Headers["X-LorleVan-Analysis-Request-Key"].ToString();
    if (key.Length > 0 && set.AnalysisKey == key) return Json(new { jobId = set.AnalysisJobId, status = "AlreadyAccepted" });
    set.AnalysisKey = key;
    set.AnalysisJobId = Guid.NewGuid().ToString("N");
    // The stand-in analyses at once: every clash takes its rule's values.
    set.Summary.AnalysisStatus = "Completed";
    set.Summary.AnalysisCompletionDate = DateTime.UtcNow;
    return Json(new { jobId = set.AnalysisJobId, status = "Queued" });
});

// ── Model-source mappings ───────────────────────────────────────────────────────────────
app.MapGet("/model-source-mappings/capabilities", () => Json(new { explicitAssignments = true, requiresETag = true, schemaVersion = 1 }));
app.MapGet("/model-source-mappings", (HttpContext ctx, string projectId, string federationIdentity) =>
{
    if (!store.Mappings.TryGetValue(projectId + "|" + federationIdentity, out var set)) return Problem(404, "No mappings are saved for this federation yet.");
    ctx.Response.Headers.ETag = Store.MappingTag(set);
    return Json(set);
});
app.MapPut("/model-source-mappings", async (HttpContext ctx, string projectId, string federationIdentity) =>
{
    var request = await Body<SaveModelSourceMappingsRequest>(ctx.Request);
    var exists = store.Mappings.TryGetValue(projectId + "|" + federationIdentity, out var set);
    if (exists && ctx.Request.Headers.IfMatch.ToString() != Store.MappingTag(set)) return Problem(412, "Shared mappings changed since you loaded them.");
    if (request.ExpectedRevision != (exists ? set.Revision : 0)) return Problem(409, "Shared mappings are at another revision.");
    var diagnostics = ModelSourceMappingSemantics.ValidateDefinition(request.SchemaVersion, request.Sources);
    if (diagnostics.Count > 0) return Problem(400, diagnostics[0].Message);
    set ??= store.Mappings[projectId + "|" + federationIdentity] = new ModelSourceMappingSet
    {
        Id = ModelSourceMappingSemantics.CreateDocumentId("org-1", projectId, federationIdentity), OrganizationId = "org-1", ProjectId = projectId,
        FederationIdentity = federationIdentity, Revision = 0, CreatedAt = DateTimeOffset.UtcNow, CreatedById = Me(ctx).Id
    };
    set.Sources = request.Sources;
    set.Revision++;
    set.UpdatedAt = DateTimeOffset.UtcNow;
    set.UpdatedById = Me(ctx).Id;
    ctx.Response.Headers.ETag = Store.MappingTag(set);
    return Json(set);
});
app.MapPost("/model-source-mappings/validate", async (HttpRequest req) =>
{
    var request = await Body<ValidateModelSourceMappingsRequest>(req);
    return Json(ModelSourceMappingSemantics.ValidateEvidence(request.Sources, request.Elements, request.ScopeComplete));
});

// ── Context library ─────────────────────────────────────────────────────────────────────
app.MapGet("/context-models/capabilities", () => Json(new ContextLibraryCapabilities()));
app.MapGet("/context-models", () => Json(store.Assets.Values.ToList()));
app.MapGet("/context-models/{assetId}/usage", (string assetId) =>
    store.Assets.TryGetValue(assetId, out var asset)
        ? Json(new ContextLibraryUsage { AssetId = assetId, AssetRevision = asset.Revision, UsageRevision = store.UsageRevision(assetId), ClashSets = store.Sets.Values.Select(s => new ContextLibraryUsageSet { IsAttached = s.ContextAssets.Contains(assetId) }).ToList() })
        : Problem(404, "No such context model."));
app.MapPost("/context-models/native/reserve", () =>
{
    var asset = new ContextLibraryAsset { Id = Guid.NewGuid().ToString("N"), Revision = "0", Capabilities = new ContextLibraryAssetCapabilities { CanReplaceNative = true } };
    store.Assets[asset.Id] = asset;
    var upload = new Upload { State = new NativeContextUploadState { AssetId = asset.Id, Version = 1, RequestId = Guid.NewGuid().ToString("N") } };
    store.Uploads[upload.State.RequestId] = upload;
    return Json(upload.State);
});
app.MapGet("/context-models/{assetId}/native/{version:int}/status", (string assetId, int version, string? requestId) =>
    store.Upload(assetId, version, requestId) is { } upload ? Json(With(upload.State, "acceptedTiles", new JArray(upload.Tiles.Keys))) : Problem(404, "No such upload."));
app.MapPut("/context-models/{assetId}/native/{version:int}/tiles/{key}", async (HttpContext ctx, string assetId, int version, string key, string? requestId) =>
{
    if (store.Upload(assetId, version, requestId) is not { Finalized: false } upload) return Problem(404, "No open upload.");
    using var ms = new MemoryStream();
    await ctx.Request.Body.CopyToAsync(ms);
    upload.Tiles[key] = ms.ToArray();
    return Results.NoContent();
});
app.MapPost("/context-models/{assetId}/native/{version:int}/{action}", async (HttpContext ctx, string assetId, int version, string action) =>
{
    if (store.Upload(assetId, version, (string)(await Body<JObject>(ctx.Request))["requestId"]) is not { } upload) return Problem(404, "No such upload.");
    if (action == "cancel") { store.Uploads.TryRemove(upload.State.RequestId, out _); return Results.NoContent(); }
    if (action != "finalize" || upload.Tiles.Count == 0) return Problem(409, "Upload every tile before finalizing.");
    upload.Finalized = true;
    var asset = store.Assets[assetId];
    asset.ActiveVersion = version;
    asset.Revision = Guid.NewGuid().ToString("N");
    return Json(upload.State);
});
app.MapGet("/clash-sets/{setId}/context-assets", (string setId) =>
    store.Sets.TryGetValue(setId, out var set) ? Json(set.ContextAssets.Select(id => store.Assets[id])) : Problem(404, "No such clash set."));
app.MapPost("/clash-sets/{setId}/context-assets", async (HttpContext ctx, string setId) =>
{
    var assetId = (string)(await Body<JObject>(ctx.Request))["assetId"];
    if (!store.Sets.TryGetValue(setId, out var set) || !store.Assets.ContainsKey(assetId ?? "")) return Problem(404, "No such clash set or context model.");
    if (!set.ContextAssets.Contains(assetId)) set.ContextAssets.Add(assetId);
    return Json(new { assetId, attached = true });
});
app.MapDelete("/clash-sets/{setId}/context-assets/{assetId}", (string setId, string assetId) =>
    store.Sets.TryGetValue(setId, out var set) && set.ContextAssets.Remove(assetId) ? Results.NoContent() : Problem(404, "Not attached."));
app.MapGet("/clash-sets/{setId}/context-manifest", (HttpContext ctx, string setId) =>
{
    if (!store.Sets.TryGetValue(setId, out var set)) return Problem(404, "No such clash set.");
    ctx.Response.Headers["X-Context-Manifest-Revision"] = set.LegacyContextRevision.ToString();
    return Json(new { tiles = set.LegacyContextTiles });
});
app.MapPost("/clash-sets/{setId}/context-manifest/clear", async (HttpContext ctx, string setId) =>
{
    if (!store.Sets.TryGetValue(setId, out var set)) return Problem(404, "No such clash set.");
    if ((string)(await Body<JObject>(ctx.Request))["manifestRevision"] != set.LegacyContextRevision.ToString()) return Problem(412, "The legacy context changed since you read it.");
    set.LegacyContextTiles.Clear();
    set.LegacyContextRevision++;
    return Json(new { cleared = true });
});

app.Run();

/// <summary>A signed-in account, made on first sign-in.</summary>
sealed record Account(string Id, string Email, string Name);

sealed class Conversation
{
    public AIConversation Value { get; init; }
    public string Surface { get; init; }
    public bool Pinned { get; set; }

    public void Add(string sender, string text)
    {
        Value.Messages.Add(new Message { Sender = sender, Content = text, Timestamp = DateTime.UtcNow });
        Value.LastMessageTimestamp = DateTime.UtcNow;
        if (string.IsNullOrEmpty(Value.Title) && sender == "User") Value.Title = text.Length > 60 ? text[..60] : text;
    }
}

sealed class Upload
{
    public NativeContextUploadState State { get; init; }
    public ConcurrentDictionary<string, byte[]> Tiles { get; } = new();
    public bool Finalized { get; set; }
}

sealed record Job(ClashExportJobResponseDto Status, byte[] Bytes, string Type);

sealed record Change(string SetId, ClashCardDto Card, string Field, DateTimeOffset At);

/// <summary>One published clash set: its summary, cards, sources, sessions and settings.</summary>
sealed class ClashSet
{
    public ClashSetSummaryDto Summary { get; init; }
    public List<ClashCardDto> Cards { get; } = new();
    public List<ClashSetModelSource> Sources { get; } = new();
    public Dictionary<string, ModelSourceClaimMatch> Claims { get; } = new();
    public List<CoordinationSessionDto> Sessions { get; } = new();
    public WorkflowOptionsDto Options { get; init; }
    public SessionPresentingClash Presenting { get; set; }
    public long PresentingRevision { get; set; }
    public int MatrixRevision { get; set; } = 1;
    public string AnalysisKey { get; set; }
    public string AnalysisJobId { get; set; }
    public List<string> ContextAssets { get; } = new();
    public List<string> LegacyContextTiles { get; } = new() { "s0" };
    public int LegacyContextRevision { get; set; } = 1;

    public object MatrixAssignment() => new
    {
        protocolVersion = 1, matrixId = Summary.ClashPriorityAssignmentMatrixId, assignmentMode = Summary.MatrixAssignmentMode.ToString(),
        revision = MatrixRevision.ToString(), analysisJobId = AnalysisJobId, analysisStatus = Summary.AnalysisStatus
    };

    public ClashPreviewPayload Query(ClashCardQueryRequest query, Account me)
    {
        IEnumerable<ClashCardDto> cards = Cards;
        if (query.ClashGuids is { Count: > 0 } guids) cards = cards.Where(c => guids.Contains(c.ClashGuid, StringComparer.OrdinalIgnoreCase) || guids.Contains(c.ClashId, StringComparer.OrdinalIgnoreCase));
        if (query.SourceIdentities is { Count: > 0 } sources)
            cards = cards.Where(c => sources.Contains(c.ElementA?.SourceIdentity, StringComparer.OrdinalIgnoreCase) || sources.Contains(c.ElementB?.SourceIdentity, StringComparer.OrdinalIgnoreCase));
        if (query.AssignedToMe) cards = cards.Where(c => c.RecommendedContact?.Id == me.Id);
        if (query.ChangedSince is { } since) cards = cards.Where(c => c.LastChange != null && c.LastChange.At > since);
        if (query.ElementRefs is { Count: > 0 } refs)
        {
            bool Has(ElementSummaryDto e) => e != null && refs.Any(r => string.Equals(r.SourceIdentity, e.SourceIdentity, StringComparison.OrdinalIgnoreCase) && r.ElementId == e.ElementId);
            cards = query.ElementRefsMatch == ClashCardQueryRequest.MatchBetween ? cards.Where(c => Has(c.ElementA) && Has(c.ElementB)) : cards.Where(c => Has(c.ElementA) || Has(c.ElementB));
        }
        var f = query.Filters ?? new Dictionary<string, JToken>();
        if (f.TryGetValue("isClosed", out var closed)) cards = cards.Where(c => c.IsClosed == (bool)closed);
        if (f.TryGetValue("statuses", out var statuses)) cards = cards.Where(c => statuses.Values<string>().Contains(c.RecommendedStatus?.Name ?? c.Status, StringComparer.OrdinalIgnoreCase));
        if (f.TryGetValue("priorities", out var priorities)) cards = cards.Where(c => priorities.Values<string>().Contains(c.RecommendedPriority?.Name ?? c.Priority, StringComparer.OrdinalIgnoreCase));
        if (f.TryGetValue("tags", out var tags)) cards = cards.Where(c => c.Tags != null && tags.Values<string>().Any(t => c.Tags.Contains(t, StringComparer.OrdinalIgnoreCase)));
        if (f.TryGetValue("keyword", out var keyword) && !string.IsNullOrWhiteSpace((string)keyword))
        {
            var k = ((string)keyword).Trim();
            cards = k.StartsWith('#') && int.TryParse(k[1..], out var n) ? cards.Where(c => c.ClashNumber == n) : cards.Where(c => (c.Title ?? "").Contains(k, StringComparison.OrdinalIgnoreCase));
        }
        if (f.TryGetValue("advancedFilter", out var advanced) && advanced is JObject group) cards = cards.Where(c => Matches(group, c));
        var all = cards.ToList();
        var pageSize = Math.Clamp(query.PageSize ?? 10, 1, ClashCardQueryRequest.MaxPageSize);
        var page = Math.Max(1, query.Page ?? 1);
        return new ClashPreviewPayload
        {
            TotalCount = all.Count, Page = page, PageSize = pageSize, ResolvedClashSetId = Summary.Id, WorkflowOptions = Options, AsOf = DateTimeOffset.UtcNow,
            FilterJson = JsonConvert.SerializeObject(query), Cards = all.Skip((page - 1) * pageSize).Take(pageSize).ToList()
        };
    }

    /// <summary>An advanced filter group: ClashNumber conditions joined by And or Or, with nested groups.</summary>
    private static bool Matches(JObject group, ClashCardDto card)
    {
        var results = (group["conditions"] as JArray ?? new JArray()).OfType<JObject>().Select(c => (string)c["field"] != "ClashNumber" || (string)c["operator"] switch
        {
            "Equals" => (string)c["value"] == card.ClashNumber?.ToString(),
            "InList" => c["values"]?.Values<string>().Contains(card.ClashNumber?.ToString()) == true,
            _ => true
        }).Concat((group["groups"] as JArray ?? new JArray()).OfType<JObject>().Select(g => Matches(g, card))).ToList();
        return results.Count == 0 || (string.Equals((string)group["logic"], "Or", StringComparison.OrdinalIgnoreCase) ? results.Any(r => r) : results.All(r => r));
    }

    /// <summary>Applies workflow fields to a card; an error text when an id is not one of the set's options.</summary>
    public string ApplyWorkflow(HttpContext ctx, Store store, ClashCardDto card, JObject change)
    {
        WorkflowOptionDto Pick(List<WorkflowOptionDto> options, string id) => options.FirstOrDefault(o => o.Id == id);
        if (change["recommendedStatusId"] is { } s)
        {
            var option = Pick(Options.Statuses, (string)s);
            if (option == null) return "Unknown status.";
            store.Change(ctx, Summary.Id, card, "status", card.RecommendedStatus?.Name, option.Name);
            card.RecommendedStatus = option;
            card.Status = option.Name;
        }
        if (change["recommendedPriorityId"] is { } p)
        {
            var option = Pick(Options.Priorities, (string)p);
            if (option == null) return "Unknown priority.";
            store.Change(ctx, Summary.Id, card, "priority", card.RecommendedPriority?.Name, option.Name);
            card.RecommendedPriority = option;
            card.Priority = option.Name;
        }
        if (change["recommendedContactId"] is { } id)
        {
            var contact = Options.Contacts.FirstOrDefault(o => o.Id == (string)id) ?? new ContactOptionDto { Id = (string)id, Name = (string)change["recommendedContactName"], Email = (string)change["recommendedContactEmail"] };
            store.Change(ctx, Summary.Id, card, "contact", card.RecommendedContact?.Name, contact.Name);
            card.RecommendedContact = contact;
        }
        if (change["dueDate"] is { Type: not JTokenType.Null } due)
        {
            store.Change(ctx, Summary.Id, card, "dueDate", card.DueDate?.ToString("o"), due.ToObject<DateTimeOffset>().ToString("o"));
            card.DueDate = due.ToObject<DateTimeOffset>();
        }
        if ((bool?)change["clearMatchedRule"] == true)
        {
            store.Change(ctx, Summary.Id, card, "rule", card.MatchedRule, null);
            card.MatchedRule = card.MatchedRuleId = null;
        }
        else if (change["matchedRuleId"] is { Type: JTokenType.String } ruleId)
        {
            var rule = Options.Rules.FirstOrDefault(r => r.Id == (string)ruleId);
            if (rule == null) return "Unknown rule.";
            store.Change(ctx, Summary.Id, card, "rule", card.MatchedRule, rule.Label);
            card.MatchedRule = rule.Label;
            card.MatchedRuleId = rule.Id;
            // A rule sets the classification; its due date counts from today.
            card.RecommendedStatus = rule.DefaultStatus;
            card.RecommendedPriority = rule.DefaultPriority;
            card.RecommendedContact = rule.Contact;
            card.DueDate = rule.DueDays is int days ? DateTimeOffset.UtcNow.Date.AddDays(days) : null;
            card.MatchedRuleOverrideFields = new List<string>();
        }
        return null;
    }

    public List<ClashCardDto> ExportRows(ClashExportRequestDto request) =>
        request.Scope == "selected" ? Cards.Where(c => request.SelectedIds.Contains(c.ClashId) || request.SelectedIds.Contains(c.ClashGuid)).ToList() : Cards;
}

/// <summary>Everything the stand-in knows, in memory, seeded with one project and one published clash set.</summary>
sealed class Store
{
    public const int FollowLimit = 50;
    /// <summary>The client tools the program registers; a message naming one gets a call of it.</summary>
    public static readonly string[] ClientTools =
    {
        "refresh_clash_cards", "export_clashes", "export_session_report",
        "get_selection", "find_elements", "select_elements", "get_element_properties", "get_model_context",
        "get_active_clash", "show_clash", "verify_clash", "capture_view",
    };
    public static readonly Dictionary<string, string> Matrices = new() { ["m-1"] = "Standard MEP matrix", ["m-2"] = "Structure first" };

    private readonly IConfiguration _config;
    private readonly byte[] _signingKey = RandomNumberGenerator.GetBytes(32);
    private readonly ConcurrentDictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Account> _refreshTokens = new();
    private readonly ConcurrentDictionary<string, Account> _challenges = new();
    private readonly ConcurrentDictionary<string, byte> _revoked = new();
    private readonly ConcurrentDictionary<string, List<FollowedClashDto>> _follows = new();

    public List<ProjectDetailDto> Projects { get; } = new() { new() { Id = "p-1", Name = "Harbour Tower" } };
    public ConcurrentDictionary<string, ClashSet> Sets { get; } = new();
    public ConcurrentDictionary<string, Conversation> Conversations { get; } = new();
    public ConcurrentDictionary<string, (string Owner, SavedInboxView View)> Views { get; } = new();
    public ConcurrentDictionary<string, (byte[] Bytes, string Type)> Blobs { get; } = new();
    public ConcurrentDictionary<string, Job> Jobs { get; } = new();
    public ConcurrentDictionary<string, ContextLibraryAsset> Assets { get; } = new();
    public ConcurrentDictionary<string, Upload> Uploads { get; } = new();
    public ConcurrentDictionary<string, ModelSourceMappingSet> Mappings { get; } = new();
    public List<Change> Changes { get; } = new();

    public Store(IConfiguration config)
    {
        _config = config;
        Seed();
    }

    // ── Accounts and tokens ──
    public Account AccountFor(string email) =>
        _accounts.GetOrAdd(email.Trim(), e => new Account("u-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(e.ToLowerInvariant())))[..12].ToLowerInvariant(), e, e.Split('@')[0]));

    public bool RequiresMfa(string email) =>
        (_config["MfaEmails"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Contains(email.Trim(), StringComparer.OrdinalIgnoreCase);

    public string Challenge(Account account) { var token = Guid.NewGuid().ToString("N"); _challenges[token] = account; return token; }

    public Account Redeem(string challenge) => challenge != null && _challenges.TryRemove(challenge, out var account) ? account : null;

    /// <summary>The refresh token is single use: presenting it ends it.</summary>
    public Account Rotate(string refreshToken) => refreshToken != null && _refreshTokens.TryRemove(refreshToken, out var account) ? account : null;

    public LoginResponseDto Issue(Account account)
    {
        var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        _refreshTokens[refresh] = account;
        var expires = DateTimeOffset.UtcNow.AddSeconds(int.Parse(_config["AccessTokenSeconds"] ?? "900"));
        string Part(object o) => Base64Url(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(o)));
        var unsigned = Part(new { alg = "HS256", typ = "JWT" }) + "." + Part(new { sub = account.Id, email = account.Email, org = "org-1", jti = Guid.NewGuid().ToString("N"), exp = expires.ToUnixTimeSeconds() });
        return new LoginResponseDto
        {
            AccessToken = unsigned + "." + Base64Url(HMACSHA256.HashData(_signingKey, Encoding.ASCII.GetBytes(unsigned))),
            RefreshToken = refresh, UserId = account.Id, FullName = account.Name, ClashDataLimit = 10000, ClashDataCount = Sets.Values.Sum(s => s.Cards.Count)
        };
    }

    /// <summary>The account of a valid, unexpired, unrevoked bearer token; null otherwise.</summary>
    public Account Authenticate(string authorization)
    {
        if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        var token = authorization[7..].Trim();
        var parts = token.Split('.');
        if (parts.Length != 3 || _revoked.ContainsKey(token)) return null;
        var expected = Base64Url(HMACSHA256.HashData(_signingKey, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1])));
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(parts[2]))) return null;
        var claims = JObject.Parse(Encoding.UTF8.GetString(LorleVan.Shared.Entitlement.Base64Url.Decode(parts[1])));
        if (DateTimeOffset.FromUnixTimeSeconds((long)claims["exp"]) <= DateTimeOffset.UtcNow) return null;
        return _accounts.TryGetValue((string)claims["email"], out var account) ? account : null;
    }

    /// <summary>Signs out the bearer's access token, and the refresh token when one is given.</summary>
    public void Revoke(string authorization, string refreshToken)
    {
        if (authorization.StartsWith("Bearer ", StringComparison.Ordinal)) _revoked[authorization[7..].Trim()] = 0;
        if (refreshToken != null) _refreshTokens.TryRemove(refreshToken, out _);
    }

    private static string Base64Url(byte[] bytes) => LorleVan.Shared.Entitlement.Base64Url.Encode(bytes);

    // ── Conversations, follows and blobs ──
    public Conversation Conversation(Account me, string sessionId, string surface) =>
        Conversations.GetOrAdd(sessionId, id => new Conversation
        {
            Surface = surface,
            Value = new AIConversation { Id = Guid.NewGuid().ToString("N"), UserId = me.Id, SessionId = id, CreatedTime = DateTime.UtcNow, PartitionKey = me.Id }
        });

    public List<FollowedClashDto> FollowsOf(Account me) => _follows.GetOrAdd(me.Id, _ => new());

    public string SaveBlob(byte[] bytes, string type) { var id = Guid.NewGuid().ToString("N"); Blobs[id] = (bytes, type ?? "application/octet-stream"); return id; }

    public ClashExportJobResponseDto Job(byte[] bytes, string type, string fileName, int rows)
    {
        // The stand-in renders at once, so the job is complete when it is first read.
        var status = new ClashExportJobResponseDto { JobId = Guid.NewGuid().ToString("N"), Status = "completed", Total = rows, Processed = rows, FileName = fileName };
        Jobs[status.JobId] = new Job(status, bytes, type);
        return status;
    }

    // ── Clash sets ──
    public bool TryCard(string setId, string clashId, out ClashSet set, out ClashCardDto card)
    {
        card = null;
        return Sets.TryGetValue(setId ?? "", out set)
            && (card = set.Cards.FirstOrDefault(c => string.Equals(c.ClashId, clashId, StringComparison.OrdinalIgnoreCase) || string.Equals(c.ClashGuid, clashId, StringComparison.OrdinalIgnoreCase))) != null;
    }

    public void Change(HttpContext ctx, string setId, ClashCardDto card, string field, string from, string to)
    {
        var me = (Account)ctx.Items["user"];
        var at = DateTimeOffset.UtcNow;
        card.LastChange = new ClashChangeDto { FieldName = field, PreviousValue = from, NewValue = to, Surface = ctx.Request.Headers["X-LorleVan-Surface"], ByName = me?.Name, At = at };
        lock (Changes) Changes.Add(new Change(setId, card, field, at));
        if (Sets.TryGetValue(setId, out var set)) set.Summary.LastUpdated = at.UtcDateTime;
    }

    public static object Workflow(ClashCardDto card) => new
    {
        recommendedStatus = card.RecommendedStatus, recommendedPriority = card.RecommendedPriority, recommendedContact = card.RecommendedContact,
        dueDate = card.DueDate, matchedRuleOverrideFields = card.MatchedRuleOverrideFields ?? new List<string>(), matchedRuleIsMissing = false, matchedRuleIsStale = false
    };

    public CoordinationSessionDto Session(string setId, string sessionId) =>
        Sets.TryGetValue(setId, out var set)
            ? sessionId == "active" ? set.Sessions.FirstOrDefault(s => s.Status == "Live") : set.Sessions.FirstOrDefault(s => s.Id == sessionId)
            : null;

    public SessionPresentingState Presenting(string setId, CoordinationSessionDto session, Account me)
    {
        var set = Sets[setId];
        var live = session.Status == "Live";
        var clash = live ? set.Presenting : null;
        return new SessionPresentingState
        {
            SessionId = session.Id, ClashSetId = setId, SessionTitle = session.Title, Live = live, StartedAt = session.StartedAt, StartedByName = session.StartedByName,
            Revision = set.PresentingRevision, CanPresent = live, PresentedByYou = clash?.PresenterId == me.Id, Clash = clash, AsOf = DateTimeOffset.UtcNow
        };
    }

    public static string Minutes(CoordinationSessionDto session) =>
        $"# {session.Title}\n\n{session.ReviewedCount} clashes reviewed, {session.ClashNotes.Count} notes.\n" + string.Concat(session.ClashNotes.Select(n => $"\n- Clash {n.ClashNumber}: {n.Text}"));

    /// <summary>A descriptive title from the clash's element categories and location; no AI.</summary>
    public static string TitleFor(string categoryA, string categoryB, string level, string grid) =>
        $"{categoryA ?? "Element"} vs {categoryB ?? "Element"}" + (string.IsNullOrWhiteSpace(level) ? "" : " at " + level) + (string.IsNullOrWhiteSpace(grid) ? "" : " (" + grid + ")");

    public static byte[] Csv(List<ClashCardDto> rows) =>
        Encoding.UTF8.GetBytes("Number,Title,Status,Priority\n" + string.Concat(rows.Select(r => $"{r.ClashNumber},\"{(r.Title ?? "").Replace("\"", "\"\"")}\",{r.Status},{r.Priority}\n")));

    public static string ExportName(ClashSet set, ClashExportRequestDto request) =>
        (string.IsNullOrWhiteSpace(request.FileName) ? set.Summary.Name : request.FileName) + ".csv";

    // ── Model-source mappings and the context library ──
    public static string MappingTag(ModelSourceMappingSet set) => "\"" + set.Id + ":" + set.Revision + "\"";

    public Upload Upload(string assetId, int version, string? requestId) =>
        requestId != null && Uploads.TryGetValue(requestId, out var upload) && upload.State.AssetId == assetId && upload.State.Version == version ? upload : null;

    public string UsageRevision(string assetId) => string.Join(",", Sets.Values.Where(s => s.ContextAssets.Contains(assetId)).Select(s => s.Summary.Id));

    public static string DocumentKey(ModelDocumentIdentity d) => (d.CloudModelGuid ?? d.CentralPath ?? d.Title ?? "").Trim().ToLowerInvariant();

    private void Seed()
    {
        var statuses = new[] { "New", "Active", "Reviewed", "Approved", "Resolved" }.Select((n, i) => new WorkflowOptionDto { Id = "st-" + i, Name = n }).ToList();
        var priorities = new[] { "High", "Medium", "Low" }.Select((n, i) => new WorkflowOptionDto { Id = "pr-" + i, Name = n }).ToList();
        var contacts = new List<ContactOptionDto> { new() { Id = "c-1", Name = "Mechanical lead", Email = "mech@harbour.test" } };
        var options = new WorkflowOptionsDto
        {
            HasMatrix = true, Statuses = statuses, Priorities = priorities, Contacts = contacts,
            Rules = new() { new RuleOptionDto { Id = "r-1", Number = 1, Label = "Ducts vs Structural Framing", DefaultStatus = statuses[1], DefaultPriority = priorities[0], Contact = contacts[0], DueDays = 7 } }
        };
        var setId = "6f1c2a52-6d0e-4a8e-9c1e-2f4c1d2b7a10";
        var set = new ClashSet
        {
            Options = options,
            Summary = new ClashSetSummaryDto
            {
                Id = setId, Name = "Level 2 MEP vs Structure", CreatedTime = DateTime.UtcNow.AddDays(-3), LastUpdated = DateTime.UtcNow.AddDays(-1), CreatedById = "u-seed",
                ProjectId = "p-1", ClashTestGuids = new List<string> { "11111111-2222-3333-4444-555555555555" }, AnalysisStatus = "Completed", ClashPriorityAssignmentMatrixId = "m-1", MatrixName = Matrices["m-1"]
            }
        };
        set.Sources.Add(new ClashSetModelSource { SourceId = "src-mep", FileName = "Harbour-MEP.rvt", Label = "MEP", Discipline = "Mechanical" });
        set.Sources.Add(new ClashSetModelSource { SourceId = "src-str", FileName = "Harbour-STR.rvt", Label = "Structure", Discipline = "Structural" });
        var pairs = new[] { ("Ducts", "Structural Framing"), ("Pipes", "Walls"), ("Cable Trays", "Structural Columns"), ("Ducts", "Floors") };
        for (var i = 1; i <= 30; i++)
        {
            var (a, b) = pairs[i % pairs.Length];
            var guid = new Guid(i, 0x1c2a, 0x4a8e, 0x9c, 0x1e, 0x2f, 0x4c, 0x1d, 0x2b, 0x7a, (byte)i);
            set.Cards.Add(new ClashCardDto
            {
                ClashGuid = guid.ToString(), ClashId = new Guid(i, 0x2d3b, 0x4b9f, 0x8d, 0x2f, 0x3a, 0x5d, 0x2e, 0x3c, 0x8b, (byte)i).ToString(), ClashSetId = setId, ClashNumber = i,
                Title = TitleFor(a, b, "Level 2", "C-" + (i % 5 + 1)), Status = "New", Priority = "Medium", Level = "Level 2", GridCell = "C-" + (i % 5 + 1),
                ElementA = new ElementSummaryDto { Name = a + " " + (100 + i), Category = a, Discipline = "Mechanical", ElementId = (100000 + i).ToString(), SourceIdentity = "src-mep" },
                ElementB = new ElementSummaryDto { Name = b + " " + (200 + i), Category = b, Discipline = "Structural", ElementId = (200000 + i).ToString(), SourceIdentity = "src-str" },
                RecommendedStatus = statuses[0], RecommendedPriority = priorities[1], Tags = new List<string> { i % 2 == 0 ? "coordination" : "structure" },
                Comments = new(), Attachments = new(), WebUrl = "https://localhost:7288/my/clash-sets/" + setId + "?clash=" + guid
            });
        }
        set.Summary.ClashCount = set.Cards.Count;
        set.Sessions.Add(new CoordinationSessionDto
        {
            Id = "s-1", ClashSetId = setId, OrganizationId = "org-1", Title = "Weekly coordination", Status = "Live", SummaryStatus = "NotStarted",
            StartedAt = DateTimeOffset.UtcNow.AddMinutes(-20), StartedByName = "Coordinator", StartedSource = "Web",
            ReviewedClashes = new(), ClashNotes = new(), GeneralNotes = new(), AnnotationActivities = new(), ClashChanges = new(), Decisions = new(), ActionItems = new()
        });
        set.Sessions.Add(new CoordinationSessionDto
        {
            Id = "s-2", ClashSetId = setId, OrganizationId = "org-1", Title = "Structure review", Status = "Scheduled", SummaryStatus = "NotStarted", ScheduledStart = DateTimeOffset.UtcNow.AddDays(2),
            ReviewedClashes = new(), ClashNotes = new(), GeneralNotes = new(), AnnotationActivities = new(), ClashChanges = new(), Decisions = new(), ActionItems = new()
        });
        Sets[setId] = set;
    }
}
