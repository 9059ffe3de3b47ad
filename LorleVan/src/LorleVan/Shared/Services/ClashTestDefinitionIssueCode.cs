using IxlaZo.Shared.Models;

namespace LorleVan.Shared.Services;

/// <summary>
/// These codes cover the name, type, tolerance and both selections, so one definition can fail
/// several checks at once.
/// </summary>
public enum ClashTestDefinitionIssueCode
{
    MissingName,
    DuplicateName,
    MissingTestType,
    InvalidTolerance,
    MissingSetA,
    MissingSetB,
    SelectionsMustDiffer
}
