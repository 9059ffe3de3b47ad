namespace LorleVan.Shared.Services;

/// <summary>
/// Stopping lies between a running state and Cancelled, so the UI can show a stop that has been
/// asked for but not yet observed by the worker.
/// </summary>
public enum TaskProgressLifecycleState
{
    /// <summary>The action is running on the user's machine (local executor).</summary>
    RunningLocal,

    /// <summary>The action is running on the server (cloud executor).</summary>
    RunningCloud,

    /// <summary>The action is on the server but no server-side control has been
    /// confirmed.</summary>
    RunningCloudUnconfirmed,

    /// <summary>Cancellation has been requested but the worker has not observed it yet.</summary>
    Stopping,

    /// <summary>The action completed successfully.</summary>
    Succeeded,

    /// <summary>The action completed but with non-fatal warnings.</summary>
    SucceededWithWarnings,

    /// <summary>The action failed before completion.</summary>
    Failed,

    /// <summary>The action was cancelled before it could complete.</summary>
    Cancelled,
}

/// <summary>
/// None means the progress view offers no button at all.
/// </summary>
public enum TaskProgressPrimaryAction
{
    Cancel,
    Detach,
    Close,
    None
}

public enum TaskProgressViewMode
{
    Expanded,
    Compact
}
