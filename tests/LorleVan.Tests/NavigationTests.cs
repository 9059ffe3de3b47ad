/*
 * Exercises ElementResolver, ClashFocusReport, FocusPlanner, CoordinatorCamera and
 * ClashVerificationReport over a small in-memory model. Model answers IModelElementLookup from a
 * list of elements with their document keys and centres in feet. Tower fills it with a host, a
 * loaded link and an unloaded link. Show resolves both sides of a card into one focus result. Each
 * test builds its own model, so elements added in one test do not reach another.
 */
using IxlaZo.Shared.Assistant;
using LorleVan.Core.Hosting;
using LorleVan.Core.Navigation;
using LorleVan.Core.Resolution;

namespace LorleVan.Tests;

/// <summary>Finding a clash's elements in the host's model and links, framing them, and re-checking the clash.</summary>
public class NavigationTests
{
    /// <summary>The host's documents and their elements, as an add-in hands them to the resolver.</summary>
    private sealed class Model : IModelElementLookup
    {
        /// <summary>
        /// Each entry is its document key, the hit and its centre in feet. Lookups take the first
        /// match within a document.
        /// </summary>
        public readonly List<(string Document, ElementHit Hit, double[] Centre)> Elements = new();
        public List<HostModelDocument> Docs { get; } = new();
        public IReadOnlyList<HostModelDocument> Documents => Docs;
        /// <summary>
        /// When nothing matches, FirstOrDefault yields the default tuple, whose Hit is null, so a
        /// missing id returns null.
        /// </summary>
        public ElementHit? FindByUniqueId(string documentKey, string uniqueId) => Elements.FirstOrDefault(e => e.Document == documentKey && e.Hit.UniqueId == uniqueId).Hit;
        public ElementHit? FindByElementId(string documentKey, long elementId) => Elements.FirstOrDefault(e => e.Document == documentKey && e.Hit.ElementId == elementId).Hit;
        public IReadOnlyList<SpatialHit> FindNear(string documentKey, SpatialHint hint, string? category)
        {
            // The hint box's centre, scaled to feet by FeetPerUnit, is measured against each
            // element centre. Every element in the document whose category agrees is returned with
            // its straight-line distance, and the resolver makes the choice.
            var centre = new Box3(hint.Min[0], hint.Min[1], hint.Min[2], hint.Max[0], hint.Max[1], hint.Max[2]).Center.Select(c => c * hint.FeetPerUnit).ToArray();
            return Elements.Where(e => e.Document == documentKey && ElementResolver.CategoryAgrees(category, e.Hit.Category))
                .Select(e => new SpatialHit { Element = e.Hit, DistanceFeet = Math.Sqrt(e.Centre.Zip(centre, (a, b) => (a - b) * (a - b)).Sum()) }).ToList();
        }
    }

    private static Model Tower()
    {
        var model = new Model();
        model.Docs.Add(new() { Key = "host", Title = "Tower MEP.rvt" });
        model.Docs.Add(new() { Key = "link:1", Title = "Tower STR.rvt", IsLink = true, LinkName = "STR" });
        model.Docs.Add(new() { Key = "link:2", Title = "Tower ARC.rvt", IsLink = true, LinkName = "ARC", IsLoaded = false });
        model.Elements.Add(("host", new ElementHit { ElementId = 10, UniqueId = "u-duct", Category = "Ducts" }, new[] { 0.0, 0, 0 }));
        model.Elements.Add(("link:1", new ElementHit { ElementId = 77, UniqueId = "u-beam-new", Category = "Structural Framing" }, new[] { 1.0, 0, 0 }));
        // A type element 0.2 ft from the origin, closer than beam 77, so the spatial tests show
        // whether types are skipped.
        model.Elements.Add(("link:1", new ElementHit { ElementId = 78, UniqueId = "u-type", Category = "Structural Framing", IsType = true }, new[] { 0.2, 0, 0 }));
        return model;
    }

    /// <summary>
    /// Appended-file identities are what ModelSourceMap ties to documents by file name.
    /// </summary>
    private static string Source(string file) => SourceIdentities.ForAppendedFile(file);

