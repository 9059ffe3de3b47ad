namespace LorleVan.Shared.Services;

/// <summary>
/// None stands apart from Low, so a test with no issues is not shown as a low count.
/// </summary>
public enum ClashTestIssueVolume
{
    None,
    Low,
    Medium,
    High
}

public enum ClashTestManagerMode { Manage, Create }

public enum ClashTestRelativeTimeUnit
{
    JustNow,
    Minute,
    Hour,
    Day,
    Month,
    Year
}

/// <summary>
/// NoTests and NoFilterMatches tell apart an empty project and a filter that hides every test.
/// </summary>
public enum ClashTestSelectionEmptyState
{
    None,
    NoTests,
    NoFilterMatches
}
