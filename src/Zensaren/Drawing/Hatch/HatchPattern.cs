namespace Zensaren.Drawing.Hatch;

/// <summary>A named hatch pattern made of line families; no families means a solid fill (except BATT).</summary>
public sealed record HatchPattern(string Name, string Description, IReadOnlyList<HatchLineFamily> Families)
{
    /// <summary>
    /// BATT is the one named pattern that stays non-solid even with no families, so an empty BATT
    /// never reports Solid.
    /// </summary>
    public bool Solid => Families.Count == 0 && !Name.Equals("BATT", StringComparison.OrdinalIgnoreCase);

    public bool Equals(HatchPattern? o)
        => o is not null && Name == o.Name && Description == o.Description && Families.SequenceEqual(o.Families);

    /// <summary>
    /// Hashes only the family count, not the families, so records that are equal by sequence still
    /// hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Name, Description, Families.Count);
}
