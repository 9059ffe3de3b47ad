/*
 * Lists the two modes a dock can take: Clashes and Wise.
 */
namespace LorleVan.UI.Wpf.Chat;

public enum DockMode { Clashes, Wise }
