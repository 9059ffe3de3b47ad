/*
 * Covers the coordination setup path. A package of search sets and clash tests is reconciled
 * against installed and observed artifacts into a plan. The plan, binding, live tests and source
 * fingerprints feed a readiness result, which becomes presentation rows and a matrix preview.
 * Further facts cover matrix pairing and capacity, source-scoped search set branches and condition
 * pruning, setup naming, mapping edits, a file-backed binding store and a web handoff link. The
 * fixtures build fresh objects on each call, so facts can mutate them freely.
 */
using LorleVan.Shared.Models;
using LorleVan.Shared.SearchSets;
using LorleVan.Shared.Services;

namespace LorleVan.Tests;

/// <summary>Coordination setup: the clash matrix, what to install, whether the setup is ready, and the setup's bookkeeping.</summary>
public class CoordinationTests
{
    /// <summary>
    /// A fixed id shared by the installed r1 test's NativeId and the live and source test ids
    /// passed to the readiness evaluator.
    /// </summary>
    private static readonly Guid CrossTestId = Guid.Parse("7d1c0c8e-3a35-4bb0-9a76-1f7c5e4a2b10");

    /// <summary>
    /// Profile p1 at revision 3. Rule r1 pairs two different sets and r2 is a self-intersect test
    /// on ducts alone. Artifacts are keyed "set:" plus the set key and "test:" plus the rule id.
    /// </summary>
    private static CoordinationMaterializationPackage Package() => new()
    {
        ProfileId = "p1", ProfileRevision = 3,
        SearchSets = { new() { Key = "ducts", Name = "Ducts · MEP" }, new() { Key = "beams", Name = "Beams · STR" } },
        ClashTests =
        {
            new() { RuleId = "r1", Name = "Ducts vs Beams", SetAKey = "ducts", SetBKey = "beams", ToleranceMeters = 0.01 },
            new() { RuleId = "r2", Name = "Ducts self", SetAKey = "ducts", SetBKey = "ducts", SelfIntersect = true },
        },
    };

    /// <summary>
    /// The binding matches the package's profile and revision and records source s1 with
    /// fingerprint f1.
    /// </summary>
    private static CoordinationProfileBinding Binding() => new()
    {
        ProfileId = "p1", ProfileRevision = 3, FederationIdentity = "fed-1",
        Sources = { new() { SourceId = "s1", DisplayName = "Tower MEP", Fingerprint = "f1" } },
    };

    /// <summary>
    /// The default fingerprint matches the binding; passing another value simulates a changed
    /// model.
    /// </summary>
    private static PublishSourceSummary Sources(string fingerprint = "f1") => new()
    {
        FederationIdentity = "fed-1", Sources = { new() { SourceId = "s1", Fingerprint = fingerprint } },
    };

    /// <summary>
    /// ducts is installed and observed with the hash of its current definition, so it plans as
    /// Unchanged. r1 has hash "old" on both sides, which differs from its definition, so it plans
    /// as Update. beams and r2 have no artifacts and plan as Create.
    /// </summary>
    private static (List<CoordinationInstalledArtifact>, List<CoordinationObservedArtifact>) Installed(CoordinationMaterializationPackage package)
    {
        // The hash is taken from the package's own object, so it equals what the planner computes
        // for that set.
        var ductsHash = CoordinationDefinitionHash.ForObject(package.SearchSets[0]);
        return (new()
            {
                new() { Key = "set:ducts", Kind = CoordinationManagedArtifactKind.SearchSet, NativeId = "n-ducts", InstalledDefinitionHash = ductsHash },
                new() { Key = "test:r1", Kind = CoordinationManagedArtifactKind.ClashTest, NativeId = CrossTestId.ToString(), InstalledDefinitionHash = "old" },
            },
            new()
            {
                new() { Key = "set:ducts", Kind = CoordinationManagedArtifactKind.SearchSet, NativeId = "n-ducts", DefinitionHash = ductsHash },
                new() { Key = "test:r1", Kind = CoordinationManagedArtifactKind.ClashTest, NativeId = CrossTestId.ToString(), DefinitionHash = "old" },
            });
    }

