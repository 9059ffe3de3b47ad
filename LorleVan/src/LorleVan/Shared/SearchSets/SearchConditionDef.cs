using System.ComponentModel;
using LorleVan.Shared.Grouping;
using Newtonsoft.Json;

namespace LorleVan.Shared.SearchSets
{
    /// <summary>
    /// One condition in a search set. Category/Property are the display names of the
    /// property category and property; InternalCategory/InternalProperty are their internal
    /// equivalents, left out of the JSON when unknown. A numeric operator requires a value
    /// that parses as a number.
    /// </summary>
    public sealed class SearchConditionDef
    {
        [JsonProperty("category")]
        public string Category { get; set; }

        [JsonProperty("property")]
        public string Property { get; set; }

        /// <summary>
        /// Null internal names are omitted from the JSON instead of written as null.
        /// </summary>
        [JsonProperty("internalCategory", NullValueHandling = NullValueHandling.Ignore)]
        public string InternalCategory { get; set; }

        [JsonProperty("internalProperty", NullValueHandling = NullValueHandling.Ignore)]
        public string InternalProperty { get; set; }

        [JsonProperty("operator")]
        public SearchOperator Operator { get; set; }

        /// <summary>Selects the synthesized Grid/Level isolation property instead of a
        /// profile-attached parameter. Grid conditions carry no <see cref="Category"/>.</summary>
        [JsonProperty("source")]
        public SearchConditionSource Source { get; set; }

        [JsonIgnore]
        public bool IsGridLocation => Source == SearchConditionSource.GridLocation;

        [JsonProperty("value")]
        public string Value { get; set; }

        /// <summary>Shared checkbox convention: checked = enabled = applied on export/scan.
        /// Missing in stored sets means enabled.</summary>
        [JsonProperty("enabled", DefaultValueHandling = DefaultValueHandling.Ignore)]
        [DefaultValue(true)]
        public bool IsEnabled { get; set; } = true;

        [JsonProperty("ignoreCase")]
        public bool IgnoreCase { get; set; } = true;

        /// <summary>Which part of the grid placement is compared. Only consulted when
        /// <see cref="Source"/> is <see cref="SearchConditionSource.GridLocation"/>.</summary>
        [JsonProperty("gridComponent")]
        public GridComponent GridComponent { get; set; } = GridComponent.GridLevel;

        /// <summary>An invalid condition (empty property name, or a numeric operator
        /// with a non-numeric value) is skipped rather than applied as a silently-wrong
        /// filter.</summary>
        public bool IsValid()
        {
            // Grid conditions skip the category and property checks, since they carry no Category.
            if (IsGridLocation)
                return Operator == SearchOperator.Equals && !string.IsNullOrWhiteSpace(Value);
            if (string.IsNullOrWhiteSpace(Category) || string.IsNullOrWhiteSpace(Property))
                return false;
            if (SearchOperatorInfo.RequiresValue(Operator) && string.IsNullOrWhiteSpace(Value))
                return false;
            // Any number style in the invariant culture is accepted, so "1,000.5" passes but
            // "1000,5" does not parse as intended.
            if (SearchOperatorInfo.IsNumeric(Operator) &&
                !double.TryParse(Value, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out _))
                return false;
            return true;
        }
    }
}
