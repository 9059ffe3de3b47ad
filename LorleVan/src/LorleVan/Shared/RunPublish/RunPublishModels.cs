namespace LorleVan.Shared.RunPublish;

/// <summary>
/// Run, group, title update, capture and publish each have their own call so a caller can report
/// and stop between steps.
/// </summary>
public interface IRunPublishOperations {
  bool IsDocumentCurrent { get; }

  Task<IReadOnlyList<RunPublishTest>> LoadTestsAsync(CancellationToken ct);
  Task<RunPublishTest> RunTestAsync(Guid id, CancellationToken ct);
  Task<RunPublishStepResult> GroupTestAsync(Guid id, CancellationToken ct);
  Task<RunPublishTitleResult> UpdateTitlesAsync(IReadOnlyList<Guid> ids, CancellationToken ct);
  /// <summary>
  /// The capture taken for a destination is handed back to PublishAsync, so capture must finish
  /// before publish is called.
  /// </summary>
  Task<RunPublishCapture> CaptureAsync(RunPublishDestination destination, CancellationToken ct);
  Task<RunPublishPublicationResult> PublishAsync(
      RunPublishDestination destination,
      RunPublishCapture capture,
      CancellationToken ct);
}

public enum RunPublishContextMode {
  KeepExisting,
  PublishSelection,
  RemoveAll,
  AttachLibrary
}

/// <summary>
/// Ambiguous sits apart from Failed and Completed, for an outcome the caller cannot yet classify as
/// either.
/// </summary>
public enum RunPublishState {
  Pending,
  Running,
  Completed,
  CompletedWithWarnings,
  NothingToPublish,
  Blocked,
  Failed,
  Cancelled,
  Ambiguous
}
