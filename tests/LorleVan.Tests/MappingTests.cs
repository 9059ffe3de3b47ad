/*
 * Checks how model-source mappings turn element properties into source labels and disciplines. It
 * also checks how mapping definitions, legacy configurations, binding copies, property lookups,
 * element ids and the on-disk cache keep their rules. Small helpers build keys, values and
 * bindings, and Tower supplies the one mapping most tests start from. That mapping has a typed
 * label, a discipline cut from the last dash segment of Item/Layer, and an L1 override to
 * Structural. Every call builds fresh objects, so no state passes between tests except the
 * temporary directory the cache test creates and deletes.
 */
using IxlaZo.Shared.Models;
using LorleVan.Shared.Helpers;
using LorleVan.Shared.Models;
using LorleVan.Shared.Services;

namespace LorleVan.Tests;

/// <summary>Model-source mappings: how each model source gets its label and discipline, and how element properties are found.</summary>
public class MappingTests
{
    private static PropertyKey Key(string category, string name) => new() { Category = category, Name = name };
    private static ModelPropertyValue Value(string category, string name, string value) => new() { Property = Key(category, name), Value = value };
    private static ModelLabelBinding Typed(string value) => new() { Mode = ModelLabelBindingMode.TypedValue, Value = value };
    /// <summary>
    /// Turns a legacy property key, with an optional segment rule, into a ModelProperty binding.
    /// </summary>
    private static ModelLabelBinding FromProperty(string category, string name, SegmentRule? segment = null) => ModelPropertyReferenceAdapter.FromLegacy(Key(category, name), segment);

    /// <summary>
    /// Returns a new instance on each call, so a test can change one copy without affecting the
    /// others it builds.
    /// </summary>
    private static ModelSourceAssignment Tower() => new()
    {
        SourceId = "s1", SourceFileName = "Tower-MEP.nwc",
        SourceLabelBinding = Typed(" Tower "),
        DisciplineBinding = FromProperty("Item", "Layer", new SegmentRule { Delimiter = "-", PartIndex = 0, FromEnd = true }),
        LevelOverrides = { new() { LevelIdentity = "L1", DisciplineBinding = Typed("Structural") } },
    };

    [Fact]
    public void A_reviewed_mapping_gives_every_element_its_label_and_discipline()
    {
        var sources = new[] { Tower() };
        var elements = new[]
        {
            new ModelSourceMappingValidationElement { ElementId = "e1", SourceId = " S1 ", Properties = { Value("item", "layer", "2086-SFS-M") } },
            new ModelSourceMappingValidationElement { ElementId = "e2", SourceId = "s1", LevelIdentity = " l1 " },
        };
        // " Tower " trims to "Tower". "2086-SFS-M" split on "-" and taken at index 0 from the end
        // gives "M", and the lower-case "item"/"layer" key still matches Item/Layer.
        var resolved = ModelSourceAssignmentResolver.Resolve(sources[0], null, elements[0].Properties, "map", 4);
        Assert.Equal(("Tower", "M", ModelLabelBindingMode.ModelProperty), (resolved.SourceLabel, resolved.Discipline, resolved.Provenance.DisciplineMode));
        // Given level "L1" and no properties, the level override decides: Structural.
        Assert.Equal("Structural", ModelSourceAssignmentResolver.Resolve(sources[0], "L1", null).Discipline);
        // e1's " S1 " and e2's " l1 " still match s1 and the L1 override, so with the scope
        // complete the evidence is valid.
        Assert.True(ModelSourceMappingSemantics.ValidateEvidence(sources, elements, scopeComplete: true).Valid);

        // Missing, conflicting and unmapped evidence is reported once per kind, counted and with examples.
        var bad = new[]
        {
            new ModelSourceMappingValidationElement { ElementId = "e3", SourceId = "s1" },
            new ModelSourceMappingValidationElement { ElementId = "e4", SourceId = "s1" },
            new ModelSourceMappingValidationElement { ElementId = "e5", SourceId = "s1", Properties = { Value("Item", "Layer", "A-M"), Value("Item", "Layer", "B-E") } },
            new ModelSourceMappingValidationElement { ElementId = "e6", SourceId = "s9" },
        };
        var result = ModelSourceMappingSemantics.ValidateEvidence(sources, bad, scopeComplete: false);
        Assert.False(result.Valid);
        // The expected order is the incomplete scope (scopeComplete is false), then e5's two
        // differing Layer values, then e3 and e4 without Layer, then e6's unknown source s9.
        Assert.Equal(new[] { (ModelSourceMappingSemantics.IncompleteScope, 1), (ModelSourceAssignmentResolver.PropertyValueAmbiguous, 1), (ModelSourceAssignmentResolver.PropertyValueMissing, 2), (ModelSourceMappingSemantics.SourceNotMapped, 1) },
            result.Diagnostics.Select(d => (d.Code, d.AffectedCount)));
        Assert.Equal(new[] { "e3", "e4" }, result.Diagnostics[2].Examples);
    }

