namespace GravityIncrease;

/// <summary>
/// The settings and the ramp's progress, kept in GravityIncrease.cfg so that a restart continues the
/// ramp.
/// </summary>
public class Config
{
    /// <summary>Whether the ramp advances; while off, the planet holds its current gravity.</summary>
    public bool Enabled { get; set; }

    /// <summary>The planet to ramp, by entity ID as <c>!gravity planets</c> lists it. 0 means none.</summary>
    public long PlanetEntityId { get; set; }

    /// <summary>
    /// The planet the ramp runs on. It differs from <see cref="PlanetEntityId"/> until a newly
    /// configured planet is picked up, so the old one can be restored. 0 means none.
    /// </summary>
    public long TrackedPlanetId { get; set; }

    /// <summary>The tracked planet's gravity when its ramp began, in g; a reset returns to it.</summary>
    public double BaseGravity { get; set; }

    /// <summary>Gravity added over <see cref="DurationHours"/>, in g; a negative value lowers it.</summary>
    public double GravityIncrease { get; set; } = 0.5;

    /// <summary>Hours over which <see cref="GravityIncrease"/> is added; 0 or less holds the gravity.</summary>
    public double DurationHours { get; set; } = 10;

    /// <summary>Gravity at which the ramp stops, in g; 0 or less means no limit.</summary>
    public double GravityLimit { get; set; }

    /// <summary>Seconds the ramp has run, saved so that a restart resumes rather than starts over.</summary>
    public double ElapsedSeconds { get; set; }
}
