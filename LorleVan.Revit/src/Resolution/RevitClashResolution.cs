using Autodesk.Revit.DB;
using IxlaZo.Shared.Assistant;
using LorleVan.Core.Navigation;
using LorleVan.Core.Resolution;
using LorleVan.Revit.Hosting;
using LorleVan.Revit.Tools;

namespace LorleVan.Revit.Resolution;

/// <summary>
/// Finds a clash's two elements in the open Revit model and its loaded links, through the core's
/// <see cref="ElementResolver"/> over a lookup of those documents. The documents are keyed as
/// <see cref="ModelElementRef.DocumentKey"/> keys them.
/// </summary>
internal sealed class RevitClashResolution
{
    /// <summary>Half the side of the box searched around the clash point, in metres.</summary>
    public const double SearchHalfExtentMetres = 1.0;

    public RevitClashResolution(RevitApiExecutor executor)
    {
        Executor = executor ?? throw new ArgumentNullException(nameof(executor));
    }

    public RevitApiExecutor Executor { get; }

    /// <summary>
    /// On the API thread: each side of the clash ("A", "B") with how it resolved, and its element
    /// when found.
    /// </summary>
    public IReadOnlyList<(string Side, ResolvedElement Resolved, ModelElementRef? Element)> Resolve(Document document, ClashCardDto card)
    {
        var lookup = new Lookup(document);
        var resolver = new ElementResolver(lookup, ModelSourceMap.ForDocuments(lookup.Documents));
        // The clash point is in shared coordinates; the search runs in the model's internal ones.
        var spatial = card.Location is null
            ? null
            : SpatialHint.Around(SharedToInternal(document).OfPoint(FocusPlanner.MetresToFeet(card.Location.ToArray())),
                SearchHalfExtentMetres * FocusPlanner.FeetPerMetre, LengthUnit.Feet);
        var sides = new List<(string, ResolvedElement, ModelElementRef?)>();
        foreach (var (side, summary) in new[] { ("A", card.ElementA), ("B", card.ElementB) })
        {
            if (summary is null) continue;
            var resolved = resolver.Resolve(ElementQuery.FromSummary(summary, spatial));
            sides.Add((side, resolved, resolved.Found ? lookup.Element(resolved.DocumentKey, resolved.ElementId!.Value) : null));
        }
        return sides;
    }

    /// <summary>
    /// Shared coordinates, which the coordination model's points and cameras are in, to the open
    /// model's internal coordinates, in feet: the active project location's total transform, which
    /// Revit's API documents as going from shared to internal.
    /// </summary>
    public static AffineMap SharedToInternal(Document document)
    {
        var transform = document.ActiveProjectLocation.GetTotalTransform();
        static double[] Of(XYZ v) => new[] { v.X, v.Y, v.Z };
        return new AffineMap(Of(transform.Origin), Of(transform.BasisX), Of(transform.BasisY), Of(transform.BasisZ));
    }

    /// <summary>The open model and each of its link instances, as the resolver keys them.</summary>
    public static IReadOnlyList<HostModelDocument> Documents(Document? document)
    {
        if (document is null) return Array.Empty<HostModelDocument>();
        var documents = new List<HostModelDocument>
        {
            new() { Key = new ModelElementRef().DocumentKey, Title = document.Title, PathName = document.PathName, CentralPath = CentralPath(document) },
        };
        foreach (var link in Links(document))
        {
            var linked = link.GetLinkDocument();
            documents.Add(new HostModelDocument
            {
                Key = new ModelElementRef { Link = link }.DocumentKey,
                IsLink = true,
                LinkName = link.Name,
                Title = linked?.Title ?? link.Name,
                PathName = linked?.PathName,
                CentralPath = linked is null ? null : CentralPath(linked),
                IsLoaded = linked is not null,
            });
        }
        return documents;
    }

    public static IEnumerable<RevitLinkInstance> Links(Document document)
        => new FilteredElementCollector(document).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>();

    private static string? CentralPath(Document document)
        => document.IsWorkshared && document.GetWorksharingCentralModelPath() is { } central
            ? ModelPathUtils.ConvertModelPathToUserVisiblePath(central)
            : null;

