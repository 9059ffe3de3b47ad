using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LorleVan.Shared.Models;

/// <summary>
/// StringEnumConverter writes these values as their member names, so renaming a member changes the
/// JSON and breaks data already stored under the old name.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum MatrixOriginKind
{
    Legacy,
    ModelProfile,
    ClashSet,
    Manual
}

[JsonConverter(typeof(StringEnumConverter))]
public enum ModelAssignmentField
{
    SourceLabel,
    Discipline,
    Definition
}

[JsonConverter(typeof(StringEnumConverter))]
public enum ModelLabelBindingMode
{
    Unspecified,
    TypedValue,
    ModelProperty
}

[JsonConverter(typeof(StringEnumConverter))]
public enum ModelMappingDiagnosticSeverity
{
    Error,
    Warning
}