    [Fact]
    public void A_matrix_setup_is_planned_checked_and_previewed()
    {
        var package = Package();
        var (installed, observed) = Installed(package);

        var plan = CoordinationReconciliationPlanner.Plan(package, installed, observed);
        // For this input, the plan items come out in key order.
        Assert.Equal(new[] { ("set:beams", CoordinationReconcileAction.Create), ("set:ducts", CoordinationReconcileAction.Unchanged),
                ("test:r1", CoordinationReconcileAction.Update), ("test:r2", CoordinationReconcileAction.Create) },
            plan.Items.Select(i => (i.Key, i.Action)));

        // Live readiness is given only for CrossTestId, which is the installed r1 test.
        var readiness = CoordinationReadinessEvaluator.Evaluate(package, Binding(), plan,
            new[] { new CoordinationLiveTestReadiness { TestId = CrossTestId } }, new[] { CrossTestId }, Sources());
        Assert.False(readiness.CanUseSetup);
        // r1 is Modified because its plan is Update; r2 is Missing because no test is installed
        // for it.
        Assert.Equal(new[] { CoordinationRuleReadinessState.Modified, CoordinationRuleReadinessState.Missing }, readiness.Rules.Select(r => r.State));
        // The missing r2 is left out of the batch, which produces the one-rule warning.
        Assert.Equal(new[] { true, false }, readiness.Rules.Select(r => r.Included));
        Assert.Contains("1 active matrix rule(s) excluded from this batch.", readiness.Warnings);

        var presentation = MatrixReadinessPresentation.Build(readiness, Binding(), package, null);
        Assert.Equal("Setup needs attention", presentation.Headline);
        // Clash test rows come before search set rows. beams is missing and ducts matches.
        Assert.Equal(new[] { ("Clash test", "Modified"), ("Clash test", "Missing managed test"), ("Search set", "Missing search set"), ("Search set", "Matches setup") },
            presentation.Rows.Select(r => (r.Kind, r.Status)));
        // The counts follow from the rows: r2 missing, beams missing, r1 modified, and only r1
        // included.
        Assert.Equal("0 tests match · 1 missing tests · 1 missing search sets · 1 modified / conflicting · 0 need a run · 1 tests included", presentation.Counts);
        Assert.Equal(3, presentation.Filter(0, null).Count());
        // The text "self" under filter 2 leaves exactly one row.
        Assert.Single(presentation.Filter(2, "self"));

        var preview = CoordinationMatrixPreviewBuilder.Build(package, package, plan);
        // Axes follow the package's search set order.
        Assert.Equal(new[] { "ducts", "beams" }, preview.Axes.Select(a => a.Key));
        // r1 sits at row ducts, column beams, labelled with its plan action. The self test r2
        // lands on the diagonal with a "Self · " prefix.
        Assert.Equal(new[] { (0, 1, "Update"), (0, 0, "Self · Create") }, preview.Cells.Select(c => (c.RowIndex, c.ColumnIndex, c.Label)));
    }

    [Fact]
    public void Hand_edited_and_unmanaged_artifacts_are_preserved_as_conflicts()
    {
        var package = Package();
        var (installed, observed) = Installed(package);
        // The search set was edited by hand, an unmanaged test took r2's name, and an old set left the matrix.
        observed[0].DefinitionHash = "edited";
        // This observed test has r2's key but no installed record.
        observed.Add(new() { Key = "test:r2", Kind = CoordinationManagedArtifactKind.ClashTest, NativeId = "n-other" });
        // set:old is installed and observed unchanged but is absent from the package, so it plans
        // as Remove.
        installed.Add(new() { Key = "set:old", Kind = CoordinationManagedArtifactKind.SearchSet, NativeId = "n-old", InstalledDefinitionHash = "h-old" });
        observed.Add(new() { Key = "set:old", Kind = CoordinationManagedArtifactKind.SearchSet, NativeId = "n-old", DefinitionHash = "h-old" });

        var plan = CoordinationReconciliationPlanner.Plan(package, installed, observed).Items.ToDictionary(i => i.Key);

        Assert.Equal((CoordinationReconcileAction.Conflict, "The installed artifact was changed in Navisworks"), (plan["set:ducts"].Action, plan["set:ducts"].Reason));
        // r1 would be an Update, but it depends on the conflicted ducts set, so the conflict
        // spreads to it.
        Assert.Equal((CoordinationReconcileAction.Conflict, "A required search set has a preserved conflict"), (plan["test:r1"].Action, plan["test:r1"].Reason));
        // The unmanaged artifact's NativeId is carried on r2's plan item.
        Assert.Equal(("n-other", "An unmanaged artifact already uses this managed key"), (plan["test:r2"].NativeId, plan["test:r2"].Reason));
        Assert.Equal((CoordinationReconcileAction.Remove, "Previous managed search set"), (plan["set:old"].Action, plan["set:old"].DisplayName));
        // A set still referenced by an unmanaged test stays.
        observed[3].ReferencedByTestIds.Add("n-unmanaged");
        // Re-planning after the reference is added turns set:old from Remove into Conflict.
        Assert.Equal(CoordinationReconcileAction.Conflict, CoordinationReconciliationPlanner.Plan(package, installed, observed).Items.Single(i => i.Key == "set:old").Action);
    }