    [Fact]
    public void A_mapping_definition_and_its_rebindings_are_checked_before_saving()
    {
        // twin keeps Tower's file and path but breaks several definition rules.
        var twin = Tower();
        twin.SourceId = "S1";
        twin.SourceLabelBinding = new ModelLabelBinding { Mode = ModelLabelBindingMode.ModelProperty, Property = new PropertyKey() };
        twin.DisciplineBinding = Typed(" ");
        twin.LevelOverrides.Add(new() { LevelIdentity = "l1" });
        twin.LevelOverrides.Add(new() { LevelIdentity = " " });
        // Expected codes: schema version 2 is unsupported, and "S1" repeats "s1" ignoring case.
        // The label's empty property key and the blank typed discipline each lack their value.
        // Level overrides are reported as repeated twice, and both sources point at the same
        // physical file.
        var codes = ModelSourceMappingSemantics.ValidateDefinition(2, new[] { Tower(), twin }).Select(d => d.Code).ToList();
        Assert.Equal(new[] { ModelSourceMappingSemantics.SchemaVersionUnsupported, ModelSourceMappingSemantics.DuplicateSourceId, "property_required", "typed_value_required",
            ModelSourceMappingSemantics.DuplicateLevelOverride, ModelSourceMappingSemantics.DuplicateLevelOverride, ModelSourceMappingSemantics.AmbiguousPhysicalSource }, codes);
        var apart = Tower();
        apart.SourceId = "s2";
        apart.RelativePath = "b/";
        // A different id and RelativePath make the two sources distinct, and schema version 1
        // passes.
        Assert.Empty(ModelSourceMappingSemantics.ValidateDefinition(1, new[] { Tower(), apart }));

        var moved = Tower();
        moved.RelativePath = "other";
        // moved keeps id s1 but changes its path, so the rebinding must be confirmed. apart has a
        // new id and is not reported.
        Assert.Equal(ModelSourceMappingSemantics.SourceRebindingRequired, Assert.Single(ModelSourceMappingSemantics.FindUnconfirmedRebindings(new[] { Tower() }, new[] { moved, apart }, null)).Code);
        // Confirming "S1" covers s1 regardless of case.
        Assert.Empty(ModelSourceMappingSemantics.FindUnconfirmedRebindings(new[] { Tower() }, new[] { moved }, new[] { "S1" }));

        var unnamed = new List<ModelSourceAssignment> { new(), Tower() };
        // The empty id receives a newly generated GUID string, and the id already set is kept.
        ModelSourceMappingSemantics.AllocateMissingSourceIds(unnamed);
        Assert.Equal("s1", unnamed[1].SourceId);
        Assert.True(Guid.TryParse(unnamed[0].SourceId, out _));
        // Parts are trimmed and compared without case. "ab","c" and "a","bc" give different ids,
        // so the parts are not simply run together, and a projectless id differs from a project id
        // over the same strings.
        Assert.Equal(ModelSourceMappingSemantics.CreateDocumentId(" P1 ", "Fed"), ModelSourceMappingSemantics.CreateDocumentId("p1", "fed"));
        Assert.NotEqual(ModelSourceMappingSemantics.CreateDocumentId("o", "ab", "c"), ModelSourceMappingSemantics.CreateDocumentId("o", "a", "bc"));
        Assert.NotEqual(ModelSourceMappingSemantics.CreateDocumentId("o", "u", "f"), ModelSourceMappingSemantics.CreateProjectlessDocumentId("o", "u", "f"));
    }

