/*
 * Partial ApiClient members that call REST endpoints for element-source detection, matrix priority
 * and status options, AI conversation lookup and clash-set creation status. Each public method
 * returns a tuple of the deserialized result and a success flag, and turns failures into (null,
 * false) rather than exceptions, so callers should check Success before using the result. The two
 * option getters call EnsureValidTokenAsync before their GET, and element-source detection sends
 * through ExecuteWithTokenRefreshAsync. The private status helpers go through
 * SendPublishOperationAsync with ClashPublishStatusTimeout, and they rethrow cancellation
 * requested by the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using IxlaZo.Shared;
using NLog;
using Newtonsoft.Json;
using IxlaZo.Shared.Models;
using LorleVan.Core.Inbox;
using LorleVan.Shared.Services;
using System.Threading;
using ApiEndpoints = IxlaZo.Shared.ApiEndpoints;

namespace IxlaZo.Shared
{
    /// <summary>
    /// This is client for using clash API (you can use with any C# programs)
    /// </summary>
    public partial class ApiClient :
        IClashFollowDataSource,
        IInboxDataSource,
        IInboxViewsDataSource,
        IPreparedMatrixClient,
        IModelSourceMappingsApi,
        IPresentingDataSource
    {
        #region ElementSources
        /// <summary>
        /// Posts the request as JSON to clash-sets/{clashSetId}/element-sources. Success depends
        /// only on the HTTP status code, so a body of "null" yields (null, true).
        /// </summary>
        public async Task<(ElementSourcesResponse? Response, bool Success)> DetectElementSourcesAsync(
            string clashSetId,
            DetectElementSourcesRequest request)
        {
            try
            {
                string endpoint = string.Format("clash-sets/{0}/element-sources", clashSetId);

                // The payload is serialized once, outside the delegate, so every invocation of the
                // delegate sends the same body.
                string json = JsonConvert.SerializeObject(request);

                using (var response = await ExecuteWithTokenRefreshAsync(async () =>
                {
                    // A new HttpRequestMessage is built on each invocation of the delegate because
                    // a message that has already been sent cannot be sent again.
                    var httpRequest = new HttpRequestMessage(HttpMethod.Post, endpoint);
                    httpRequest.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    return await SendAsync(httpRequest);
                }))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        string responseContent = await response.Content.ReadAsStringAsync();

                        var getResult = Newtonsoft.Json.JsonConvert.DeserializeObject<ElementSourcesResponse?>(responseContent);
                        return (getResult, true);
                    }
                    else
                    {
                        // A non-success status is only logged; control then falls through to the
                        // shared failure return below.
                        Logger.Warn($"DetectElementSourcesAsync failed: {response.StatusCode}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Exception in DetectElementSourcesAsync");
            }

            // Reached both after a non-success status and after any caught exception.
            return (null, false);
        }
        #endregion
        #region Matrix Priority Options

        /// <summary>
        /// Get priority options available for a specific matrix
        /// </summary>
        /// <param name="matrixId">The matrix ID to get priority options for</param>
        /// <param name="activeOnly">Whether to return only active priority options (default: true)</param>
        /// <returns>Tuple with response data and success status</returns>
        public async Task<(PriorityOptionsResponse? Response, bool Success)> GetPriorityOptionsAsync(string matrixId, bool activeOnly = true)
        {
            try
            {
                await EnsureValidTokenAsync();

                // Fills the placeholder, then appends the flag in bool.ToString form, e.g.
                // matrixId "m1" and activeOnly true give
                // "clash-matrices/m1/priority-options?activeOnly=True". A null matrixId removes
                // the placeholder and gives "clash-matrices//priority-options".
                var endpoint = $"{"clash-matrices/{matrixId}/priority-options".Replace("{matrixId}", matrixId)}?activeOnly={activeOnly}";

                Logger?.Info($"Fetching priority options for matrix: {matrixId}, activeOnly: {activeOnly}");

                var response = await GetAsync(endpoint);

                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    var priorityOptionsResult = JsonConvert.DeserializeObject<PriorityOptionsResponse>(content);

                    // If the body deserializes to null, reading PriorityOptions throws, and the
                    // catch below returns (null, false).
                    Logger?.Info($"Successfully retrieved {priorityOptionsResult.PriorityOptions?.Count ?? 0} priority options for matrix {matrixId}");
                    return (priorityOptionsResult, true);
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    // The helper's message, built from the status code and the body, goes only to
                    // the log; the caller receives just (null, false).
                    var errorMessage = GetErrorMessageForGetPriorityOptions(response.StatusCode, errorContent);
                    Logger?.Error($"Failed to get priority options for matrix {matrixId}: {errorMessage}");
                    return (null, false);
                }
            }
            catch (Exception ex)
            {
                // Logger is used null-conditionally here, so a missing logger does not turn this
                // failure path into a second exception.
                Logger?.Error(ex, $"Exception getting priority options for matrix {matrixId}");
                return (null, false);
            }
        }
        #endregion
        #region Matrix Status Options

        /// <summary>
        /// Get status options available for a specific matrix
        /// </summary>
        /// <param name="matrixId">The matrix ID to get status options for</param>
        /// <param name="activeOnly">Whether to return only active status options (default: true)</param>
        /// <returns>Tuple with response data and success status</returns>
        public async Task<(StatusOptionsResponse? Response, bool Success)> GetStatusOptionsAsync(string matrixId, bool activeOnly = true)
        {
            try
            {
                await EnsureValidTokenAsync();

                // Built the same way as the priority endpoint, e.g.
                // "clash-matrices/m1/status-options?activeOnly=False" when activeOnly is false.
                var endpoint = $"{"clash-matrices/{matrixId}/status-options".Replace("{matrixId}", matrixId)}?activeOnly={activeOnly}";

                Logger?.Info($"Fetching status options for matrix: {matrixId}, activeOnly: {activeOnly}");

                var response = await GetAsync(endpoint);

                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    var statusOptionsResult = JsonConvert.DeserializeObject<StatusOptionsResponse>(content);

                    // A null deserialized body throws on StatusOptions and is handled by the catch
                    // below.
                    Logger?.Info($"Successfully retrieved {statusOptionsResult.StatusOptions?.Count ?? 0} status options for matrix {matrixId}");
                    return (statusOptionsResult, true);
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    var errorMessage = GetErrorMessageForGetStatusOptions(response.StatusCode, errorContent);
                    Logger?.Error($"Failed to get status options for matrix {matrixId}: {errorMessage}");
                    return (null, false);
                }
            }
            catch (Exception ex)
            {
                Logger?.Error(ex, $"Exception getting status options for matrix {matrixId}");
                return (null, false);
            }
        }
        #endregion

        #region AI Conversations (Tool-Based Chat)

        /// <summary>
        /// Resolve a conversation by chat session id without creating a new conversation when none exists.
        /// </summary>
        public async Task<(AIConversation? Conversation, bool Success)> GetExistingAIConversationAsync(string sessionId)
        {
            try
            {
                // Resolves the relative path against ApiEndpoints.BaseUrl using Uri combination
                // rules, so a base path without a trailing slash loses its last segment.
                var builder = new UriBuilder(new Uri(new Uri(ApiEndpoints.BaseUrl), "ai/conversations"));
                if (!string.IsNullOrEmpty(sessionId))
                    builder.Query = "sessionId=" + sessionId;
                var listResponse = await GetAsync(builder.ToString());
                if (!listResponse.IsSuccessStatusCode)
                    return (null, false);

                var listContent = await listResponse.Content.ReadAsStringAsync();
                var conversations = JsonConvert.DeserializeObject<List<AIConversation>>(listContent);
                // Picks the conversation that has the most messages, counting null Messages as 0.
                // For counts 2, 5 and 0, the one with 5 is chosen. Ties keep the server's order
                // because OrderByDescending is stable. An empty or null list gives (null, false).
                var chosen = conversations?.OrderByDescending(c => c.Messages != null ? c.Messages.Count : 0).FirstOrDefault();
                return (chosen, chosen != null);
            }
            catch (Exception)
            {
                // Every exception is swallowed here without logging, unlike GetConversationsAsync.
                return (null, false);
            }
        }

        /// <summary>
        /// Get conversations filtered by UI surface and/or session. Both params are optional.
        /// </summary>
        public async Task<(List<AIConversationSummary>?, bool)> GetConversationsAsync(string? sessionId = null, string? surface = null)
        {
            try
            {
                // Uses ApiEndpoints.AiConversations as the path instead of a literal string.
                var builder = new UriBuilder(new Uri(new Uri(ApiEndpoints.BaseUrl), ApiEndpoints.AiConversations));
                var qs = new List<string>();
                if (!string.IsNullOrEmpty(sessionId)) qs.Add("sessionId=" + sessionId);
                if (!string.IsNullOrEmpty(surface)) qs.Add("surface=" + surface);
                // The query is set only when at least one filter is present. For example,
                // sessionId "s1" and surface "chat" give "sessionId=s1&surface=chat".
                if (qs.Count > 0) builder.Query = string.Join("&", qs);
                HttpResponseMessage response = await GetAsync(builder.ToString());
                if (!response.IsSuccessStatusCode)
                    return (null, false);

                var content = await response.Content.ReadAsStringAsync();
                var data = JsonConvert.DeserializeObject<List<AIConversationSummary>>(content);
                // An empty JSON array counts as success with an empty list; only a null
                // deserialization result counts as failure.
                return (data, data != null);
            }
            catch (Exception ex)
            {
                Logger?.Warn(ex, "Could not list conversations");
                return (null, false);
            }
        }

        #endregion
        #region Helper Methods

        /// <summary>
        /// Fetches orchestration status from the status URI exactly as passed in. A successful
        /// status code returns the parsed status, and any other code is logged and reported as
        /// (null, false).
        /// </summary>
        private async Task<(OrchestrationStatus? Response, bool Success)> GetCreationStatusByRequestIdAsync(string statusQueryGetUri, CancellationToken cancellationToken)
        {
            try
            {
                // ClashPublishStatusTimeout bounds this single request. ConfigureAwait(false)
                // keeps the continuation off the caller's synchronization context.
                var response = await SendPublishOperationAsync(HttpMethod.Get, statusQueryGetUri, null, null, timeout: ClashPublishStatusTimeout, cancellationToken: cancellationToken).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    var status = JsonConvert.DeserializeObject<OrchestrationStatus>(content);
                    return (status, true);
                }

                Logger.Warn("Failed to get clash set creation status. Status code: {StatusCode}", response.StatusCode);
                return (null, false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // An OperationCanceledException while the caller's token is not cancelled is
                // treated as the timeout firing, so it becomes an ordinary failure result.
                Logger.Warn("Clash set creation status request timed out");
                return (null, false);
            }
            catch (OperationCanceledException)
            {
                // This catch rethrows cancellation that the caller requested. It must stay after
                // the filtered catch, or timeouts would also be rethrown.
                throw;
            }
            catch (Exception ex)
            {
                // Any other error, including a JSON parse failure, is logged and reported as
                // (null, false).
                Logger.Error(ex, "Error getting clash set creation status");
                return (null, false);
            }
        }

        /// <summary>
        /// Looks up creation status by clash set id rather than by status URI. The timeout and
        /// cancellation handling is the same as in GetCreationStatusByRequestIdAsync.
        /// </summary>
        private async Task<(OrchestrationStatus? Response, bool Success)> GetClashSetCreationStatusAsync(string clashSetId, CancellationToken cancellationToken)
        {
            try
            {
                // A null, empty or whitespace id fails immediately without sending any request.
                if (string.IsNullOrWhiteSpace(clashSetId))
                    return (null, false);

                // For example, id "abc" produces "clash-sets/abc/creation-status".
                var endpoint = string.Format("clash-sets/{0}/creation-status", clashSetId);
                var response = await SendPublishOperationAsync(HttpMethod.Get, endpoint, null, null, timeout: ClashPublishStatusTimeout, cancellationToken: cancellationToken).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    var status = JsonConvert.DeserializeObject<OrchestrationStatus>(content);
                    return (status, true);
                }

                Logger.Warn("Failed to get clash set creation status by id {ClashSetId}. Status code: {StatusCode}", clashSetId, response.StatusCode);
                return (null, false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The caller's token was not cancelled, so this cancellation came from the status
                // timeout and is reported as a failure for this id.
                Logger.Warn("Clash set creation status request timed out for {ClashSetId}", clashSetId);
                return (null, false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation requested by the caller propagates so that polling loops above can
                // stop.
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error getting clash set creation status by id {ClashSetId}", clashSetId);
                return (null, false);
            }
        }
        #endregion
    }
}
