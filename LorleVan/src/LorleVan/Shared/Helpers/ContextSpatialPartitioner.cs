/*
 * Splits a set of triangles into spatial cells by repeated median bisection until every cell is
 * small enough in estimated bytes and in plan extent, or until the cell cap is reached. Each cell
 * is keyed by a path string that grows by one digit per split. Partition starts from one root
 * cell, finds the first oversized cell in list order, halves it along its wider centroid axis and
 * puts both halves in its place. It then returns the leaf cells sorted by key.
 * CellsAvailableToCurrentBand is a separate budget helper that holds back one cell for each later
 * non-empty band.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorleVan.Shared.Helpers;

public static class ContextSpatialPartitioner
{
    private const string RootKey = "s0";

    /// <summary>
    /// Reserves one cell per later non-empty band: 10 remaining cells with 3 later bands leaves 7.
    /// A negative band count counts as 0, and the result never drops below 0.
    /// </summary>
    public static int CellsAvailableToCurrentBand(
        int remainingCells,
        int laterNonEmptyBands)
    {
        if (remainingCells <= 0)
            return 0;

        return Math.Max(0, remainingCells - Math.Max(0, laterNonEmptyBands));
    }

    public static List<SpatialTriangleCell> Partition(
        IEnumerable<SpatialTriangle> triangles,
        long targetBytes = 8L * 1024 * 1024,
        double targetPlanSpanMetres = 100,
        int maxCells = 256)
    {
        // Null input is treated as empty, and null triangles or ones with NaN or infinite
        // centroids are dropped. Sorting by Index fixes the order before any split.
        var work = (triangles ?? Enumerable.Empty<SpatialTriangle>())
            .Where(t => t != null && IsFinite(t.CentroidXMetres) && IsFinite(t.CentroidYMetres))
            .OrderBy(t => t.Index)
            .ToList();
        if (work.Count == 0)
            return new List<SpatialTriangleCell>();

        var cells = new List<Work>
        {
            new() { Key = RootKey, Triangles = work },
        };

        // With maxCells of 1 or less, the loop never runs and the root is returned unsplit.
        while (cells.Count < Math.Max(1, maxCells))
        {
            var splitIndex = cells.FindIndex(cell =>
            {
                if (cell.Triangles.Count < 2)
                    return false;

                // The size estimate is 24 bytes per triangle, so the default 8 MiB target is
                // exceeded once a cell holds 349,526 triangles.
                var bytes = cell.Triangles.Count * 24L;
                var xSpan = cell.Triangles.Max(t => t.CentroidXMetres)
                            - cell.Triangles.Min(t => t.CentroidXMetres);
                var ySpan = cell.Triangles.Max(t => t.CentroidYMetres)
                            - cell.Triangles.Min(t => t.CentroidYMetres);
                var span = Math.Max(xSpan, ySpan);

                return bytes > targetBytes
                       || span > targetPlanSpanMetres;
            });

            if (splitIndex < 0)
                break;

            var cell = cells[splitIndex];
            if (cell.Triangles.Count < 2)
                break;

            var xSpanForSplit = cell.Triangles.Max(t => t.CentroidXMetres)
                                - cell.Triangles.Min(t => t.CentroidXMetres);
            var ySpanForSplit = cell.Triangles.Max(t => t.CentroidYMetres)
                                - cell.Triangles.Min(t => t.CentroidYMetres);
            // Ties go to the x axis. The secondary axis and then Index break ties, so the order,
            // and therefore the halves, stay deterministic for equal centroids.
            var xAxis = xSpanForSplit >= ySpanForSplit;
            var ordered = (xAxis
                    ? cell.Triangles.OrderBy(t => t.CentroidXMetres)
                        .ThenBy(t => t.CentroidYMetres)
                    : cell.Triangles.OrderBy(t => t.CentroidYMetres)
                        .ThenBy(t => t.CentroidXMetres))
                .ThenBy(t => t.Index)
                .ToList();

            // For 5 triangles split is 2, so the "0" child gets the lower 2 and the "1" child gets
            // the upper 3.
            var split = ordered.Count / 2;
            if (split <= 0 || split >= ordered.Count)
                break;

            cells.RemoveAt(splitIndex);
            cells.Insert(splitIndex, new Work
            {
                Key = cell.Key + "0",
                Triangles = ordered.Take(split).ToList(),
            });
            cells.Insert(splitIndex + 1, new Work
            {
                Key = cell.Key + "1",
                Triangles = ordered.Skip(split).ToList(),
            });
        }

        // Ordinal key order returns the leaves left to right along the split tree, for example
        // s000, s001, s01.
        return cells
            .OrderBy(c => c.Key, StringComparer.Ordinal)
            .Select(c => new SpatialTriangleCell
            {
                SpatialKey = c.Key,
                TriangleIndices = c.Triangles.Select(t => t.Index).ToList(),
            })
            .ToList();
    }

    private static bool IsFinite(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value);

    private sealed class Work
    {
        public string Key = RootKey;
        public List<SpatialTriangle> Triangles = new();
    }
}