    [Fact]
    public void Legacy_mappings_and_copied_bindings_carry_over_without_sharing_state()
    {
        var config = PropertyMappingConfig.CreateDefault("Tower.nwc");
        config.SetDisciplineIdentifier(new PropertyIdentifier("Item", "Layer", "LcOaNode", "LcOaSceneBaseUserName"));
        var level = PropertyMappingConfig.CreateDefault();
        level.DisciplineProperty = "Element|Discipline";
        // Only L1 carries a discipline: L2 has none and L3 is null, so the adapter keeps L1 alone
        // and splits "Element|Discipline" into category and name.
        config.LevelOverrides = new() { ["L1"] = level, ["L2"] = PropertyMappingConfig.CreateDefault(), ["L3"] = null! };
        // A null source id becomes an empty string, and with no label configured the label mode is
        // Unspecified.
        var assignment = LegacyModelSourceAssignmentAdapter.FromLegacy(null!, config);
        Assert.Equal(("", "Tower.nwc", ModelLabelBindingMode.Unspecified), (assignment.SourceId, assignment.SourceFileName, assignment.SourceLabelBinding.Mode));
        Assert.Equal(("Layer", "LcOaSceneBaseUserName"), (assignment.DisciplineBinding.Property.Name, assignment.DisciplineBinding.Property.InternalName));
        Assert.Equal(("L1", "Discipline"), (Assert.Single(assignment.LevelOverrides).LevelIdentity, assignment.LevelOverrides[0].DisciplineBinding.Property.Name));
        // The internal category survives the trip back to a PropertyIdentifier.
        Assert.Equal("LcOaNode", LegacyModelSourceAssignmentAdapter.ToPropertyIdentifier(assignment.DisciplineBinding.Property).InternalCategory);
        // A typed binding has no property, so it has no legacy form.
        Assert.Null(ModelPropertyReferenceAdapter.ToLegacy(Typed("x")));

        var mapping = new ModelSourceMappingSet { Sources = { Tower(), new() { SourceId = "S2" }, new() { SourceId = "s3" } } };
        // Copying from S1, only s2 (matched to "S2" ignoring case) receives the binding. s1 is the
        // origin and "missing" names no source, so the count is 1.
        Assert.Equal(1, ModelSourceBindingCopier.Copy(mapping, "S1", new[] { "s2", "s1", "missing" }, ModelAssignmentField.Discipline));
        // Changing the copied segment leaves the origin's PartIndex at 0, so each copy owns its
        // segment. s3 was not a target and stays Unspecified.
        mapping.Sources[1].DisciplineBinding.Segment!.PartIndex = 5;
        Assert.Equal(0, mapping.Sources[0].DisciplineBinding.Segment!.PartIndex);
        Assert.Equal(ModelLabelBindingMode.Unspecified, mapping.Sources[2].DisciplineBinding.Mode);
        // Definition is not a field the copier accepts.
        Assert.Throws<ArgumentOutOfRangeException>(() => ModelSourceBindingCopier.Copy(mapping, "s1", new[] { "s2" }, ModelAssignmentField.Definition));

        // Values are trimmed before splitting. Index 1 of "2086-SFS-K20" is "SFS", while index 3
        // is past the three parts and the whole value comes back. From the end at the default
        // index, "2086 - K20" gives "K20" with its space trimmed.
        Assert.Equal(("SFS", "2086-SFS-K20", "K20"), (SegmentExtractor.Apply(" 2086-SFS-K20 ", new SegmentRule { Delimiter = "-", PartIndex = 1 }),
            SegmentExtractor.Apply("2086-SFS-K20", new SegmentRule { Delimiter = "-", PartIndex = 3 }), SegmentExtractor.Apply("2086 - K20", new SegmentRule { Delimiter = "-", FromEnd = true })));
    }

