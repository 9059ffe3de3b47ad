namespace LorleVan.Revit.Session;

/// <summary>The states of the Revit account model.</summary>
internal enum AccountState
{
    /// <summary>
    /// Starting is the first member and so the enum's default value.
    /// </summary>
    Starting,
    SignedOut,
    MfaRequired,
    CheckingAccess,
    Ready,
    NotEntitled,
}
