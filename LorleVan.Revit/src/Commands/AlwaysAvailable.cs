/*
 * Keeps a Revit command enabled in every context, whatever is open or selected.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LorleVan.Revit.Commands;

public sealed class AlwaysAvailable : IExternalCommandAvailability
{
    /// <summary>
    /// Both arguments are ignored.
    /// </summary>
    public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories) => true;
}
