using IxlaZo.Shared.Models;

namespace LorleVan.Shared.Services;

/// <summary>
/// Detached and ConnectionLost are not final outcomes. The publish may still be running on the
/// server after the client stops watching it.
/// </summary>
public enum ClashPublishLifecycleState
{
    Queued,
    Processing,
    Retrying,
    Completed,
    CompletedWithWarnings,
    Failed,
    Detached,
    ConnectionLost
}

public enum ClashTestRunAvailability
{
    Ready,
    Running,
    UnsavedChanges,
    NoSelection,
    SelectionUnavailable
}

/// <summary>
/// Missing is separate from Failed, for a test that no longer exists rather than one whose run
/// failed.
/// </summary>
public enum ClashTestRunOutcomeKind
{
    Succeeded,
    Failed,
    Missing
}

public enum ClashTestSelectionKind
{
    SavedSetPair,
    SelfIntersection,
    Complex,
    Missing
}