    [Fact]
    public void Element_properties_are_found_nearest_first_and_element_ids_through_the_revit_instance()
    {
        var baseConfig = PropertyMappingConfig.CreateDefault("a.nwc");
        baseConfig.SetNameIdentifier(new PropertyIdentifier("Item", "Name"));
        baseConfig.SetTypeIdentifier(new PropertyIdentifier("Item", "Type"));
        var overrideConfig = PropertyMappingConfig.CreateDefault("a.nwc");
        overrideConfig.SetTypeIdentifier(new PropertyIdentifier("Element", "Family"));
        // The override replaces only the type identifier, the name comes from the base, and the
        // base itself is left unchanged.
        var merged = PropertyMappingResolver.Resolve(baseConfig, overrideConfig);
        Assert.Equal(("Name", "Family"), (merged.GetNameIdentifier().Property, merged.GetTypeIdentifier().Property));
        Assert.Equal("Type", baseConfig.GetTypeIdentifier().Property);

        var mark = new PropertyIdentifier("Element", "Mark");
        var chain = new[] { Value("Element", "Mark", " "), Value("element", "mark", "M-2"), Value("Element", "Mark", "M-3") };
        // With no own value the chain is searched in order: the blank first value is passed over,
        // and the next match, found ignoring case, wins.
        Assert.Equal("M-2", PropertyMappingResolver.ResolveMappedValue(null!, mark, () => chain));
        // An own value is returned at once, and the throwing lambda shows the chain is not
        // requested.
        Assert.Equal("own", PropertyMappingResolver.ResolveMappedValue("own", mark, () => throw new InvalidOperationException()));

        var instance = new List<ModelPropertyValue>
        {
            new() { Property = new() { Category = "Element ID", Name = "Value", InternalCategory = RevitElementIdentity.ElementIdCategory }, Value = "Pipes:0042" },
            new() { Property = new() { Category = "Item", Name = "GUID", InternalCategory = RevitElementIdentity.ItemCategory, InternalName = RevitElementIdentity.ItemGuidProperty }, Value = "0A1B2C3D-0000-0000-0000-00000000002A" },
            Value("Element", "Mark", "M-1"),
        };
        var nodes = new IReadOnlyList<ModelPropertyValue>[] { new[] { Value("Element", "Mark", "geometry") }, instance };
        // Mark is read from node 1, the instance FindInstance picks, rather than from the geometry
        // node before it.
        Assert.Equal("M-1", PropertyMappingResolver.ResolveElementId(null!, null!, mark, () => nodes));
        // Under RevitElementIdCategory the instance's "Pipes:0042" reduces to the number 42.
        Assert.Equal("42", PropertyMappingResolver.ResolveElementId("raw", PropertyMappingResolver.RevitElementIdCategory, null!, () => nodes));
        var found = RevitElementIdentity.FindInstance(nodes)!;
        Assert.Equal((1, "0a1b2c3d-0000-0000-0000-000000000000-0000002a"), (found.NodeIndex, found.UniqueId));
        // FindInstance needs the GUID property as well as the element id: with the id alone it
        // gives null.
        Assert.Null(RevitElementIdentity.FindInstance(new[] { new[] { instance[0] } }));

        // An IFC element written by Revit counts once its GlobalId decodes and its Tag is a number.
        var ifc = new IReadOnlyList<ModelPropertyValue>[]
        {
            new ModelPropertyValue[]
            {
                new() { Property = new() { InternalCategory = RevitElementIdentity.IfcElementCategory, InternalName = RevitElementIdentity.IfcGlobalIdProperty }, Value = "0000000000000000000001" },
                new() { Property = new() { InternalCategory = RevitElementIdentity.IfcElementCategory, InternalName = RevitElementIdentity.IfcTagProperty }, Value = "77" },
            },
            new ModelPropertyValue[] { new() { Property = new() { InternalCategory = RevitElementIdentity.IfcFileCategory, InternalName = RevitElementIdentity.IfcApplicationNameProperty }, Value = "Autodesk Revit 2025" } },
        };
        // For an IFC element the id returned is its Tag, "77".
        Assert.Equal("77", PropertyMappingResolver.ResolveElementId("raw", PropertyMappingResolver.IfcElementIdCategory, null!, () => ifc));
        Assert.Equal("00000000-0000-0000-0000-000000000001", RevitElementIdentity.DecodeIfcGuid("0000000000000000000001"));
        Assert.Null(RevitElementIdentity.DecodeIfcGuid("4000000000000000000001"));
        // The trailing number is kept without sign or leading zeros, and text with no number gives
        // null.
        Assert.Equal(("7", null), (PropertyMappingResolver.NormalizeRevitElementId("Pipe: Segments: +007"), PropertyMappingResolver.NormalizeRevitElementId("abc")));
    }

