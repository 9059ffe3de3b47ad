using System.ComponentModel.DataAnnotations;

namespace IxlaZo.Shared.Models;

/// <summary>Allowed export formats.</summary>
public static class ExportFormatWire
{
    public const string Xlsx = "xlsx";
    public const string Csv = "csv";
    public const string Bcf = "bcf";
}

/// <summary>Scope values accepted by the export endpoint.</summary>
public static class ExportScopeWire
{
    public const string AllInSet = "allInSet";
    public const string SelectedIds = "selectedIds";
}
