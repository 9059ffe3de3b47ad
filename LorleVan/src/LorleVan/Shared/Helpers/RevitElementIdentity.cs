namespace LorleVan.Shared.Helpers;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using LorleVan.Shared.Models;

/// <summary>
/// One Revit element instance resolved from an owning node's properties.
/// </summary>
public sealed class RevitInstanceIdentity
{
    /// <summary>0 = this node, 1 = parent, 2 = grandparent.</summary>
    public int NodeIndex { get; set; }

    /// <summary>
    /// Numeric id as normalised by NormalizeRevitElementId.
    /// </summary>
    public string ElementId { get; set; }

    /// <summary>Canonical GUID of the instance, lowercase hyphenated.</summary>
    public string ExportGuid { get; set; }

    /// <summary>IFC GUID as read from the node.</summary>
    public string IfcGuid { get; set; }

    /// <summary>
    /// The instance came from the imported-IFC representation of an element authored in Revit.
    /// The element id came from the IFC tag.
    /// </summary>
    public bool FromIfc { get; set; }

    /// <summary>Derived per-instance UniqueId.</summary>
    public string UniqueId => RevitElementIdentity.DeriveUniqueId(ExportGuid, ElementId);

    /// <summary>
    /// The owning node's own properties, without parent or grandparent entries.
    /// </summary>
    public IReadOnlyList<ModelPropertyValue> Properties { get; set; } = Array.Empty<ModelPropertyValue>();
}

/// <summary>
/// Revit element identity matching across a clashing item's node chain (self, parent,
/// grandparent), without depending on the Revit API.
/// </summary>
public static class RevitElementIdentity
{
    // Category/property tags written by the Revit clash generator.
    public const string ElementIdCategory = "LcRevitId";

    // Open area node and its instance GUID.
    public const string ItemCategory = "LcOaNode";
    public const string ItemGuidProperty = "LcOaNodeGuid";

    public const string ElementCategory = "LcRevitData_Element";

    public const string IfcGuidProperty = "lcldrevit_parameter_-1019000";

    // IFC element tab of an imported IFC node.
    public const string IfcElementCategory = "lcatfconsumer_Element_tab";
    public const string IfcGlobalIdProperty = "lcatfconsumer_parameter_GlobalId";
    public const string IfcTagProperty = "lcatfconsumer_parameter_Tag";

    // The IFC file behind the node.
    public const string IfcFileCategory = "lcatfconsumer_File";
    public const string IfcOriginalSystemProperty = "lcatfconsumer_OriginalSystem";
    public const string IfcApplicationNameProperty = "lcatfconsumer_AppName";

    /// <summary>
    /// The 64-character IFC base-64 alphabet; each digit carries 6 bits.
    /// </summary>
    private const string IfcGuidAlphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