    /// <summary>Resolves a card's sides as the add-in does: every document mapped by its file names, the clash point as a 1 m search box.</summary>
    private static ClashFocusResult Show(Model model, ClashCardDto card)
    {
        var resolver = new ElementResolver(model, ModelSourceMap.ForDocuments(model.Documents));
        // A card without a location gets no spatial hint, so only its ids can find its elements.
        var spatial = card.Location is null ? null : SpatialHint.Around(card.Location.ToArray(), 1.0, LengthUnit.Metres);
        var elements = new[] { ("A", card.ElementA), ("B", card.ElementB) }
            .Select(side => ClashFocusReport.Describe(card.ClashGuid, side.Item1, resolver.Resolve(ElementQuery.FromSummary(side.Item2, spatial)))).ToList();
        return ClashFocusReport.Result(elements, 1, 0, LorleVanViewName.For(" Ana: Ruiz "));
    }

    [Fact]
    public void A_clashs_elements_are_found_in_the_model_and_its_links_and_framed()
    {
        var card = new ClashCardDto
        {
            ClashGuid = "c1",
            ElementA = new() { SourceIdentity = Source("Tower MEP.nwc"), UniqueId = "u-duct", Category = "Ducts" },
            ElementB = new() { SourceIdentity = Source("Tower STR.nwc"), ElementId = " 77 ", UniqueId = "u-beam", Category = "StructuralFraming" },
            Location = new() { X = 0.15, Y = 0, Z = 0 },
        };

        // A is found in the host by UniqueId. B's "u-beam" is absent, but the trimmed ElementId 77
        // exists in link:1 under "u-beam-new", so B comes at Medium and linked.
        var result = Show(Tower(), card);

        Assert.True(result.Shown);
        Assert.Null(result.Message);
        // The name is trimmed and its colon replaced by a hyphen.
        Assert.Equal("LorleVan – Ana- Ruiz", result.ViewName);
        Assert.Equal(new[] { ("UniqueId", "High", false), ("ElementId", "Medium", true) }, result.Elements.Select(e => (e.Strategy, e.Confidence, e.IsLinked)));
        Assert.StartsWith("Found by ElementId; its UniqueId differs", result.Elements[1].Reason);

        // 0.15 m is about 0.492 ft.
        var point = FocusPlanner.MetresToFeet(card.Location.ToArray());
        // The boxes' union runs from (-1,-1,-1) to (4,1,1), and the section box adds 1 ft on every
        // side.
        var plan = FocusPlanner.Plan(new[] { new Box3(-1, -1, -1, 1, 1, 1), new Box3(0, 0, 0, 4, 1, 1) }, point)!;
        Assert.Equal(new[] { -2.0, -2, -2 }, plan.SectionBox.Min);
        Assert.Equal(new[] { 5.0, 2, 2 }, plan.SectionBox.Max);
        // The zoom is 3 ft round the clash point, kept inside the section box.
        Assert.Equal(-2, plan.ZoomBox.MinX);
        Assert.Equal(point[0] + 3, plan.ZoomBox.MaxX, 9);
    }

