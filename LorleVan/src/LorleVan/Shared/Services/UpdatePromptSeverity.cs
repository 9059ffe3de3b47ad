namespace LorleVan.Shared.Services;

/// <summary>
/// The explicit values start at 1, so a default of 0 matches neither severity.
/// </summary>
public enum UpdatePromptSeverity
{
    Optional = 1,
    Required = 2,
}