    [Fact]
    public void The_setup_is_refused_for_another_profile_stale_revision_or_changed_models()
    {
        var package = Package();
        var (installed, observed) = Installed(package);
        var plan = CoordinationReconciliationPlanner.Plan(package, installed, observed);
        // An id absent from the live readiness list, passed as a required source test.
        var missingTest = Guid.NewGuid();
        package.SkippedRules.Add(new() { RuleId = "r3", Reason = "inactive" });
        package.SkippedRules.Add(new() { RuleId = "r4", Reason = "missing_endpoint: Pipes" });

        var stale = Binding();
        // The binding's revision 4 is newer than the package's revision 3.
        stale.ProfileRevision = 4;
        // Null live readiness is accepted, and fingerprint f2 differs from the bound f1.
        var result = CoordinationReadinessEvaluator.Evaluate(package, stale, plan, null, new[] { missingTest }, Sources("f2"));

        // The message embeds the id in "D" format, the hyphenated form.
        Assert.Contains(result.Issues, i => i.StartsWith("Source test " + missingTest.ToString("D") + " is missing"));
        Assert.Contains("The materialization package is older than the bound setup revision. Refresh the setup.", result.Issues);
        Assert.Equal(CoordinationBindingMatch.FingerprintDrift, result.SourceMatch);
        // The affected ids are the missing source test and the installed r1 test.
        Assert.Equal(new[] { missingTest, CrossTestId }.OrderBy(g => g), result.AffectedTestIds.OrderBy(g => g));
        // Skipped rules follow the two package rules. "inactive" maps to Inactive, and a
        // "missing_endpoint:" reason maps to AbsentModelClass.
        Assert.Equal(new[] { CoordinationRuleReadinessState.Inactive, CoordinationRuleReadinessState.AbsentModelClass }, result.Rules.Skip(2).Select(r => r.State));

        // A summary with the right federation but no sources is a SourceMismatch; a different
        // federation is checked below.
        Assert.Equal(CoordinationBindingMatch.SourceMismatch, CoordinationBindingValidator.Validate(Binding(), new PublishSourceSummary { FederationIdentity = "fed-1" }));
        Assert.Equal(CoordinationBindingMatch.FederationMismatch, CoordinationBindingValidator.Validate(Binding(), new PublishSourceSummary { FederationIdentity = "fed-2" }));
        // Profile p9 differs from the bound p1; a null plan, live list and source ids are all
        // accepted.
        var foreign = CoordinationReadinessEvaluator.Evaluate(new CoordinationMaterializationPackage { ProfileId = "p9", ProfileRevision = 3 }, Binding(), null, null, null, Sources());
        Assert.Contains("The materialization package belongs to a different coordination profile.", foreign.Issues);
        // With no binding, the headline reports that no setup is connected.
        Assert.Equal("No coordination setup connected", MatrixReadinessPresentation.Build(foreign, null, null, null).Headline);
    }

    [Fact]
    public void The_matrix_pairs_its_sets_and_fits_the_servers_limits()
    {
        // The repeated "A" is kept as a third entry, and "a vs b" is matched regardless of case.
        var items = ClashMatrixPlanner.Plan(new[] { "A", "B", "A" }, includeSelf: true, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "a vs b" }, MatrixConflictMode.Skip);
        // Pairs of distinct entries give A vs B, A vs A and B vs A. Self tests are named per
        // entry, with "(2)" added for the repeated name.
        Assert.Equal(new[] { "A vs B", "A vs A", "B vs A", "A (self)", "B (self)", "A (self) (2)" }, items.Select(i => i.Name));
        // A vs B already exists, and Skip mode marks it to be skipped.
        Assert.Equal((true, true), (items[0].AlreadyExists, items[0].WillSkip));
        Assert.True(items[3].SelfIntersect);

