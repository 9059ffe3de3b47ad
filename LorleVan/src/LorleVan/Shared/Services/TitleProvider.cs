namespace LorleVan.Shared.Services;

public enum TitleOutcome { Success, Failed, Skipped }
/// <summary>
/// Written and Committed are separate steps, so a title can be written but not yet committed.
/// </summary>
public enum TitleCommitStatus { NotAttempted, Written, Committed, Failed }

/// <summary>
/// Edited marks a row the user changed after it was generated.
/// </summary>
public enum ReviewRowStatus
{
    Pending,
    Generated,
    Edited,
    Failed,
    Skipped,
    Rejected
}

public interface ILocalBatchTitleProvider
{
    string BatchModelId { get; }
}

/// <summary>
/// Source of clash titles.
/// </summary>
public interface IClashTitleProvider
{
    /// <summary>
    /// Callers limit their concurrent GetTitleAsync calls to MaxParallelism.
    /// </summary>
    string Description { get; }

    /// <summary>Maximum safe parallel title requests for the active provider.</summary>
    int MaxParallelism { get; }

    Task<TitleResult> GetTitleAsync(ClashTitleRequest request, CancellationToken cancellationToken);
}
