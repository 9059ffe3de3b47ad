/*
 * Wraps the server's HTTP API for assistant coordination sessions, clash attachments, clash
 * following, inbox views, cloud matrix assignment and model source mappings. The session and
 * attachment calls go through ExecuteWithTokenRefreshAsync with a lambda that can run more than
 * once, so request content is built inside it. Failures there become false or null plus a warning,
 * never an exception. The follow, inbox and claim calls instead funnel through InboxRequestAsync,
 * which throws InboxRequestException on failure. Matrix calls funnel through MatrixRequestAsync,
 * which turns every failure into an InvalidOperationException whose message is meant for the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using System.Net;
using LorleVan.Shared.Services;
using IxlaZo.Shared.Assistant;
using LorleVan.Core.Inbox;
using LorleVan.Shared.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxlaZo.Shared
{
    public partial class ApiClient : IClashFollowDataSource, IInboxDataSource, IInboxViewsDataSource, IPreparedMatrixClient, IModelSourceMappingsApi, IPresentingDataSource
    {
        /// <summary>
        /// Sets a single assistant-session clash's reviewed state (the Reviewed
        /// checkbox). Safe no-op on missing arguments.
        /// </summary>
        public async Task<bool> SetSessionClashReviewedAsync(
            string clashSetId, string sessionId, string clashId, bool reviewed)
        {
            // All three ids are checked before any request is built, so a blank id returns false
            // without a network call or a log entry.
            if (string.IsNullOrWhiteSpace(clashSetId)
                || string.IsNullOrWhiteSpace(sessionId)
                || string.IsNullOrWhiteSpace(clashId))
            {
                return false;
            }

            try
            {
                var endpoint =
                    $"clash-sets/{clashSetId}/coordination-sessions/{sessionId}/clashes/{clashId}/reviewed";
                // The body is serialized once, outside the retried lambda, e.g. reviewed = true
                // gives {"reviewed":true}; only the StringContent wrapper is recreated per
                // attempt.
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(new { reviewed });

                var response = await ExecuteWithTokenRefreshAsync(async () =>
                {
                    // Built inside the lambda so a retried attempt posts a new content object
                    // rather than one an earlier attempt already sent.
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    return await _httpClient.PostAsync(endpoint, content);
                });

                // A non-success status is logged here but not thrown; the caller only sees the
                // false returned below.
                if (!response.IsSuccessStatusCode)
                {
                    Logger.Warn(
                        "Set session clash reviewed failed for clash {ClashId} in session {SessionId} (set {ClashSetId}). Status code: {StatusCode}",
                        clashId, sessionId, clashSetId, response.StatusCode);
                }

                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex,
                    "Set session clash reviewed threw for clash {ClashId} in session {SessionId} (set {ClashSetId})",
                    clashId, sessionId, clashSetId);
                return false;
            }
        }

        /// <summary>
        /// Finalizes the open assistant coordination session. Best-effort: returns
        /// false (and logs a warning) on any failure or missing argument.
        /// </summary>
        public async Task<bool> EndCoordinationSessionAsync(string clashSetId, string sessionId)
        {
            if (string.IsNullOrWhiteSpace(clashSetId) || string.IsNullOrWhiteSpace(sessionId))
            {
                return false;
            }

            try
            {
                var endpoint = $"clash-sets/{clashSetId}/coordination-sessions/{sessionId}/end";
                // No request body is sent, so the lambda can simply be rerun on retry with nothing
                // to rebuild.
                var response = await ExecuteWithTokenRefreshAsync(() => _httpClient.PostAsync(endpoint, null));

                if (!response.IsSuccessStatusCode)
                {
                    Logger.Warn(
                        "End coordination session failed for session {SessionId} (set {ClashSetId}). Status code: {StatusCode}",
                        sessionId, clashSetId, response.StatusCode);
                }

                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex,
                    "End coordination session threw for session {SessionId} (set {ClashSetId})",
                    sessionId, clashSetId);
                return false;
            }
        }

        /// <summary>
        /// Reads the org's AutoMarkReviewed setting, surfaced by
        /// GET organizations/{id}. Returns null on any failure.
        /// </summary>
        public async Task<bool?> GetOrgAutoMarkReviewedAsync(string organizationId)
        {
            if (string.IsNullOrWhiteSpace(organizationId))
            {
                return null;
            }

            try
            {
                var endpoint = $"organizations/{organizationId}";
                var response = await ExecuteWithTokenRefreshAsync(() => _httpClient.GetAsync(endpoint));
                if (!response.IsSuccessStatusCode)
                {
                    Logger.Warn("Get org auto-mark-reviewed failed for org {OrganizationId}. Status code: {StatusCode}",
                        organizationId, response.StatusCode);
                    return null;
                }

                // The body is read only after a success status; turning it into true, false or
                // null is left entirely to OrgSettingsParsing.
                var body = await response.Content.ReadAsStringAsync();
                return IxlaZo.Shared.Assistant.OrgSettingsParsing.ParseOrgAutoMark(body);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Get org auto-mark-reviewed threw for org {OrganizationId}", organizationId);
                return null;
            }
        }

        /// <summary>
        /// Uploads a PNG capture and links it to a coordination session. Returns
        /// the server-minted attachment id on success, or null on any failure / when
        /// an argument is missing — never throws.
        /// </summary>
        public async Task<string> UploadSessionAttachmentAsync(
            string clashSetId, string sessionId, byte[] pngBytes, string kind)
        {
            if (string.IsNullOrWhiteSpace(clashSetId) || string.IsNullOrWhiteSpace(sessionId))
            {
                return null;
            }

            // An empty array counts the same as a missing one, so a zero-byte capture is never
            // uploaded.
            if (pngBytes == null || pngBytes.Length == 0)
            {
                return null;
            }

            var endpoint = $"clash-sets/{clashSetId}/coordination-sessions/{sessionId}/attachments";
            try
            {
                // A fresh MultipartFormDataContent per attempt: after a 401 the
                // retry must NOT re-send a content instance the first attempt
                // already consumed.
                var response = await ExecuteWithTokenRefreshAsync(async () =>
                {
                    using var content = new MultipartFormDataContent();
                    var fileContent = new ByteArrayContent(pngBytes);
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                    content.Add(fileContent, "file", "capture.png");
                    // A null kind is sent as an empty form field, so the "kind" part is always
                    // present in the multipart body.
                    content.Add(new StringContent(kind ?? string.Empty), "kind");
                    return await _httpClient.PostAsync(endpoint, content);
                });

                if (!response.IsSuccessStatusCode)
                {
                    Logger.Warn(
                        "Session attachment upload failed for session {SessionId} (set {ClashSetId}). Status code: {StatusCode}",
                        sessionId, clashSetId, response.StatusCode);
                    return null;
                }

                var responseBody = await response.Content.ReadAsStringAsync();
                // A body that is not a JSON object makes Parse throw, which the catch below turns
                // into null; a missing "id" property also yields null.
                var json = Newtonsoft.Json.Linq.JObject.Parse(responseBody);
                return json["id"]?.ToString();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex,
                    "Session attachment upload threw for session {SessionId} (set {ClashSetId})",
                    sessionId, clashSetId);
                return null;
            }
        }


        /// <summary>
        /// Uploads a PNG capture and links it to a clash (optionally
        /// also tagged with the open session). Returns the server-minted
        /// attachment id on success, or null on any failure / when an argument is
        /// missing — best-effort, matching <see cref="UploadSessionAttachmentAsync"/>.
        /// </summary>
        public async Task<string> UploadClashAttachmentAsync(
            string clashSetId, string clashId, byte[] pngBytes, string kind, string caption = null, string sessionId = null)
        {
            if (string.IsNullOrWhiteSpace(clashSetId) || string.IsNullOrWhiteSpace(clashId))
            {
                return null;
            }

            if (pngBytes == null || pngBytes.Length == 0)
            {
                return null;
            }

            var endpoint = $"clash-sets/{clashSetId}/clashes/{clashId}/attachments";
            try
            {
                // Fresh MultipartFormDataContent per attempt (don't reuse a
                // content the 401 retry already consumed) — see UploadSessionAttachmentAsync.
                var response = await ExecuteWithTokenRefreshAsync(async () =>
                {
                    using var content = new MultipartFormDataContent();
                    var fileContent = new ByteArrayContent(pngBytes);
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                    content.Add(fileContent, "file", "capture.png");
                    content.Add(new StringContent(kind ?? string.Empty), "kind");
                    // Unlike kind, caption and sessionId are left out of the form entirely when
                    // blank rather than sent as empty strings.
                    if (!string.IsNullOrWhiteSpace(caption))
                    {
                        content.Add(new StringContent(caption), "caption");
                    }
                    if (!string.IsNullOrWhiteSpace(sessionId))
                    {
                        content.Add(new StringContent(sessionId), "sessionId");
                    }
                    return await _httpClient.PostAsync(endpoint, content);
                });

                if (!response.IsSuccessStatusCode)
                {
                    Logger.Warn(
                        "Clash attachment upload failed for clash {ClashId} (set {ClashSetId}). Status code: {StatusCode}",
                        clashId, clashSetId, response.StatusCode);
                    return null;
                }

                var responseBody = await response.Content.ReadAsStringAsync();
                var json = Newtonsoft.Json.Linq.JObject.Parse(responseBody);
                return json["id"]?.ToString();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex,
                    "Clash attachment upload threw for clash {ClashId} (set {ClashSetId})",
                    clashId, clashSetId);
                return null;
            }
        }

        /// <summary>
        /// Fetches a per-clash screenshot's raw image bytes for in-app viewing.
        /// Returns the bytes, or null on any failure / missing argument — never throws.
        /// </summary>
        public async Task<byte[]> DownloadClashAttachmentAsync(string clashSetId, string clashId, string attachmentId)
        {
            if (string.IsNullOrWhiteSpace(clashSetId)
                || string.IsNullOrWhiteSpace(clashId)
                || string.IsNullOrWhiteSpace(attachmentId))
            {
                return null;
            }

            try
            {
                var endpoint = $"clash-sets/{clashSetId}/clashes/{clashId}/attachments/{attachmentId}";
                var response = await ExecuteWithTokenRefreshAsync(() => _httpClient.GetAsync(endpoint));

                // A non-success status returns null without a log entry; only thrown exceptions
                // reach the warning in the catch.
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                // The raw response bytes are returned as is, with no check of the content type.
                return await response.Content.ReadAsByteArrayAsync();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Clash attachment download failed for {AttachmentId} (clash {ClashId})",
                    attachmentId, clashId);
                return null;
            }
        }

        /// <summary>
        /// Adds a note for a single assistant-session clash, linking uploaded
        /// attachments. Safe no-op on missing arguments. Best-effort: logs and
        /// returns false on failure.
        /// </summary>
        public async Task<bool> AddSessionClashNoteAsync(
            string clashSetId, string sessionId, string clashId, string text, List<string> attachmentIds)
        {
            // The note text is required as well as the ids, so a blank note returns false before
            // any request; attachmentIds may be null.
            if (string.IsNullOrWhiteSpace(clashSetId)
                || string.IsNullOrWhiteSpace(sessionId)
                || string.IsNullOrWhiteSpace(clashId)
                || string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            try
            {
                var endpoint = $"clash-sets/{clashSetId}/coordination-sessions/{sessionId}/clashes/{clashId}/notes";
                // With text "ok" and no ids this serializes to {"text":"ok","attachmentIds":[]},
                // because a null list is replaced by an empty one.
                var json = JsonConvert.SerializeObject(new
                {
                    text,
                    attachmentIds = attachmentIds ?? new List<string>()
                });

                var response = await ExecuteWithTokenRefreshAsync(async () =>
                {
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    return await _httpClient.PostAsync(endpoint, content);
                });

                if (!response.IsSuccessStatusCode)
                {
                    Logger.Warn(
                        "Add session clash note failed for clash {ClashId} in session {SessionId} (set {ClashSetId}). Status code: {StatusCode}",
                        clashId, sessionId, clashSetId, response.StatusCode);
                }

                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex,
                    "Add session clash note threw for clash {ClashId} in session {SessionId} (set {ClashSetId})",
                    clashId, sessionId, clashSetId);
                return false;
            }
        }

        /// <summary>
        /// GET ai/followed-clashes.
        /// </summary>
        public async Task<IReadOnlyList<FollowedClashDto>> ListFollowedClashesAsync(CancellationToken ct)
            => (await InboxRequestAsync<FollowedClashList>(HttpMethod.Get, "ai/followed-clashes", null, ct)
                    .ConfigureAwait(false))?.Follows
                ?? new List<FollowedClashDto>();

        /// <summary>POST/DELETE <c>clash-sets/{id}/clashes/{clashId}/follow</c>
        /// in one round trip: follows or unfollows the clash.
        /// </summary>
        public Task<ClashFollowStateDto> SetClashFollowAsync(
            string clashSetId, string clashId, bool follow, CancellationToken ct)
            => InboxRequestAsync<ClashFollowStateDto>(
                follow ? HttpMethod.Post : HttpMethod.Delete,
                FollowPath(clashSetId, clashId),
                null,
                ct);

        /// <summary>GET <c>ai/followed-clashes/updates</c>, optionally limited
        /// to updates after <paramref name="since"/>.
        /// </summary>
        public Task<FollowedClashUpdatesDto> GetFollowedClashUpdatesAsync(DateTimeOffset? since, CancellationToken ct)
        {
            var path = "ai/followed-clashes/updates";
            // Without since, the bare path asks the server for updates with no lower bound.
            if (since.HasValue)
            {
                // The value is converted to UTC and written in round-trip "o" format with an
                // invariant culture, so the offset is always +00:00; EscapeDataString then encodes
                // its colons and the plus sign, e.g. ':' becomes %3A.
                path += "?since=" + Uri.EscapeDataString(
                    since.Value.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture));
            }

            // Like the other inbox calls, failures surface as InboxRequestException thrown from
            // InboxRequestAsync.
            return InboxRequestAsync<FollowedClashUpdatesDto>(HttpMethod.Get, path, null, ct);
        }

        /// <summary>
        /// Throws ArgumentException for a blank set or clash id. SetClashFollowAsync is not async,
        /// so this exception is thrown directly by that call rather than stored in the returned
        /// task.
        /// </summary>
        internal static string FollowPath(string clashSetId, string clashId)
        {
            if (string.IsNullOrWhiteSpace(clashSetId)) throw new ArgumentException("A clash set id is required.", nameof(clashSetId));
            if (string.IsNullOrWhiteSpace(clashId)) throw new ArgumentException("A clash id is required.", nameof(clashId));
            // Both ids are escaped, so a value with '/' or '?' stays a single path segment instead
            // of changing the route.
            return $"clash-sets/{Uri.EscapeDataString(clashSetId)}/clashes/{Uri.EscapeDataString(clashId)}/follow";
        }

        /// <summary>POST ai/clash-cards/query with a structured filter.</summary>
        public Task<IxlaZo.Shared.Assistant.ClashPreviewPayload> QueryClashCardsAsync(
            LorleVan.Shared.Models.ClashCardQueryRequest query, System.Threading.CancellationToken ct = default)
        {
            // These checks run before any task is created, so a missing query or clash set id
            // throws synchronously to the caller.
            if (query == null) throw new System.ArgumentNullException(nameof(query));
            if (string.IsNullOrWhiteSpace(query.ClashSetId))
                throw new System.ArgumentException("A clash set is required.", nameof(query));

            // The query object itself becomes the JSON body; nothing is sent when validation fails
            // above.
            return InboxRequestAsync<IxlaZo.Shared.Assistant.ClashPreviewPayload>(
                System.Net.Http.HttpMethod.Post, "ai/clash-cards/query", query, ct);
        }

        /// <summary>GET <c>clash-sets/{id}/sources</c> — the source
        /// participants of the set.</summary>
        public Task<LorleVan.Shared.Models.ClashSetModelSourcesResponse> GetClashSetSourcesAsync(
            string clashSetId, CancellationToken ct)
            => InboxRequestAsync<LorleVan.Shared.Models.ClashSetModelSourcesResponse>(
                HttpMethod.Get, ClashSetPath(clashSetId, "sources"), null, ct);

        /// <summary>GET <c>clash-sets/{id}/model-claims</c> for one document.</summary>
        public Task<LorleVan.Shared.Models.ModelSourceClaimResolution> ResolveModelClaimAsync(
            string clashSetId, LorleVan.Shared.Models.ModelDocumentIdentity document, CancellationToken ct)
            => InboxRequestAsync<LorleVan.Shared.Models.ModelSourceClaimResolution>(
                HttpMethod.Get, ModelClaimQueryPath(clashSetId, document), null, ct);

        /// <summary>POST <c>clash-sets/{id}/model-claims</c> — records the
        /// document's claim on a source.</summary>
        public Task<LorleVan.Shared.Models.ModelSourceClaimResolution> SaveModelClaimAsync(
            string clashSetId, LorleVan.Shared.Models.ModelDocumentIdentity document, string sourceId,
            CancellationToken ct)
            => InboxRequestAsync<LorleVan.Shared.Models.ModelSourceClaimResolution>(
                HttpMethod.Post, ClashSetPath(clashSetId, "model-claims"),
                new LorleVan.Shared.Models.SaveModelSourceClaimRequest
                {
                    Document = document,
                    SourceId = sourceId
                }, ct);

        /// <summary>
        /// Only the clash set id is escaped; tail is inserted verbatim, so callers pass fixed
        /// literals such as "sources" or "model-claims".
        /// </summary>
        internal static string ClashSetPath(string clashSetId, string tail)
        {
            if (string.IsNullOrWhiteSpace(clashSetId))
                throw new ArgumentException("A clash set is required.", nameof(clashSetId));
            return $"clash-sets/{Uri.EscapeDataString(clashSetId)}/{tail}";
        }

        /// <summary>
        /// Builds the GET path for a claim lookup. A null document, or one reporting IsEmpty,
        /// throws ArgumentException before any query string is built.
        /// </summary>
        internal static string ModelClaimQueryPath(string clashSetId, LorleVan.Shared.Models.ModelDocumentIdentity document)
        {
            if (document == null || document.IsEmpty)
                throw new ArgumentException("A document identity is required.", nameof(document));

            var query = new List<string>();
            // Local helper that adds only non-blank values, so absent identity fields never appear
            // as empty key= pairs.
            void Add(string key, string value)
            {
                if (!string.IsNullOrWhiteSpace(value)) query.Add($"{key}={Uri.EscapeDataString(value)}");
            }

            // Keys are added in a fixed order, e.g. title "A B" and centralPath "C" with both
            // GUIDs blank give "?title=A%20B&centralPath=C".
            Add("title", document.Title);
            Add("centralPath", document.CentralPath);
            Add("cloudProjectGuid", document.CloudProjectGuid);
            Add("cloudModelGuid", document.CloudModelGuid);
            // ClashSetPath is reused for the base, so a blank clash set id throws here after the
            // document check has passed.
            return $"{ClashSetPath(clashSetId, "model-claims")}?{string.Join("&", query)}";
        }

        /// <summary>
        /// Shared path for the inbox, follow, query and claim endpoints. It returns the
        /// deserialized body on success, and throws InboxRequestException carrying the HTTP status
        /// and any problem detail on failure.
        /// </summary>
        private async Task<T> InboxRequestAsync<T>(
            HttpMethod method, string endpoint, object payload, CancellationToken ct) where T : class
        {
            // The payload is serialized once; the factory passed on creates fresh content from
            // that string each time it is invoked. A null payload sends no body at all.
            var json = payload == null ? null : JsonConvert.SerializeObject(payload);
            // The response is disposed when the method exits; the timeout is InboxRequestTimeout
            // rather than the two minutes used by matrix calls.
            using var response = await SendPublishOperationAsync(method, endpoint,
                json == null ? null : (Func<HttpContent>)(() => BuildJsonContent(json)), null,
                InboxRequestTimeout, ct).ConfigureAwait(false);
            // The body is read before the status check so that an error response's problem detail
            // is available for the exception message.
            var body = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Cancellation is checked after the body is read, so a request cancelled while the
            // response arrived throws OperationCanceledException instead of returning data.
            ct.ThrowIfCancellationRequested();
            if (!response.IsSuccessStatusCode)
            {
                // The numeric status goes into the exception as is, e.g. a 404 with
                // {"detail":"gone"} becomes InboxRequestException(404, "gone").
                throw new InboxRequestException((int)response.StatusCode, ProblemDetail(body));
            }
            // A success response whose body is empty or the JSON literal null deserializes to
            // null, and that is reported as a 502 with no detail, so callers never receive a null
            // result.
            return JsonConvert.DeserializeObject<T>(body ?? string.Empty)
                ?? throw new InboxRequestException(502, null);
        }

        /// <summary>Best-effort reason out of a ProblemDetails body; null when
        /// the body is not a problem document or carries no detail.</summary>
        private static string ProblemDetail(string body)
        {
            // A blank body cannot hold a problem document, so parsing is skipped entirely.
            if (string.IsNullOrWhiteSpace(body)) return null;
            try
            {
                var problem = Newtonsoft.Json.Linq.JObject.Parse(body);
                // Fields are tried in a fixed order, detail, then title, then message, then
                // reason; the first one present wins, e.g. {"title":"T","reason":"R"} gives "T".
                return (string)problem["detail"]
                    ?? (string)problem["title"]
                    ?? (string)problem["message"]
                    ?? (string)problem["reason"];
            }
            catch (Newtonsoft.Json.JsonException)
            {
                // A body that is not a JSON object, such as plain text or an array, fails to parse
                // and yields null, so the exception message falls back to the status alone.
                return null;
            }
        }

        /// <summary>GET <c>ai/inbox-views</c>: the saved inbox views.</summary>
        public async Task<IReadOnlyList<SavedInboxView>> ListInboxViewsAsync(CancellationToken ct)
            => (await InboxRequestAsync<SavedInboxViewList>(HttpMethod.Get, "ai/inbox-views", null, ct)
                    .ConfigureAwait(false))?.Views
                ?? new List<SavedInboxView>();

        /// <summary>POST <c>ai/inbox-views</c>: saves a new view and returns it.</summary>
        public Task<SavedInboxView> SaveInboxViewAsync(SaveInboxViewRequest request, CancellationToken ct)
            => InboxRequestAsync<SavedInboxView>(
                HttpMethod.Post, "ai/inbox-views", request ?? throw new ArgumentNullException(nameof(request)), ct);

        /// <summary>PUT <c>ai/inbox-views/{id}</c>: edit in place. Failures
        /// surface as <see cref="InboxRequestException"/>.</summary>
        public Task<SavedInboxView> UpdateInboxViewAsync(string id, SaveInboxViewRequest request, CancellationToken ct)
            => InboxRequestAsync<SavedInboxView>(
                HttpMethod.Put, InboxViewPath(id), request ?? throw new ArgumentNullException(nameof(request)), ct);

        /// <summary>DELETE <c>ai/inbox-views/{id}</c>.</summary>
        public async Task DeleteInboxViewAsync(string id, CancellationToken ct)
        {
            // Bypasses InboxRequestAsync because a delete has no result to deserialize; only the
            // status code matters.
            using var response = await SendPublishOperationAsync(
                HttpMethod.Delete, InboxViewPath(id), null, null, InboxRequestTimeout, ct).ConfigureAwait(false);
            // Cancellation wins over the response outcome, even when the delete itself succeeded.
            ct.ThrowIfCancellationRequested();
            // On success the body is never read.
            if (response.IsSuccessStatusCode) return;
            var body = response.Content == null
                ? null
                : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Failures throw with the same status-plus-detail shape as InboxRequestAsync, so
            // callers can handle update and delete errors alike.
            throw new InboxRequestException((int)response.StatusCode, ProblemDetail(body));
        }

        /// <summary>
        /// A blank view id throws ArgumentException. In UpdateInboxViewAsync this happens
        /// synchronously; in the async DeleteInboxViewAsync it surfaces through the returned task.
        /// </summary>
        internal static string InboxViewPath(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("A view id is required.", nameof(id));
            return $"ai/inbox-views/{Uri.EscapeDataString(id)}";
        }

        /// <summary>
        /// Reads the set's current matrix assignment and maps the JSON onto
        /// PreparedMatrixAssignment. Protocol checking happens before any field is read.
        /// </summary>
        async Task<PreparedMatrixAssignment> IPreparedMatrixClient.ReadAsync(string setId, CancellationToken ct)
        {
            var json = await MatrixRequestAsync(HttpMethod.Get, $"clashsets/{Segment(setId)}/matrix-assignment", null, null, ct);
            // This must come first: it guarantees protocolVersion is present and equal to 1, so
            // the (int) cast below cannot fail on a missing value.
            RequireMatrixProtocol(json);
            // Explicit is true only when assignmentMode equals "Explicit" ignoring case; any other
            // or missing mode gives false. Revision is kept for the later Apply and Enqueue calls.
            return new PreparedMatrixAssignment
            {
                ProtocolVersion = (int)json["protocolVersion"],
                MatrixId = (string)json["matrixId"],
                Explicit = string.Equals((string)json["assignmentMode"], "Explicit", StringComparison.OrdinalIgnoreCase),
                Revision = (string)json["revision"]
            };
        }

        /// <summary>
        /// Asks the server whether a matrix can be used for the destination. Returning normally
        /// means it can; a rejected matrix raises InvalidOperationException.
        /// </summary>
        async Task IPreparedMatrixClient.ValidateAsync(string matrixId, string existingSetId, string projectId, CancellationToken ct)
        {
            var json = await MatrixRequestAsync(HttpMethod.Post, "clashsets/matrix-assignment/validate",
                new { matrixId, existingSetId, projectId }, null, ct);
            RequireMatrixProtocol(json);
            // Only an explicit "valid": false rejects; a missing or null valid field is treated as
            // true.
            if (!((bool?)json["valid"] ?? true))
            {
                throw new InvalidOperationException("This matrix is unavailable for the destination. Choose another matrix or use the default choice.");
            }
        }

        /// <summary>
        /// Changes the set's matrix using optimistic concurrency on the revision, then returns a
        /// fresh read of the assignment.
        /// </summary>
        async Task<PreparedMatrixAssignment> IPreparedMatrixClient.ApplyAsync(string setId, string matrixId, string expectedRevision, CancellationToken ct)
        {
            // Without a revision the call is refused before any request, so an assignment that was
            // never read cannot be overwritten.
            if (string.IsNullOrWhiteSpace(expectedRevision))
                throw new InvalidOperationException("Refresh and review the cloud matrix assignment before retrying.");
            // A null matrixId means clearing the choice (DELETE clashsets/{set}/matrix); otherwise
            // PUT clashsets/{set}/matrix/{matrixId}.
            var path = $"clashsets/{Segment(setId)}/matrix" + (matrixId == null ? "" : "/" + Segment(matrixId));
            // The revision travels in a request header; if it is stale, the server's 412 or 409
            // becomes an InvalidOperationException in MatrixRequestAsync. The response body is
            // discarded here.
            await MatrixRequestAsync(matrixId == null ? HttpMethod.Delete : HttpMethod.Put, path, null,
                request => request.Headers.TryAddWithoutValidation("X-LorleVan-Matrix-Revision", expectedRevision), ct);
            // The assignment is read back rather than built from the apply response, so the caller
            // gets the new revision from the same path as ReadAsync, protocol check included.
            return await ((IPreparedMatrixClient)this).ReadAsync(setId, ct);
        }

        /// <summary>
        /// Queues clash analysis for the set and returns a status string. The request key header
        /// and the expected matrix revision both travel as headers.
        /// </summary>
        async Task<string> IPreparedMatrixClient.EnqueueAnalysisAsync(string setId, string requestKey, string expectedRevision, CancellationToken ct)
        {
            var response = await MatrixRequestAsync(HttpMethod.Post, $"clashsets/{Segment(setId)}/analyze", null, request =>
            {
                request.Headers.TryAddWithoutValidation("X-LorleVan-Analysis-Request-Key", requestKey);
                request.Headers.TryAddWithoutValidation("X-LorleVan-Matrix-Revision", expectedRevision);
            }, ct);
            // A response without a jobId is treated as not accepted at all, whatever its status
            // says.
            if (string.IsNullOrWhiteSpace((string)response["jobId"]))
                throw new InvalidOperationException("Analysis was not acknowledged. Check or retry the matrix stage.");
            // An already accepted request may have completed its job in the meantime.
            if ((string)response["status"] == "AlreadyAccepted")
            {
                // This second read is a raw MatrixRequestAsync call without RequireMatrixProtocol;
                // only analysisJobId and analysisStatus are inspected.
                var assignment = await MatrixRequestAsync(HttpMethod.Get, $"clashsets/{Segment(setId)}/matrix-assignment", null, null, ct);
                // The job ids must match exactly (ordinal); the status match ignores case. For
                // example, jobId "j1" with assignment
                // {"analysisJobId":"j1","analysisStatus":"completed"} returns "Completed".
                if (string.Equals((string)assignment["analysisJobId"], (string)response["jobId"], StringComparison.Ordinal)
                    && string.Equals((string)assignment["analysisStatus"], "Completed", StringComparison.OrdinalIgnoreCase))
                {
                    return "Completed";
                }
            }
            // Otherwise the server's status is passed through, including "AlreadyAccepted" when
            // the job has not finished; a missing status defaults to "Queued".
            return (string)response["status"] ?? "Queued";
        }

        /// <summary>
        /// A null object, a missing protocolVersion or any value other than 1 all throw, so only
        /// protocol 1 responses are mapped.
        /// </summary>
        private static void RequireMatrixProtocol(Newtonsoft.Json.Linq.JObject value)
        {
            if ((int?)value?["protocolVersion"] != 1)
                throw new InvalidOperationException("Update the server to use explicit cloud matrix choices. Ordinary publication remains available with the default choice.");
        }

        /// <summary>
        /// Shared transport for matrix calls. It returns the parsed JSON object on success and
        /// throws InvalidOperationException with a user-facing message otherwise.
        /// </summary>
        private async Task<Newtonsoft.Json.Linq.JObject> MatrixRequestAsync(
            HttpMethod method, string path, object payload, Action<HttpRequestMessage> configure, CancellationToken ct)
        {
            // As in InboxRequestAsync, the payload is serialized once and wrapped in fresh content
            // by the factory.
            var json = payload == null ? null : JsonConvert.SerializeObject(payload);
            // The configure callback is passed through to SendPublishOperationAsync; here it adds
            // the revision and request key headers. Matrix calls use a fixed two-minute timeout.
            using var response = await SendPublishOperationAsync(method, path,
                json == null ? null : (Func<HttpContent>)(() => BuildJsonContent(json)), configure,
                TimeSpan.FromMinutes(2), ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            Newtonsoft.Json.Linq.JObject parsed = null;
            // Parse errors are swallowed so that error responses with non-JSON bodies still reach
            // the status checks below with parsed left null.
            try { parsed = Newtonsoft.Json.Linq.JObject.Parse(body); } catch (Newtonsoft.Json.JsonException) { }
            // 412 and 409 are checked first and mean the assignment or analysis changed underneath
            // the caller; the server's detail or message is preferred over the fallback text.
            if (response.StatusCode == HttpStatusCode.PreconditionFailed || response.StatusCode == HttpStatusCode.Conflict)
            {
                throw new InvalidOperationException((string)parsed?["detail"] ??
                    (string)parsed?["message"] ?? "The cloud matrix or its analysis changed. Review the current assignment before retrying; clashes are already preserved.");
            }
            if (!response.IsSuccessStatusCode)
            {
                // Other failures keep the numeric status in the message, e.g. a 500 with
                // {"title":"X"} gives "Cloud matrix request failed (HTTP 500). X".
                throw new InvalidOperationException("Cloud matrix request failed (HTTP " + (int)response.StatusCode + "). " +
                    ((string)parsed?["detail"] ?? (string)parsed?["message"] ?? (string)parsed?["title"] ??
                     "Refresh the matrix choice or use the default. The server may need an update."));
            }
            // A success response whose body is not a JSON object still throws, so callers can
            // index the result without a null check.
            return parsed ?? throw new InvalidOperationException("The cloud matrix service returned no confirmation.");
        }

        public string CurrentMappingOrganizationIdentity
        {
            get
            {
                // No token means no organization to report, so this returns null without
                // attempting a parse.
                if (string.IsNullOrWhiteSpace(_accessToken)) return null;
                // The organization id comes from the token's own claims via JwtMetadata; a token
                // that does not parse also gives null.
                return JwtMetadata.TryParse(_accessToken, out var metadata) ? metadata.OrganizationId : null;
            }
        }

        /// <summary>
        /// Sent with authenticated set to false, the same as ValidateModelSourceMappingsAsync;
        /// ReadAsync and SaveAsync pass true.
        /// </summary>
        public Task<ModelSourceMappingCapabilities> GetCapabilitiesAsync(CancellationToken ct)
            => ModelSourceMappingRequestAsync<ModelSourceMappingCapabilities>(
                HttpMethod.Get, "model-source-mappings/capabilities", null, null, ct, authenticated: false);

        public async Task<ModelSourceMappingSet> ReadAsync(ModelSourceMappingScope scope, CancellationToken ct)
        {
            // Capabilities are fetched on every read, which costs an extra round trip but stops an
            // older server from being asked for mappings it cannot serve.
            var capabilities = await GetCapabilitiesAsync(ct).ConfigureAwait(false);
            // A null capabilities result counts the same as false and throws
            // ModelSourceMappingApiException with status 426 (UpgradeRequired).
            if (capabilities?.CanUseExplicitAssignments != true)
                throw new ModelSourceMappingApiException((int)HttpStatusCode.UpgradeRequired, "This server does not support explicit source assignments.");
            // allowMissing: true is passed for this read only; SaveAsync does not set it.
            return await ModelSourceMappingRequestAsync<ModelSourceMappingSet>(
                HttpMethod.Get, MappingPath(scope), null, null, ct, allowMissing: true, authenticated: true).ConfigureAwait(false);
        }

        /// <summary>
        /// When request.ExpectedRevision is 0, null is sent in place of expectedETag; any other
        /// revision passes the caller's tag, e.g. revision 3 with tag "abc" sends "abc".
        /// </summary>
        public Task<ModelSourceMappingSet> SaveAsync(
            ModelSourceMappingScope scope, SaveModelSourceMappingsRequest request, string expectedETag, CancellationToken ct)
            => ModelSourceMappingRequestAsync<ModelSourceMappingSet>(
                HttpMethod.Put, MappingPath(scope), request, request.ExpectedRevision == 0 ? null : expectedETag, ct,
                authenticated: true);

        /// <summary>
        /// Validation goes to a fixed endpoint with no scope in the path; the request body carries
        /// the data.
        /// </summary>
        public Task<ModelSourceMappingValidationResult> ValidateModelSourceMappingsAsync(
            ValidateModelSourceMappingsRequest request, CancellationToken ct)
            => ModelSourceMappingRequestAsync<ModelSourceMappingValidationResult>(
                HttpMethod.Post, "model-source-mappings/validate", request, null, ct, authenticated: false);

        /// <summary>
        /// Both scope values are escaped into the query string, e.g. ProjectId "p 1" becomes
        /// projectId=p%201.
        /// </summary>
        private static string MappingPath(ModelSourceMappingScope scope)
            => "model-source-mappings?projectId=" + Uri.EscapeDataString(scope.ProjectId) +
               "&federationIdentity=" + Uri.EscapeDataString(scope.FederationIdentity);
    }
}