        var fits = CoordinationMatrixCapacity.Check(27);
        // 27 entries give 27 × 28 / 2 = 378 rules, which counts each self pair; 27 is the default
        // entry limit.
        Assert.Equal((378, 27, true), (fits.ProjectedRules, fits.MaxEntries, fits.Allowed));
        Assert.False(CoordinationMatrixCapacity.Check(28).Allowed);
        // 28 entries give 28 × 29 / 2 = 406 rules, one entry over the limit.
        Assert.StartsWith("28 selected class/discipline entries would create 406 rules. Select 27 or fewer", CoordinationMatrixCapacity.Check(28).Summary);
        var large = CoordinationMatrixCapacity.Check(100, new CoordinationMatrixServerCapacity { SupportsPartitionedRules = true, RuleLimit = 9999, MaxEntries = 100 });
        // With partitioned rules, 100 entries give 100 × 101 / 2 = 5050; the reported RuleLimit is
        // 5050, not the 9999 passed in.
        Assert.Equal((5050, 5050, 100, true), (large.ProjectedRules, large.RuleLimit, large.MaxEntries, large.Allowed));
        // A negative entry count is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => CoordinationMatrixCapacity.Check(-1));
    }

    [Fact]
    public void Source_scoped_sets_split_into_branches_and_keep_only_reviewed_filters()
    {
        // These keys are shared by the search conditions and the extraction mapping, which lets
        // Prepare recognise them.
        var classProperty = new PropertyKey { Category = "Item", Name = "Class" };
        var disciplineProperty = new PropertyKey { Category = "Item", Name = "Discipline" };
        // Builds a group scoped to one source and level, with class, discipline and layer
        // conditions.
        CoordinationSearchConditionGroup Group(string source, string level) => new()
        {
            SourceId = source, LevelIdentity = level,
            Conditions = { new() { Property = classProperty, Value = "Duct" }, new() { Property = disciplineProperty, Value = "MEP" }, new() { Property = new() { Category = "Item", Name = "Layer" }, Value = "x" } },
        };
        var set = new CoordinationSearchSetDefinition { Key = "ducts", Name = "Ducts · MEP", Folder = "MEP", Groups = { Group("s1", "L1"), Group("s2", "L2") } };
        // The second group's class value differs, so the two branches are not identical.
        set.Groups[1].Conditions[0].Value = "Ductwork";

        var branches = CoordinationSearchScopes.Branches(set);
        // Each condition group becomes a branch named "<set> - branch n".
        Assert.Equal(new[] { "Ducts · MEP - branch 1", "Ducts · MEP - branch 2" }, branches.Select(b => b.Name));
        Assert.All(branches, b => Assert.StartsWith("ducts:scope:", b.Key));
        // Expand keeps the original set and adds its two branches, giving 3.
        Assert.Equal(3, CoordinationSearchScopes.Expand(new CoordinationMaterializationPackage { SearchSets = { set } }).SearchSets.Count);

        // Both sources read class from the same property. s1 takes discipline from a model
        // property and s2 from a typed value.
        var mapping = new MatrixExtractionMapping
        {
            PerSource = { new() { SourceId = "s1", ClassProperty = classProperty }, new() { SourceId = "s2", ClassProperty = classProperty } },
            SourceAssignments = new ModelSourceMappingSet
            {
                Sources =
                {
                    new() { SourceId = "s1", DisciplineBinding = new() { Mode = ModelLabelBindingMode.ModelProperty, Property = disciplineProperty } },
                    new() { SourceId = "s2", DisciplineBinding = new() { Mode = ModelLabelBindingMode.TypedValue, Value = "MEP" } },
                },
            },
        };
        var prepared = CoordinationSetupSearchPolicy.Prepare(mapping, new CoordinationMaterializationPackage { SearchSets = { set } }).SearchSets[0];
        // s1 keeps class and discipline (2). s2 keeps only class (1) because its discipline is
        // typed. The unmapped Layer condition is dropped from both.
        Assert.Equal(new[] { 2, 1 }, prepared.Groups.Select(g => g.Conditions.Count));
        // Prepared groups cover the whole source and no longer carry a level.
        Assert.All(prepared.Groups, g => Assert.True(g.WholeSource && g.LevelIdentity == null));
        // With s2's discipline binding Unspecified, Prepare throws.
        mapping.SourceAssignments.Sources[1].DisciplineBinding.Mode = ModelLabelBindingMode.Unspecified;
        Assert.Throws<InvalidOperationException>(() => CoordinationSetupSearchPolicy.Prepare(mapping, new CoordinationMaterializationPackage { SearchSets = { set } }));
    }

    [Fact]
    public void The_setups_choices_names_and_bindings_are_kept()
    {
        // A blank first argument and a null second fall through to the third, and "Tower Matrix"
        // resolves to "Tower".
        Assert.Equal("Tower", CoordinationSetupNameResolver.ResolveExistingName(" ", null, "Tower Matrix", "Suggested"));
        // The trimmed second argument wins over the third.
        Assert.Equal("Mine", CoordinationSetupNameResolver.ResolveExistingName(null, " Mine ", "Tower Matrix", "Suggested"));
        // When the first three are empty or blank, the fourth is used, trimmed.
        Assert.Equal("Suggested", CoordinationSetupNameResolver.ResolveExistingName(null, null, " ", " Suggested "));

        // Part number "3" is one-based and stored as PartIndex 2; the delimiter keeps its spaces.
        Assert.Equal((" - ", 2), (CoordinationMappingEditor.CreateSegmentRule(" - ", "3").Delimiter, CoordinationMappingEditor.CreateSegmentRule(" - ", "3").PartIndex));
        // A non-numeric part number displays as part 1.
        Assert.Equal("1", CoordinationMappingEditor.DisplayPartNumber(CoordinationMappingEditor.CreateSegmentRule("-", "zero")));
        // An empty delimiter yields no rule.
        Assert.Null(CoordinationMappingEditor.CreateSegmentRule("", "1"));
        var saved = new[] { new CoordinationClassInventoryEntry { ClassName = "Duct", MatchDiscipline = "M", Discipline = "Mechanical", Selected = false } };
        var current = new[]
        {
            new CoordinationClassInventoryEntry { ClassName = "Duct", MatchDiscipline = "M" },
            new CoordinationClassInventoryEntry { ClassName = "Pipe", MatchDiscipline = "M", AssignmentProvenance = new ModelAssignmentProvenance() },
        };
        // The saved Duct entry has a discipline and selection that the current Duct lacks, so the
        // choices count as changed.
        Assert.True(CoordinationMappingEditor.InventoryChoicesHaveChanged(current, saved));
        CoordinationMappingEditor.RestoreInventoryChoices(current, saved);
        // Restoring copies the saved discipline and selection onto the matching current entry.
        Assert.Equal(("Mechanical", false), (current[0].Discipline, current[0].Selected));
        current[0].Discipline = "HVAC";
        // The call returns 2 for the two entries sharing MatchDiscipline "M", yet Pipe, which has
        // an assignment provenance, keeps a null discipline.
        Assert.Equal(2, CoordinationMappingEditor.ApplyDisciplineToMatching(current, current[0]));
        Assert.Null(current[1].Discipline);
        Assert.True(CoordinationMappingEditor.ShouldStartInventoryScan(true, 0, false));

        // A unique temporary file, removed in the finally block.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        try
        {
            var store = new CoordinationProfileBindingStore(path);
            store.Save(new CoordinationProfileBinding { OrganizationId = "Org", FederationIdentity = "fed-1", ProfileId = "p1" });
            // The organization ids differ only by case, so the second save replaces the first and
            // one binding remains.
            store.Save(new CoordinationProfileBinding { OrganizationId = "ORG", FederationIdentity = "fed-1", ProfileId = "p2" });
            Assert.Equal("p2", Assert.Single(store.Load()).ProfileId);
            // Find matches the organization regardless of case.
            Assert.Equal("p2", store.Find("org", "fed-1")?.ProfileId);
            // Federation lookup by "FED-1" finds nothing for "fed-1".
            Assert.Null(store.FindByFederation("FED-1"));
        }
        finally
        {
            File.Delete(path);
        }

        // The trailing slash is not doubled, the clash set id is escaped ("set 1" becomes
        // "set%201"), and count 2 uses the plural format.
        var handoff = MatrixUpdateWebHandoff.Create("https://web.test/", "set 1", 2, "Update {0} matrix", "Update {0} matrices", "Open");
        Assert.Equal(("Update 2 matrices", "https://web.test/my/clash-sets/set%201?updateMatrices=1", true), (handoff.Label, handoff.Url, handoff.OpensUpdateWorkflow));
        // A count of 0 falls back to the "Open" label.
        Assert.Equal("Open", MatrixUpdateWebHandoff.Create("https://web.test", "s", 0, "", "", "Open").Label);
    }
}
