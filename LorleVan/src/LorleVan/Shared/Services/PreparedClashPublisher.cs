namespace LorleVan.Shared.Services;

/// <summary>
/// Capture, then publish. The submission given to onSubmission is the handle that ReconcileAsync
/// and ResumeAsync need after an interruption.
/// </summary>
public interface IPreparedClashPublisher
{
    Task<IReadOnlyList<PreparedContextModelChoice>> GetContextChoicesAsync(
        string? existingSetId,
        CancellationToken ct);

    Task<PreparedPublicationPayload> CaptureAsync(
        PreparedPublicationRequest request,
        CancellationToken ct,
        IProgress<PreparedPublicationProgress>? progress = null);

    /// <summary>
    /// onSubmission lets the caller save the submission as soon as it exists, so a publish cut off
    /// midway can still be found and resumed.
    /// </summary>
    Task<PreparedPublicationOutcome> PublishAsync(
        PreparedPublicationRequest request,
        PreparedPublicationPayload payload,
        CancellationToken ct,
        IProgress<PreparedPublicationProgress>? progress = null,
        Action<PreparedPublicationSubmission>? onSubmission = null);

    /// <summary>
    /// ReconcileAsync finds out what became of an earlier submission before any retry, so the same
    /// results are not published twice.
    /// </summary>
    Task<PreparedPublicationRecovery> ReconcileAsync(
        PreparedPublicationSubmission submission,
        CancellationToken ct);

    Task<PreparedPublicationOutcome> ResumeAsync(
        PreparedPublicationRequest request,
        PreparedPublicationPayload payload,
        PreparedPublicationSubmission submission,
        CancellationToken ct,
        IProgress<PreparedPublicationProgress>? progress = null,
        Action<PreparedPublicationSubmission>? onSubmission = null);
}

public enum PreparedContextMode
{
    KeepExisting,
    PublishSelection,
    RemoveAll,
    AttachLibrary
}

/// <summary>
/// Ambiguous covers a publish whose result is unknown. Resolve it through ReconcileAsync instead of
/// publishing again.
/// </summary>
public enum PreparedPublicationState
{
    Completed,
    CompletedWithWarnings,
    NothingToPublish,
    Failed,
    Ambiguous,
    Cancelled
}

public enum PreparedPublicationStepState
{
    NotRun,
    Skipped,
    Completed,
    Warning,
    Failed,
    Cancelled,
    Queued
}
