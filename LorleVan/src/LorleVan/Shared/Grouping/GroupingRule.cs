using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LorleVan.Shared.Grouping
{
    public sealed class GroupingRule
    {
        /// <summary>Parameter category, e.g. "Walls".</summary>
        public string Category { get; set; }

        /// <summary>Parameter property, e.g. "Fire Rating".</summary>
        public string Property { get; set; }

        public GroupingSide Side { get; set; }

        public BucketingMode Bucketing { get; set; }

        /// <summary>Numeric bands, used for band bucketing and for clash distance.</summary>
        public List<NumericBand> Bands { get; set; }

        public GroupingSource Source { get; set; }

        /// <summary>When true and Side is Pair, "Walls/Ducts" and "Ducts/Walls" collapse into one bucket.</summary>
        public bool NormalizePairOrder { get; set; } = true;

        public GridComponent GridComponent { get; set; } = GridComponent.GridLevel;
    }

    /// <summary>
    /// Left-closed, right-open range: [Min, Max). A null bound means unbounded on that side.
    /// Left-closed is what lets numerically adjacent bands coexist without double-assigning
    /// values that sit exactly on a boundary (e.g. fire rating 30 lands in [30, 60), not [0, 30)).
    /// </summary>
    public sealed class NumericBand
    {
        public double? Min { get; set; }

        public double? Max { get; set; }

        public string Label { get; set; }

        public bool Contains(double value) =>
            (!Min.HasValue || value >= Min.Value) &&
            (!Max.HasValue || value < Max.Value);

        /// <summary>
        /// Derives evenly-spaced bands from the observed values, labelled by range.
        /// </summary>
        public static List<NumericBand> AutoSeed(IEnumerable<double> values, int bandCount, string labelPrefix = null)
        {
            var list = (values ?? Enumerable.Empty<double>()).Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToList();
            if (list.Count == 0)
                return new List<NumericBand>();

            var min = list.Min();
            var max = list.Max();
            var n = Math.Max(1, bandCount);

            // Identical values, or a request for one band, give a single unbounded band. Its label
            // is the constant, or the min–max range.
            if (min >= max || n == 1)
            {
                // Constant values or a single band requested - one unbounded band.
                return new List<NumericBand>
                {
                    new NumericBand { Min = null, Max = null, Label = Prefixed(labelPrefix, Format(min) + (min < max ? "–" + Format(max) : string.Empty)) }
                };
            }

            // The first and last bands are left open-ended, so values outside the seeded range
            // still fall in a band. Values 0..90 with 3 bands give "< 30", "30–60" and "≥ 60".
            var step = (max - min) / n;
            var bands = new List<NumericBand>(n);
            for (var i = 0; i < n; i++)
            {
                var lo = min + i * step;
                var hi = min + (i + 1) * step;
                bands.Add(new NumericBand
                {
                    Min = i == 0 ? (double?)null : lo,
                    Max = i == n - 1 ? (double?)null : hi,
                    Label = Prefixed(labelPrefix, i == 0 ? "< " + Format(hi) : i == n - 1 ? "≥ " + Format(lo) : Format(lo) + "–" + Format(hi)),
                });
            }
            return bands;
        }

        /// <summary>
        /// A blank prefix leaves the label unprefixed, otherwise the trimmed prefix and a space go
        /// first.
        /// </summary>
        public static string Prefixed(string prefix, string label) =>
            string.IsNullOrWhiteSpace(prefix) ? label : prefix.Trim() + " " + label;

        /// <summary>
        /// Up to three decimals with trailing zeros dropped, so 2.5 shows as "2.5" and 1/3 shows as
        /// "0.333".
        /// </summary>
        private static string Format(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
