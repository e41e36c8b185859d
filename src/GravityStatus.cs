namespace GravityIncrease;

/// <summary>A snapshot of the plugin's state.</summary>
public sealed record GravityStatus(
    string State, string Planet, string CurrentGravity, string BaseGravity,
    string Rate, string Limit, string Elapsed, string TimeToLimit)
{
    /// <summary>The value reported while the server is down.</summary>
    public static readonly GravityStatus NotRunning = new("Server not running", "-", "-", "-", "-", "-", "-", "-");

    /// <summary>
    /// Every field is already a formatted string, so this only joins them into one line for command
    /// replies.
    /// </summary>
    public override string ToString() =>
        $"{Planet}: {CurrentGravity} (started at {BaseGravity}, {Rate}), " +
        $"limit: {Limit}, time to limit: {TimeToLimit}, elapsed: {Elapsed}, {State}.";
}
