namespace LorleVan.Core.Resolution;

/// <summary>
/// App-agnostic spatial hint: a box in the source model used to narrow a search.
/// Coordinates are in <see cref="Unit"/>.
/// </summary>
public sealed class SpatialHint
{
    public SpatialHint(double[] min, double[] max, LengthUnit unit)
    {
        if (min == null || min.Length != 3)
        {
            throw new System.ArgumentException("min must have three coordinates", nameof(min));
        }
        if (max == null || max.Length != 3)
        {
            throw new System.ArgumentException("max must have three coordinates", nameof(max));
        }
        // Copies the arrays so that later changes to the caller's arrays cannot move the box.
        Min = (double[])min.Clone();
        Max = (double[])max.Clone();
        Unit = unit;
    }

    public double[] Min { get; }
    public double[] Max { get; }
    public LengthUnit Unit { get; }

    /// <summary>Builds a hint from an axis-aligned box centre and half-extent in one unit.</summary>
    public static SpatialHint Around(double[] centre, double halfExtent, LengthUnit unit)
    {
        if (centre == null || centre.Length != 3)
        {
            throw new System.ArgumentException("centre must have three coordinates", nameof(centre));
        }
        // A negative halfExtent gives Min greater than Max on every axis; nothing here rejects it.
        return new SpatialHint(
            new[] { centre[0] - halfExtent, centre[1] - halfExtent, centre[2] - halfExtent },
            new[] { centre[0] + halfExtent, centre[1] + halfExtent, centre[2] + halfExtent },
            unit);
    }

    /// <summary>Feet per source unit.</summary>
    public double FeetPerUnit => Unit == LengthUnit.Metres ? 3.280839895013123 : 1.0;
}
