namespace LorleVan.Shared.Grouping;

/// <summary>How grouped values are bucketed.</summary>
public enum BucketingMode
{
    Exact,
    Bands,
}

/// <summary>Which part of a grid/level location is grouped on.</summary>
public enum GridComponent
{
    Level,
    Grid,
    GridLevel,
}

/// <summary>Which side of a clash a grouping reads.</summary>
public enum GroupingSide
{
    /// <summary>
    /// Pair reads both sides together. Either matches a value found on one side or the other.
    /// </summary>
    A,
    B,
    Pair,
    Either,
}

/// <summary>Where a grouping takes its values from.</summary>
public enum GroupingSource
{
    ElementProperty,
    GridLevel,
    ClashStatus,
    ClashDistance,
}
