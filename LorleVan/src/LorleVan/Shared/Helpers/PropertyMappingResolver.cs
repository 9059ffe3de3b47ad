namespace LorleVan.Shared.Helpers;

using System;
using System.Collections.Generic;
using System.Globalization;
using LorleVan.Shared.Models;
using IxlaZo.Shared.Models;

/// <summary>
/// Resolves a label's mapped values from a per-item model property chain.
///
/// The item's own value for the label is used when present. Otherwise the label's mapping is
/// walked NEAREST first through the chain: Self -> Parent -> Grandparent.
///
/// Element id labels are resolved through the Revit element instance found in the chain.
/// </summary>
public static class PropertyMappingResolver
{
    /// <summary>
    /// Internal Category tags an element id is written under.
    /// </summary>
    public const string RevitElementIdCategory = "LcRevitId";
    public const string IfcElementIdCategory = "LcATFIFCId";

    /// <summary>
    /// Merges an override config over a base config. Each identifier the override leaves unset
    /// falls back to the same identifier of the base — never a whole-config replace.
    /// </summary>
    public static PropertyMappingConfig Resolve(PropertyMappingConfig baseConfig, PropertyMappingConfig overrideConfig)
    {
        // With no base, the override is cloned as is, and with neither config a default is
        // created.
        if (baseConfig == null) return overrideConfig?.Clone() ?? PropertyMappingConfig.CreateDefault(string.Empty);
        if (overrideConfig == null) return baseConfig.Clone();

        // The merge starts from a clone, so neither input is changed by the override.
        var merged = baseConfig.Clone();
        merged.SetNameIdentifier(Pick(overrideConfig.GetNameIdentifier(), baseConfig.GetNameIdentifier()));
        merged.SetElementIdIdentifier(Pick(overrideConfig.GetElementIdIdentifier(), baseConfig.GetElementIdIdentifier()));
        merged.SetCategoryIdentifier(Pick(overrideConfig.GetCategoryIdentifier(), baseConfig.GetCategoryIdentifier()));
        merged.SetLayerLevelIdentifier(Pick(overrideConfig.GetLayerLevelIdentifier(), baseConfig.GetLayerLevelIdentifier()));
        merged.SetTypeIdentifier(Pick(overrideConfig.GetTypeIdentifier(), baseConfig.GetTypeIdentifier()));
        merged.SetDisciplineIdentifier(Pick(overrideConfig.GetDisciplineIdentifier(), baseConfig.GetDisciplineIdentifier()));
        return merged;
    }

    /// <summary>
    /// An identifier that is null or empty counts as unset, so the base identifier shows through.
    /// </summary>
    private static PropertyIdentifier Pick(PropertyIdentifier over, PropertyIdentifier baseId)
        => over == null || over.IsEmpty() ? baseId : over;

    public static string ResolveMappedValue(
        string valueAtTarget,
        PropertyIdentifier mapping,
        Func<IReadOnlyList<ModelPropertyValue>> chain)
    {
        // A non-blank value already on the target always wins, and the chain is never read in that
        // case.
        if (!string.IsNullOrWhiteSpace(valueAtTarget)) return valueAtTarget;
        if (mapping == null || !mapping.IsValid() || chain == null) return null;
        // The chain is built lazily, so it is only materialised once a mapping walk is actually
        // needed.
        return FindNearest(mapping, chain());
    }

