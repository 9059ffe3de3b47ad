using System;

namespace LorleVan.Shared.Entitlement;

/// <summary>Why an entitlement check blocks the product.</summary>
public enum EntitlementBlockReason
{
    /// <summary>
    /// None means the product is not blocked.
    /// </summary>
    None,
    ServerDenied,
    NeverValidated,
    StalenessExceeded,
    SubscriptionExpired,
    IdentityMismatch,
    SignatureInvalid,
    /// <summary>
    /// Time appears to have moved backward past the saved high-water mark.
    /// </summary>
    ClockRollback,
}

/// <summary>Result of an entitlement validation against the server.</summary>
public enum EntitlementOutcome
{
    Valid,
    Denied,
    /// <summary>
    /// The server could not be reached. This is not a denial, and staleness rules decide what
    /// follows.
    /// </summary>
    Unreachable,
}

/// <summary>Persists the entitlement token and the clock high-water mark.</summary>
public interface IEntitlementStore
{
    string LoadToken();

    void SaveToken(string token);

    DateTimeOffset? LoadHighWaterMark();

    /// <summary>
    /// Keeping the latest time seen is what makes a rollback of the clock detectable.
    /// </summary>
    void SaveHighWaterMark(DateTimeOffset t);
}

/// <summary>The identity the stored entitlement belongs to.</summary>
public interface IStoredIdentity
{
    /// <summary>
    /// Compared with the entitlement to detect an identity mismatch.
    /// </summary>
    string Email { get; }
}
