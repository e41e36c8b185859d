namespace GravityIncrease;

/// <summary>A planet and its entity ID.</summary>
public sealed record PlanetInfo(long EntityId, string Name, double Gravity)
{
    /// <summary>
    /// "0.###" drops trailing zeros, so 1.0 prints as "1g" and 0.85 as "0.85g".
    /// </summary>
    public override string ToString() => $"{Name} ({EntityId}, {Gravity:0.###}g)";
}
