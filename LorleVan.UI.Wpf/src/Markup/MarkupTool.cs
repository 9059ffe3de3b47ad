namespace LorleVan.UI.Wpf.Markup;

/// <summary>
/// The drawing tools the markup editor offers.
/// </summary>
public enum MarkupTool
{
    /// <summary>
    /// Freehand, arrow, rectangle and text annotations drawn over the image.
    /// </summary>
    Pen,
    Arrow,
    Rectangle,
    Text,
    /// <summary>Crop the image to a rectangle the reviewer drags.</summary>
    Crop,
}
