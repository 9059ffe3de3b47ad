/*
 * Stores a DockMode per surface string; Load can return null.
 */
namespace LorleVan.UI.Wpf.Chat;

public interface IDockModeStore
{
    DockMode? Load(string surface);

    void Save(string surface, DockMode mode);
}
