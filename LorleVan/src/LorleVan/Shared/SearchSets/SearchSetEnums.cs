namespace LorleVan.Shared.SearchSets;

public enum MatrixConflictMode { Overwrite, Skip }

public enum SearchConditionSource { ElementProperty, GridLocation }

/// <summary>
/// The members carry explicit numbers, so the stored integer stays fixed if they are reordered.
/// </summary>
public enum SearchLocationDepth
{
    Self = 0,
    Descendants = 1,
    SelfAndDescendants = 2
}

/// <summary>
/// Defined and NotDefined test only for presence and need no comparison value.
/// </summary>
public enum SearchOperator
{
    Equals,
    NotEquals,
    Contains,
    Wildcard,
    GreaterThan,
    GreaterThanOrEqual,
    LessThan,
    LessThanOrEqual,
    Defined,
    NotDefined
}

public enum SearchScopeKind { WholeModel, CurrentSelection }
/// <summary>
/// These codes can be reported per group or condition, so one definition may yield several of them.
/// </summary>
public enum SearchSetValidationCode
{
    MissingName,
    NoGroups,
    EmptyGroup,
    IncompleteCondition,
    NoEnabledConditions
}
