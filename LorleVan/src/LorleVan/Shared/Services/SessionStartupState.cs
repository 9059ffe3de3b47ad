namespace LorleVan.Shared.Services;

/// <summary>
/// Superseded is distinct from Offline and from the sign-in states.
/// </summary>
public enum SessionStartupState
{
    Online,
    Offline,
    ManualSignInRequired,
    MfaRequired,
    Superseded
}
