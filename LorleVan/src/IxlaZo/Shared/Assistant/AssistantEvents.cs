using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IxlaZo.Shared.Models;

namespace IxlaZo.Shared.Assistant;

/// <summary>
/// These strings are the event names on the wire and must match the server exactly. Each one maps
/// to an IAssistantUiSink callback.
/// </summary>
public static class AssistantEventNames
{
    public const string TurnStarted        = "turn_started";
    public const string TextDelta          = "text_delta";
    public const string ToolStarted        = "tool_started";
    public const string ToolCompleted      = "tool_completed";
    public const string ClashPreview       = "clash_preview";
    /// <summary>
    /// The server pauses the turn here, and the client returns results through
    /// StreamToolResultsAsync under the same turn id.
    /// </summary>
    public const string AwaitingClientTools = "awaiting_client_tools";
    public const string Suggestions        = "suggestions";
    public const string TurnCompleted      = "turn_completed";
    public const string Error              = "error";
    public const string Choices            = "choices";
    public const string MatrixClasses      = "matrix_classes";
    public const string MatrixMappingRequested = "matrix_mapping_requested";
    public const string MatrixCreated      = "matrix_created";
    public const string AnalysisStarted    = "analysis_started";
    public const string ClashUpdated       = "clash_updated";
    public const string UsageStatus        = "usage_status";
    public const string SessionStatus      = "session_status";
    public const string SessionEnded       = "session_ended";
    public const string Evidence           = "evidence";
}

public interface IAssistantTransport
{
    /// <summary>
    /// Events are delivered through onEvent while the stream runs, and the task finishes when the
    /// stream ends.
    /// </summary>
    Task StreamTurnAsync(string sessionId, AssistantTurnRequest request, Action<AssistantEvent> onEvent, CancellationToken ct);
    Task StreamToolResultsAsync(string sessionId, string turnId, List<ClientToolResult> results, Action<AssistantEvent> onEvent, CancellationToken ct);
    Task<ClashPreviewPayload> QueryClashCardsAsync(JObject filterArgs, CancellationToken ct);
}

public interface IAssistantUiSink
{
    void OnTurnStarted(string turnId);
    void OnTextDelta(string text);
    void OnToolStarted(string toolCallId, string tool, string label);
    void OnToolCompleted(string toolCallId, bool ok, string summary);
    void OnClashPreview(ClashPreviewPayload payload);
    void OnChoices(ChoicesPayload payload);
    void OnSuggestions(List<string> suggestions);
    void OnTurnCompleted(TurnCompletedPayload payload);
    void OnError(string code, string message);
    void OnClashUpdated(ClashUpdatedPayload payload);
    void OnMatrixClasses(MatrixClassesPayload payload);
    void OnMatrixMappingRequested(MatrixMappingPayload payload);
    void OnMatrixCreated(MatrixCreatedPayload payload);
    void OnAnalysisStarted(AnalysisStartedPayload payload);
    void OnUsageStatus(UsageStatusPayload payload);
    void OnSessionStatus(SessionStatusPayload payload);
    void OnSessionEnded(SessionEndedPayload payload);
    void OnEvidence(EvidencePayload payload);
}
