using IxlaZo.Shared;

namespace LorleVan.UI.Wpf.Chat;

/// <summary>
/// Source of the project's saved clash sets; check CanLoad before calling LoadAsync, and retry when
/// Ok is false.
/// </summary>
public interface IClashSetList
{
    /// <summary>
    /// False where the set list can't be loaded.
    /// </summary>
    bool CanLoad { get; }

    /// <summary>
    /// Loads the project's saved clash sets. The bool result is false
    /// on a failure so a follow-up call can retry.
    /// </summary>
    System.Threading.Tasks.Task<(System.Collections.Generic.List<IxlaZo.Shared.ClashSetSummaryDto> Sets, bool Ok)> LoadAsync();
}
