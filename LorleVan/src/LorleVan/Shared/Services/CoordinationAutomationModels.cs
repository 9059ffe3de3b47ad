using IxlaZo.Shared.Models;

namespace LorleVan.Shared.Services;

/// <summary>
/// Every value other than Match names a different way a binding has drifted from its source.
/// </summary>
public enum CoordinationBindingMatch
{
    Match,
    FingerprintDrift,
    SourceMismatch,
    FederationMismatch
}

public enum CoordinationManagedArtifactKind
{
    SearchSet,
    ClashTest
}

/// <summary>
/// Conflict is kept apart from Update so a managed artifact that was changed by hand is not
/// overwritten.
/// </summary>
public enum CoordinationReconcileAction
{
    Create,
    Update,
    Unchanged,
    Conflict,
    Remove
}

public enum CoordinationRuleReadinessState
{
    Ready,
    Missing,
    OutOfDate,
    Modified,
    Conflict,
    Inactive,
    AbsentModelClass,
    Skipped
}
