namespace LorleVan.Shared.Services;

/// <summary>
/// ApplyAsync and EnqueueAnalysisAsync take an expected revision, so they act only on the
/// assignment revision the caller last read.
/// </summary>
public interface IPreparedMatrixClient
{
    Task<PreparedMatrixAssignment> ReadAsync(
        string setId,
        CancellationToken cancellationToken);

    Task ValidateAsync(
        string matrixId,
        string? existingSetId,
        string? projectId,
        CancellationToken cancellationToken);

    Task<PreparedMatrixAssignment> ApplyAsync(
        string setId,
        string matrixId,
        string expectedRevision,
        CancellationToken cancellationToken);

    /// <summary>
    /// The request key is passed so that a repeated enqueue can be recognised as the same request,
    /// and the returned string identifies the queued analysis.
    /// </summary>
    Task<string> EnqueueAnalysisAsync(
        string setId,
        string requestKey,
        string expectedRevision,
        CancellationToken cancellationToken);
}

public enum PreparedMatrixChoiceMode
{
    Default,
    Selected,
    None
}