    public static string ResolveElementId(
        string valueAtTarget,
        string targetInternalCategory,
        PropertyIdentifier mapping,
        Func<IReadOnlyList<IReadOnlyList<ModelPropertyValue>>> nodes)
    {
        // Element id tabs must yield the canonical instance id even when the target carries a raw
        // value, so they skip the early return below.
        var needsCanonicalElementId =
            string.Equals(targetInternalCategory, RevitElementIdCategory, StringComparison.Ordinal) ||
            string.Equals(targetInternalCategory, IfcElementIdCategory, StringComparison.Ordinal);

        if (!string.IsNullOrWhiteSpace(valueAtTarget) && !needsCanonicalElementId) return valueAtTarget;

        var allNodes = nodes?.Invoke() ?? Array.Empty<IReadOnlyList<ModelPropertyValue>>();
        var instance = RevitElementIdentity.FindInstance(allNodes);
        var chain = RevitElementIdentity.Flatten(allNodes);

        // A Revit id label returns only the instance id, never a raw chain value; with no instance
        // it returns null.
        if (string.Equals(targetInternalCategory, RevitElementIdCategory, StringComparison.Ordinal) ||
            IsElementIdTabMapping(mapping, chain, RevitElementIdCategory))
            return instance?.ElementId;

        if (string.Equals(targetInternalCategory, IfcElementIdCategory, StringComparison.Ordinal) ||
            IsElementIdTabMapping(mapping, chain, IfcElementIdCategory))
        {
            // The IFC id prefers an instance decoded from a Revit-written IFC node, then the raw
            // target value, then a mapped lookup.
            if (instance != null && instance.FromIfc) return instance.ElementId;
            if (!string.IsNullOrWhiteSpace(valueAtTarget)) return valueAtTarget;
            if (mapping == null || !mapping.IsValid()) return null;
            return FindNearest(mapping, chain);
        }

        if (mapping == null || !mapping.IsValid())
            return instance?.ElementId;

        // The owning instance's own properties are searched before the merged chain, so a nearer
        // node's value cannot hide the instance's value.
        var resolved = FindNearest(mapping, instance?.Properties) ?? FindNearest(mapping, chain);
        // An unresolved mapping falls back to the instance element id rather than returning null.
        if (string.IsNullOrWhiteSpace(resolved)) return instance?.ElementId;

        return resolved;
    }

    /// <summary>
    /// Resolves a value on the owning element instance first, then falls back to the normal
    /// nearest mapping walk.
    /// </summary>
    public static string ResolveInstanceValue(
        string valueAtTarget,
        PropertyIdentifier mapping,
        RevitInstanceIdentity instance,
        Func<IReadOnlyList<ModelPropertyValue>> chain)
    {
        if (instance != null && mapping != null && mapping.IsValid())
        {
            var onInstance = FindNearest(mapping, instance.Properties);
            if (!string.IsNullOrWhiteSpace(onInstance)) return onInstance;
        }

        return ResolveMappedValue(valueAtTarget, mapping, chain);
    }

    /// <summary>
    /// Normalizes a Revit element id for cross-format comparison:
    /// - plain numeric ids pass through,
    /// - "Pipe Segments:2590252" keeps the part after the last colon,
    /// - anything else returns null.
    /// </summary>
    public static string NormalizeRevitElementId(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;

        var candidate = raw.Trim();
        // The last colon is used, so "Pipe Segments:2590252" keeps 2590252 even when the category
        // text holds colons too.
        var colon = candidate.LastIndexOf(':');
        if (colon >= 0) candidate = candidate.Substring(colon + 1).Trim();

        if (!long.TryParse(candidate, NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture, out var numeric))
            return null;

        // Re-formatting after parsing canonicalises the text, so "007" and "+7" both become "7".
        return numeric.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private static bool IsElementIdTabMapping(
        PropertyIdentifier mapping,
        IReadOnlyList<ModelPropertyValue> chain,
        string tab)
    {
        if (mapping == null || !mapping.IsValid()) return false;
        if (string.Equals(mapping.InternalCategory, tab, StringComparison.Ordinal)) return true;
        // A mapping also counts as an id tab when some chain entry with the same display Category
        // is written under that tab.
        foreach (var item in chain)
        {
            if (item?.Property == null) continue;
            if (string.Equals(item.Property.InternalCategory, tab, StringComparison.Ordinal) &&
                string.Equals(item.Property.Category, mapping.Category, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Matches on Category + Property, ignoring InternalCategory. The first match walking
    /// nearest-first wins.
    /// </summary>
    private static string FindNearest(PropertyIdentifier mapping, IReadOnlyList<ModelPropertyValue> chain)
    {
        if (chain == null) return null;

        foreach (var item in chain)
        {
            var property = item?.Property;
            if (property == null) continue;

            // Blank values are skipped, so an empty nearer entry lets a farther node supply the
            // value.
            if (string.IsNullOrWhiteSpace(item.Value)) continue;
            if (!string.Equals(property.Category, mapping.Category, StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.Equals(property.Name, mapping.Property, StringComparison.OrdinalIgnoreCase)) continue;

            return item.Value;
        }

        return null;
    }
}