    /// <summary>An element's bounding box in the open model's coordinates, in feet.</summary>
    public static Box3? BoxOf(ModelElementRef element)
    {
        var box = element.Element.get_BoundingBox(null);
        return box is null
            ? null
            : Transformed(new Box3(box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z), element.Link?.GetTotalTransform());
    }

    /// <summary>The box around <paramref name="box"/>'s corners carried by <paramref name="transform"/>.</summary>
    private static Box3 Transformed(Box3 box, Transform? transform)
        => transform is null
            ? box
            : Box3.FromPoints(box.Corners().Select(c => transform.OfPoint(new XYZ(c[0], c[1], c[2]))).Select(p => new[] { p.X, p.Y, p.Z }))!;

    /// <summary>The lookup over the open model and its links that the resolver searches.</summary>
    private sealed class Lookup : IModelElementLookup
    {
        private readonly Document _host;
        private readonly Dictionary<string, RevitLinkInstance> _links;

        public Lookup(Document host)
        {
            _host = host;
            _links = Links(host).ToDictionary(l => new ModelElementRef { Link = l }.DocumentKey);
            Documents = RevitClashResolution.Documents(host);
        }

        public IReadOnlyList<HostModelDocument> Documents { get; }

        public ElementHit? FindByUniqueId(string documentKey, string uniqueId) => Hit(DocumentOf(documentKey)?.GetElement(uniqueId));

        public ElementHit? FindByElementId(string documentKey, long elementId) => Hit(DocumentOf(documentKey)?.GetElement(new ElementId(elementId)));

        /// <summary>Elements whose boxes meet the hint's box, nearest first by the distance between the box centres.</summary>
        public IReadOnlyList<SpatialHit> FindNear(string documentKey, SpatialHint hint, string? category)
        {
            var document = DocumentOf(documentKey);
            if (document is null) return Array.Empty<SpatialHit>();
            // The hint is in the open model's frame; a link's elements are searched in the link's.
            var feet = hint.FeetPerUnit;
            var area = Transformed(new Box3(hint.Min[0] * feet, hint.Min[1] * feet, hint.Min[2] * feet,
                    hint.Max[0] * feet, hint.Max[1] * feet, hint.Max[2] * feet),
                _links.TryGetValue(documentKey, out var link) ? link.GetTotalTransform().Inverse : null);
            var centre = area.Center;
            return new FilteredElementCollector(document).WhereElementIsNotElementType()
                .WherePasses(new BoundingBoxIntersectsFilter(new Outline(new XYZ(area.MinX, area.MinY, area.MinZ), new XYZ(area.MaxX, area.MaxY, area.MaxZ))))
                .Where(e => category is null || ElementResolver.CategoryAgrees(category, e.Category?.Name))
                .Select(e => (Element: e, Box: e.get_BoundingBox(null)))
                .Where(x => x.Box is not null)
                .Select(x => new SpatialHit
                {
                    Element = Hit(x.Element)!,
                    DistanceFeet = Distance(centre, x.Box.Min, x.Box.Max),
                })
                .OrderBy(h => h.DistanceFeet)
                .ToList();
        }

        public ModelElementRef? Element(string documentKey, long elementId)
        {
            var element = DocumentOf(documentKey)?.GetElement(new ElementId(elementId));
            return element is null ? null : new ModelElementRef { Element = element, Link = _links.GetValueOrDefault(documentKey) };
        }

        private Document? DocumentOf(string documentKey)
            => documentKey == new ModelElementRef().DocumentKey ? _host : _links.GetValueOrDefault(documentKey)?.GetLinkDocument();

        private static double Distance(double[] point, XYZ min, XYZ max)
        {
            var dx = point[0] - (min.X + max.X) / 2;
            var dy = point[1] - (min.Y + max.Y) / 2;
            var dz = point[2] - (min.Z + max.Z) / 2;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        private static ElementHit? Hit(Element? element) => element is null ? null : new ElementHit
        {
            ElementId = element.Id.Value,
            UniqueId = element.UniqueId,
            Category = element.Category?.Name,
            IsType = element is ElementType,
        };
    }
}
