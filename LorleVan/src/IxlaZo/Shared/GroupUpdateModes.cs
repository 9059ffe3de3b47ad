using System.Diagnostics.CodeAnalysis;
using IxlaZo.Shared.Models;
using IxlaZo.Shared.Services;

namespace IxlaZo.Shared;

// Group-title update mode constants.
public static class GroupUpdateModes
{
    /// <summary>
    /// Preserve keeps existing group titles, and Overwrite replaces them.
    /// </summary>
    public const string Overwrite = "overwrite";
    public const string Preserve = "preserve";
}
