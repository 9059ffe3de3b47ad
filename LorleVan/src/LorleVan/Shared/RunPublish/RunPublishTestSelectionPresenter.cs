using System;
using System.Collections.Generic;

namespace LorleVan.Shared.RunPublish;

/// <summary>
/// Remembers inclusion-toggle anchors for batch publish test selection (Ctrl / Shift ranges).
/// </summary>
public sealed class RunPublishTestSelectionPresenter
{
    /// <summary>
    /// Only set from rows that can toggle, and left unchanged by range toggles, so repeated
    /// Shift-clicks keep pivoting on the same row.
    /// </summary>
    public Guid? AnchorId { get; private set; }

    public void RememberAnchor(RunPublishTestChoice choice)
    {
        // Null rows and rows that cannot toggle never become the anchor, so the previous anchor
        // stays in place.
        if (choice?.CanToggle == true)
        {
            AnchorId = choice.Id;
        }
    }

    public void ResetAnchor()
    {
        AnchorId = null;
    }

    /// <summary>
    /// Toggles inclusion for the target row. When <paramref name="extendFromAnchor"/> is true and both
    /// rows exist in <paramref name="visibleRows"/>, applies the target's new state across the range.
    /// </summary>
    public bool Toggle(
        IReadOnlyList<RunPublishTestChoice> visibleRows,
        RunPublishTestChoice target,
        bool extendFromAnchor)
    {
        if (target == null || !target.CanToggle)
        {
            return false;
        }

        // In range mode the new state comes from the clicked row alone. For example, if the target
        // is currently excluded, every toggleable row in the range becomes included.
        bool include = !target.Included;
        int targetIndex = IndexOf(visibleRows, target.Id);
        int anchorIndex = AnchorId.HasValue ? IndexOf(visibleRows, AnchorId.Value) : -1;

        // Falls back to a single-row toggle when not extending, or when the target or anchor is
        // absent from visibleRows (for example, filtered out). This also moves the anchor to the
        // target.
        if (!extendFromAnchor || targetIndex < 0 || anchorIndex < 0)
        {
            bool changed = target.SetIncluded(include, false);
            AnchorId = target.Id;
            return changed;
        }

        bool rangeChanged = false;
        // The range is inclusive in either direction: anchor 5 and target 2 touch rows 2 through
        // 5. The anchor is deliberately left unchanged here.
        int lo = Math.Min(anchorIndex, targetIndex);
        int hi = Math.Max(anchorIndex, targetIndex);
        for (int i = lo; i <= hi; i++)
        {
            RunPublishTestChoice row = visibleRows[i];
            // Null and locked rows inside the range are skipped rather than stopping the loop.
            if (row?.CanToggle == true)
            {
                rangeChanged |= row.SetIncluded(include, false);
            }
        }

        // True if at least one row actually changed state.
        return rangeChanged;
    }

    /// <summary>
    /// Returns the first match by Id, or -1 when the list is null or has no match.
    /// </summary>
    private static int IndexOf(IReadOnlyList<RunPublishTestChoice> choices, Guid id)
    {
        if (choices == null)
        {
            return -1;
        }

        for (int i = 0; i < choices.Count; i++)
        {
            if (choices[i]?.Id == id)
            {
                return i;
            }
        }

        return -1;
    }
}
