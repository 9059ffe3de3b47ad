namespace LorleVan.Shared.Helpers;

using LorleVan.Shared.Models;

/// <summary>
/// Converts existing normalized PropertyKey references into typed bindings without changing stored
/// catalog/profile/rule models. Values remain model data; evaluators use explicit materialized keys.
/// </summary>
public static class ModelPropertyReferenceAdapter
{
    /// <summary>
    /// Wraps a property key as a model-property binding; the key is copied so later edits to the
    /// binding never reach the stored catalog or profile key.
    /// </summary>
    public static ModelLabelBinding FromLegacy(PropertyKey property, SegmentRule? segment = null) => new()
    {
        Mode = ModelLabelBindingMode.ModelProperty,
        Property = Clone(property),
        Segment = segment,
    };

    /// <summary>
    /// Only model-property bindings with a property map back to a key; any other mode or a null
    /// binding yields null, and the result is again a copy.
    /// </summary>
    public static PropertyKey? ToLegacy(ModelLabelBinding? binding)
        => binding?.Mode == ModelLabelBindingMode.ModelProperty && binding.Property is not null
            ? Clone(binding.Property)
            : null;

    private static PropertyKey Clone(PropertyKey property) => new()
    {
        Category = property.Category,
        Name = property.Name,
        InternalCategory = property.InternalCategory,
        InternalName = property.InternalName,
    };
}