    [Fact]
    public void Elements_that_are_missing_typed_or_unloaded_are_found_by_location_or_said_to_be_missing()
    {
        var model = Tower();
        var resolver = new ElementResolver(model, ModelSourceMap.ForDocuments(model.Documents));
        // A 1 ft search box round the origin, given in feet.
        var here = SpatialHint.Around(new[] { 0.0, 0, 0 }, 1, LengthUnit.Feet);

        // Only a type carries the id: the nearest real element of the category is taken, at Medium only when it stands close and clear of the rest.
        var typed = resolver.Resolve(new ElementQuery { SourceIdentity = Source("Tower STR.nwc"), UniqueId = "u-type", Category = "Structural Framing", Spatial = here });
        // Type 78 at 0.2 ft is skipped and beam 77 at 1.0 ft is taken.
        Assert.Equal((77L, ResolutionStrategy.Spatial, ResolutionConfidence.Low), (typed.ElementId!.Value, typed.Strategy, typed.Confidence));
        Assert.StartsWith("The UniqueId is a family type, not an element. Found by location", typed.Reason);
        model.Elements.Add(("link:1", new ElementHit { ElementId = 79, UniqueId = "u-col", Category = "Structural Framing" }, new[] { 0.3, 0, 0 }));
        model.Elements.Add(("link:1", new ElementHit { ElementId = 80, UniqueId = "u-far", Category = "Structural Framing" }, new[] { 9.0, 0, 0 }));
        // 79 at 0.3 ft is nearest, but 77 at 1.0 ft is close too, so confidence stays Low.
        var crowded = resolver.Resolve(new ElementQuery { SourceIdentity = Source("Tower STR.nwc"), Category = "Structural Framing", Spatial = here });
        Assert.Equal((79L, ResolutionConfidence.Low), (crowded.ElementId!.Value, crowded.Confidence));
        // Around 9.2 ft, 80 is 0.2 ft away and the next element, 77, is 8.2 ft off, so the result
        // is Medium. IfcBeam is accepted as agreeing with Structural Framing.
        var clear = resolver.Resolve(new ElementQuery { SourceIdentity = Source("Tower STR.nwc"), Category = "IfcBeam", Spatial = SpatialHint.Around(new[] { 9.2, 0, 0 }, 1, LengthUnit.Feet) });
        Assert.Equal((80L, ResolutionConfidence.Medium, true), (clear.ElementId!.Value, clear.Confidence, clear.SourceInModel));

        // The element's model is linked but not loaded; its UniqueId is found once elsewhere.
        var moved = resolver.Resolve(new ElementQuery { SourceIdentity = Source("Tower ARC.nwc"), UniqueId = "u-duct" });
        // ARC's link is unloaded and u-duct exists only in the host, which is not that source's
        // document, so the result is Medium with SourceInModel false.
        Assert.Equal(("host", ResolutionConfidence.Medium, false), (moved.DocumentKey, moved.Confidence, moved.SourceInModel));
        Assert.StartsWith("Found by UniqueId in Tower MEP.rvt, which isn't mapped", moved.Reason);
        // An ElementId alone cannot be searched in other documents, so the result is missing, with
        // the link's reason.
        var gone = resolver.Resolve(new ElementQuery { SourceIdentity = Source("Tower ARC.nwc"), ElementId = "5" });
        Assert.Equal("Its model is linked but not loaded (link ARC). " + ElementResolver.MissingHint, gone.Reason);

        // Site.nwc maps to no document, and the host holds no element 99.
        var card = new ClashCardDto { ElementA = new() { SourceIdentity = Source("Site.nwc"), ElementId = "1" }, ElementB = new() { SourceIdentity = Source("Tower MEP.nwc"), ElementId = "99" } };
        var missing = Show(model, card);
        Assert.False(missing.Shown);
        Assert.Equal("Neither element of this clash was found in this model or its loaded links.", missing.Message);
        // With B gone and A's source mapped to no document, the report says the model is not here.
        card.ElementB = null!;
        Assert.Equal(ClashFocusReport.ModelNotHere, Show(model, card).Message);
    }

    [Fact]
    public void The_coordinators_camera_is_copied_and_degenerate_framing_falls_back()
    {
        var camera = new ClashCameraDto { Eye = new[] { 0.0, 0, 0 }, Direction = new[] { 2.0, 0, 0 }, Up = new[] { 1.0, 0, 1 }, IsPerspective = true, FieldOfViewDeg = 90 };
        // The map shifts by +100 in x and keeps its axes.
        var shifted = new AffineMap(new[] { 100.0, 0, 0 }, new[] { 1.0, 0, 0 }, new[] { 0.0, 1, 0 }, new[] { 0.0, 0, 1 });

        // The eye moves to (100,0,0) and the direction normalises to (1,0,0). Up loses its forward
        // part and becomes (0,0,1). The target (120,5,0) lies 20 ahead, and tan 45° × 20 gives a
        // half height of 20.
        var plan = CoordinatorCamera.Plan(camera, shifted, new[] { 120.0, 5, 0 })!;
        Assert.Equal(new[] { 100.0, 0, 0 }, plan.Eye);
        Assert.Equal(new[] { 1.0, 0, 0 }, plan.Forward);
        Assert.Equal(new[] { 0.0, 0, 1 }, plan.Up);
        Assert.Equal((20.0, 20.0), (plan.TargetDistance, plan.HalfHeight), new Tolerance());
        // A clash point behind the eye keeps the default distance; an orthographic record uses its own scale.
        camera.IsPerspective = false;
        camera.ViewToWorldScale = 4;
        // (50,0,0) lies 50 behind the eye. The expected values are a default 10 m distance and,
        // for scale 4, a half height of 2 m, both in feet.
        var behind = CoordinatorCamera.Plan(camera, shifted, new[] { 50.0, 0, 0 })!;
        Assert.Equal((10 * FocusPlanner.FeetPerMetre, 2 * FocusPlanner.FeetPerMetre), (behind.TargetDistance, behind.HalfHeight), new Tolerance());
        // An up vector parallel to the forward direction falls back to (0,0,1).
        camera.Up = new[] { 5.0, 0, 0 };
        Assert.Equal(new[] { 0.0, 0, 1 }, CoordinatorCamera.Plan(camera, AffineMap.Identity)!.Up);
        // A NaN direction gives no plan.
        camera.Direction = new[] { 0.0, double.NaN, 0 };
        Assert.Null(CoordinatorCamera.Plan(camera, AffineMap.Identity));

        Assert.Null(FocusPlanner.Plan(Array.Empty<Box3>(), new[] { double.NaN, 0, 0 }));
        // A point alone gets 3 ft of zoom each way. The section margin is 0.1 × √108, √108 being
        // the diagonal of that 6 ft zoom cube.
        var pointOnly = FocusPlanner.Plan(null!, new[] { 0.0, 0, 0 })!;
        Assert.Equal((-3.0, 3.0), (pointOnly.ZoomBox.MinX, pointOnly.ZoomBox.MaxX));
        Assert.Equal(0.1 * Math.Sqrt(108), -3 - pointOnly.SectionBox.MinX, 9);
        // The union spans 0 to 201 in x, and the margin expected on each side is 10 ft.
        var apart = FocusPlanner.Plan(new[] { new Box3(0, 0, 0, 1, 1, 1), new Box3(200, 0, 0, 201, 1, 1) })!;
        Assert.Equal((-10.0, 211.0), (apart.SectionBox.MinX, apart.SectionBox.MaxX));
    }

