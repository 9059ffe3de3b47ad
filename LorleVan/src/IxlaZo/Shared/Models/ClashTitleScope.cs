using System.Diagnostics.CodeAnalysis;

namespace IxlaZo.Shared.Models;

/// <summary>
/// GroupsOnly leaves individual clash titles unchanged.
/// </summary>
public enum ClashTitleScope
{
    IndividualOnly,
    IndividualAndGroups,
    GroupsOnly,
}
