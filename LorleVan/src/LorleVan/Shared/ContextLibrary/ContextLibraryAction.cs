namespace LorleVan.Shared.ContextLibrary;

/// <summary>What a context-library save does with an existing entry.</summary>
public enum ContextLibraryAction
{
    /// <summary>
    /// Create adds an entry. Reuse keeps the existing one. Replace overwrites it.
    /// </summary>
    Create,
    Reuse,
    Replace,
}