    [Fact]
    public void A_rechecked_clash_is_still_clashing_only_past_both_thresholds()
    {
        var card = new ClashCardDto { ClashGuid = "c1", ClashNumber = 7 };
        // Volume 1 and depth 0.01 are read in feet: 1 ft³ ≈ 0.028 m³ and 0.01 ft ≈ 3 mm.
        var clashing = ClashVerificationReport.Classify(card, 1, 0.01, null, null);
        Assert.Equal((ClashVerificationReport.StateClashing, 7), (ClashVerificationReport.StateOf(clashing), clashing.ClashNumber));
        Assert.Equal("Still clashing: 0.028 m³ overlap, about 3 mm deep.", ClashVerificationReport.CardText(clashing));

        // A depth of 0.002 ft, about 0.6 mm, counts as touching: the clearance is zero even though
        // a gap of 5 is passed.
        var touching = ClashVerificationReport.Classify(card, 1, 0.002, 5, null);
        Assert.Equal(("Clear: the elements touch but don't overlap.", 0.0), (ClashVerificationReport.CardText(touching), touching.ClearanceMetres!.Value));
        // The boxes are 3 ft apart in x, 4 ft in y and 0 ft in z, giving 5 ft, which is 1.524 m,
        // shown as 1.52 m.
        var gap = ClashVerificationReport.BoxGap(new Box3(0, 0, 0, 1, 1, 1), new Box3(4, 5, 0, 5, 6, 1));
        Assert.Equal(5, gap);
        Assert.Equal("Clear: no overlap; about 1.52 m apart.", ClashVerificationReport.CardText(ClashVerificationReport.Classify(card, -1, 0, gap, null)));
        Assert.Equal("Clear: the elements no longer overlap.", ClashVerificationReport.CardText(ClashVerificationReport.Classify(card, 0, 0, null, null)));
        Assert.Equal("Couldn't re-check: the geometry couldn't be tested.", ClashVerificationReport.CardText(new ClashVerification { Outcome = ClashVerificationOutcome.Undetermined }));
        // The magnitude 999.6 mm rounds to 1000 mm, and a zero volume is shown as 1 cm³.
        Assert.Equal(("1000 mm", "1 cm³"), (ClashVerificationReport.Length(-0.9996), ClashVerificationReport.Volume(0)));
    }

    /// <summary>
    /// Compares both members within 1e-9. The constant hash keeps nearly equal tuples from being
    /// split by hashing, so Equals alone decides.
    /// </summary>
    private sealed class Tolerance : IEqualityComparer<(double, double)>
    {
        public bool Equals((double, double) x, (double, double) y) => Math.Abs(x.Item1 - y.Item1) < 1e-9 && Math.Abs(x.Item2 - y.Item2) < 1e-9;
        public int GetHashCode((double, double) obj) => 0;
    }
}