    [Fact]
    public void The_mapping_cache_keeps_a_drafts_base_revision_and_flags_conflicts()
    {
        // Every cache file lands in this fresh directory, which the finally block removes along
        // with its contents.
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // " org " matches the mapping's "org" after trimming, since the calls below accept it.
            var scope = new ModelSourceMappingScope(" org ", "p1", "fed");
            var cache = new ModelSourceMappingCache(dir);
            ModelSourceMappingSet Confirmed(long revision) => new() { Id = "m", OrganizationId = "org", ProjectId = "p1", FederationIdentity = "fed", Revision = revision };
            cache.Confirm(scope, Confirmed(3));
            cache.SaveDraft(scope, new SaveModelSourceMappingsRequest { ExpectedRevision = 3 });
            // The draft keeps the revision confirmed when it was first saved: this second save
            // asks for 9, yet the draft stays based on 3.
            cache.SaveDraft(scope, new SaveModelSourceMappingsRequest { ExpectedRevision = 9 });
            Assert.Equal((3L, false), (cache.Read(scope).Draft!.ExpectedRevision, cache.Read(scope).HasConflict));

            // A remote revision newer than the draft's base marks a conflict. RebaseDraft then
            // moves the base to 4 and clears it.
            cache.ObserveRemote(scope, Confirmed(4));
            Assert.True(cache.Read(scope).HasConflict);
            cache.RebaseDraft(scope);
            Assert.Equal((4L, false), (cache.Read(scope).Draft!.ExpectedRevision, cache.Read(scope).HasConflict));

            // A revision of 0 and a mapping for another project are both refused.
            Assert.Throws<InvalidOperationException>(() => cache.Confirm(scope, Confirmed(0)));
            var other = Confirmed(5);
            other.ProjectId = "p2";
            Assert.Throws<InvalidOperationException>(() => cache.ObserveRemote(scope, other));
            // A cache file holding another scope's mapping is refused.
            var file = Directory.GetFiles(dir).Single();
            // Only the quoted project value is swapped, so the file stays well formed and the
            // scope check is what rejects it.
            File.WriteAllText(file, File.ReadAllText(file).Replace("\"p1\"", "\"p2\""));
            Assert.Throws<InvalidDataException>(() => cache.Read(scope));
        }
        finally { Directory.Delete(dir, true); }
    }
}