    /// <summary>Finds which node in the chain holds the Revit element instance, if any.</summary>
    public static RevitInstanceIdentity FindInstance(IReadOnlyList<IReadOnlyList<ModelPropertyValue>> nodes)
    {
        if (nodes == null) return null;

        // Computed once for the whole chain, because the file node naming Revit may sit on another
        // node than the element.
        var writtenByRevit = WrittenByRevit(nodes);

        // Nearest first: this node, then parent, then grandparent.
        for (var nodeIndex = 0; nodeIndex < nodes.Count; nodeIndex++)
        {
            var node = nodes[nodeIndex];
            if (node == null) continue;

            string elementId = null, ifcGuid = null, itemGuid =
                null, ifcElementGuid = null, ifcElementIdTag = null;
            var hasNativeElementTab = false;
            foreach (var value in node)
            {
                var key = value?.Property;
                if (key == null) continue;

                if (Is(key.InternalCategory, ElementIdCategory))
                {
                    // Only the first parsable id on a node is kept.
                    elementId ??= PropertyMappingResolver.NormalizeRevitElementId(value.Value);
                }
                else if (Is(key.InternalCategory, ItemCategory) && Is(key.InternalName, ItemGuidProperty))
                {
                    itemGuid ??= NormaliseGuid(value.Value);
                }
                else if (Is(key.InternalCategory, ElementCategory))
                {
                    hasNativeElementTab = true;
                    if (ifcGuid == null && IsIfcGuid(key) && !string.IsNullOrWhiteSpace(value.Value)) ifcGuid = value.Value.Trim();
                }
                else if (writtenByRevit && Is(key.InternalCategory, IfcElementCategory))
                {
                    if (Is(key.InternalName, IfcGlobalIdProperty))
                        ifcElementGuid ??= value.Value?.Trim();
                    else if (Is(key.InternalName, IfcTagProperty)) ifcElementIdTag ??= value.Value;
                }
            }

            // A native instance needs both an element id and either a node GUID or the Revit
            // element tab, so a stray id tag alone is not enough.
            if (elementId != null && (itemGuid != null || hasNativeElementTab))
                return new RevitInstanceIdentity
                {
                    NodeIndex = nodeIndex, ElementId = elementId, ExportGuid = itemGuid,
                    IfcGuid = ifcGuid, Properties = node
                };

            // Otherwise an IFC element counts only when both its GlobalId decodes and its Tag
            // parses as a numeric element id.
            var decodedIfc = DecodeIfcGuid(ifcGuid: ifcElementGuid);
            var ifcElementId = PropertyMappingResolver.NormalizeRevitElementId(raw: ifcElementIdTag);
            if (decodedIfc != null && ifcElementId != null)
                return new RevitInstanceIdentity
                    {NodeIndex = nodeIndex, ElementId = ifcElementId, ExportGuid = decodedIfc, IfcGuid = ifcElementGuid, FromIfc = true, Properties = node};
        }

        // No node qualified, so callers fall back to their own source.
        return null;
    }

    /// <summary>
    /// True when an IFC file node names Revit as its original system or application.
    /// </summary>
    public static bool WrittenByRevit(IReadOnlyList<IReadOnlyList<ModelPropertyValue>> nodes)
    {
        if (nodes == null) return false;
        foreach (var node in nodes)
        {
            if (node == null) continue;
            foreach (var value in node)
            {
                var key = value?.Property;
                if (key is not {InternalCategory: IfcFileCategory}) continue;
                if ((Is(key.InternalName, IfcOriginalSystemProperty) || Is(key.InternalName, IfcApplicationNameProperty)) &&
                    (value.Value ?? string.Empty).IndexOf(value: "Revit", comparisonType: StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
        }

        return false;
    }

    /// <summary>Decodes an encoded 22-character IfcGUID into its canonical lowercase hyphenated GUID,
    /// or null when the value is not a valid encoding.</summary>
    public static string DecodeIfcGuid(string ifcGuid)
    {
        var text = ifcGuid?.Trim();
        // Exactly 22 characters encode 128 bits: 2 bits in the first digit plus 21 × 6 = 128.
        if (text == null || text.Length != 22) return null;

        var bytes = new byte[16];
        var buffer = 0;
        var bits = 0;
        var count = 0;
        for (var i = 0; i < text.Length; i++)
        {
            var digit = IfcGuidAlphabet.IndexOf(value: text[index: i]);
            // The first digit may hold only 2 bits, so digits above 3 would overflow 128 bits.
            if (digit < 0 || (i == 0 && digit > 3)) return null;

            buffer = (buffer << 6) | digit;
            // Only two bits are counted for the first digit, which is why it must be at most 3.
            bits += i == 0 ? 2 : 6;
            while (bits >= 8)
            {
                bits -= 8;
                bytes[count++] = (byte)(buffer >> bits);
                // Bits already emitted are cleared so the buffer never holds more than 13 bits.
                buffer &= (1 << bits) - 1;
            }
        }

        var hex = new StringBuilder(capacity: 32);
        foreach (var b in bytes) hex.Append(b.ToString(format: "x2", provider: CultureInfo.InvariantCulture));

        // A GUID that decodes to all zeros yields null through NormaliseGuid.
        return NormaliseGuid(hex.ToString());
    }

    /// <summary>
    /// Returns the node that holds the Revit element instance, walking up from
    /// <paramref name="clashingItem"/>. Returns <paramref name="compositeItem"/> unchanged when no
    /// instance is found or when the walk cannot be completed.
    /// </summary>
    public static T PropertySource<T>(
        T clashingItem, T compositeItem, Func<T, IReadOnlyList<IReadOnlyList<ModelPropertyValue>>> readNodes,
        Func<T, T> parent)
        where T : class
    {
        if (clashingItem == null || readNodes == null || parent == null) return compositeItem;

        RevitInstanceIdentity instance;
        try
        {
            instance = FindInstance(nodes: readNodes(clashingItem));
        }
        catch
        {
            // Any failure reading nodes falls back to the composite item rather than propagating.
            return compositeItem;
        }

        if (instance == null) return compositeItem;

        var node = clashingItem;
        // Walks up NodeIndex parents: 0 keeps the clashing item, 2 reaches the grandparent.
        for (var i = 0; i < instance.NodeIndex; i++)
        {
            try
            {
                node = parent(node);
            }
            catch
            {
                return compositeItem;
            }

            if (node == null) return compositeItem;
        }

        return node;
    }

    /// Derives the per-instance UniqueId: the GUID with the element id folded into its last
    /// block, followed by the element id as eight hex digits.
    public static string DeriveUniqueId(string exportGuid, string elementId)
    {
        var guid = NormaliseGuid(exportGuid);
        if (guid == null) return null;

        if (!long.TryParse(elementId?.Trim() ?? string.Empty, NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture, out var id)) return null;

        // The id must fit 32 bits, since it is written as eight hex digits.
        if (id < 0 || id > uint.MaxValue) return null;

        var elementBits = (uint)id;
        // Characters 28–35 of the hyphenated GUID are its last eight hex digits; with ...0000000a
        // and id 10 they fold to 00000000 and the suffix is 0000000a.
        var folded = Convert.ToUInt32(guid.Substring(28, 8), 16) ^ elementBits;
        return guid.Substring(0, 28) + folded.ToString("x8", CultureInfo.InvariantCulture) + "-" +
               elementBits.ToString("x8", CultureInfo.InvariantCulture);
    }

    /// Flattens the chain nearest-first, collapsing identical property paths (first wins).
    public static IReadOnlyList<ModelPropertyValue> Flatten(IReadOnlyList<IReadOnlyList<ModelPropertyValue>> nodes)
    {
        var results = new List<ModelPropertyValue>();
        if (nodes == null) return results;

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in nodes)
        {
            if (node == null) continue;

            foreach (var value in node)
            {
                var key = value?.Property;
                if (key == null) continue;

                // Lengths prefix each part so distinct category and name splits cannot produce the
                // same fingerprint string.
                var fingerprint = (key.InternalCategory ?? key.Category ?? string.Empty).Length + ":" +
                                  (key.InternalCategory ?? key.Category) +
                                  (key.InternalName ?? key.Name ?? string.Empty).Length + ":" +
                                  (key.InternalName ?? key.Name);
                if (!seen.Add(fingerprint)) continue;

                results.Add(value);
            }
        }

        return results;
    }

    private static bool IsIfcGuid(PropertyKey key)
        => Is(key.InternalName, IfcGuidProperty) ||
           string.Equals(key.Name, "IfcGUID", StringComparison.OrdinalIgnoreCase) ||
           string.Equals(key.Name, "IFC GUID", StringComparison.OrdinalIgnoreCase);

    private static bool Is(string value, string expected)
        => string.Equals(value, expected, StringComparison.Ordinal);

    private static string NormaliseGuid(string value)
    {
        // The empty GUID is treated as absent, like an unparsable value.
        if (!Guid.TryParse(value?.Trim() ?? string.Empty, out var guid) || guid == Guid.Empty) return null;

        return guid.ToString("D").ToLowerInvariant();
    }
}
