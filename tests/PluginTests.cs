/*
 * Tests drive the gravity-ramp plugin through a Host double, which starts a session, advances
 * plugin updates with Run and dispatches chat commands with Command. StartMidRamp seeds a ramp
 * that has already run for two hours, so one Run settles the gravity for that saved time. The
 * hourly rate is the increase spread over DurationHours, whose default is 10, so an increase of
 * 0.5 gives 0.05 g per hour. Assertions read gravity from the planet itself and the config both in
 * memory and as reloaded from its file.
 */
using Torch;
using Torch.API.Session;
using Xunit;

namespace GravityIncrease.Tests;

public class PluginTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for every test, so each test gets its own Host and
    /// no state carries over.
    /// </summary>
    private readonly Host _host = new();

    [Fact]
    public void LoadWritesDefaultConfigAndAddsCompanionMod()
    {
        _host.Start();

        Assert.Equal(10, Persistent<Config>.Load(_host.ConfigPath).Data.DurationHours);
        Assert.Contains(Plugin.CompanionModId, _host.Sessions.OverrideMods);
    }

    /// <summary>
    /// Each row starts from a base of 1 with two saved hours: a limit of 0 gives 1 + 2 × 0.05 =
    /// 1.1, a limit of 1.05 caps the rise there, and a negative increase stops at 0.95.
    /// </summary>
    [Theory]
    [InlineData(0.5, 0, 1.1)] // no limit: 2 h at 0.05 g/h
    [InlineData(0.5, 1.05, 1.05)]
    [InlineData(-0.5, 0.95, 0.95)]
    [InlineData(0.5, 0.5, 1)] // a limit behind the base holds the base
    public void RampResumesFromSavedTimeUpToTheLimit(double increase, double limit, double expected)
    {
        var planet = Host.AddPlanet("Earth", 1);

        _host.StartMidRamp(planet, config => (config.GravityIncrease, config.GravityLimit) = (increase, limit)).Run(1);

        Assert.Equal(expected, Host.Gravity(planet), 3);
    }

    [Fact]
    public void RampSwitchesToNewPlanetAndRestoresOld()
    {
        var earth = Host.AddPlanet("Earth", 1);
        var moon = Host.AddPlanet("Moon", 0.25);
        _host.StartMidRamp(earth).Run(1);

        // A new configured planet takes effect on the next update, which puts Earth back at its
        // base and takes the Moon's 0.25 as the new base.
        _host.Plugin.Config.PlanetEntityId = moon;
        _host.Run(1);

        Assert.Equal(1, Host.Gravity(earth));
        Assert.Equal(moon, _host.Plugin.Config.TrackedPlanetId);
        Assert.Equal(0.25, _host.Plugin.Config.BaseGravity);
    }

    [Fact]
    public void ClientsHearTheGravityEveryFifthUpdate()
    {
        var planet = Host.AddPlanet("Earth", 1);
        _host.StartMidRamp(planet).Run(4);
        Assert.Empty(_host.Network.Sent);

        _host.Run(1);

        // The payload is 16 bytes, with the planet's entity ID as an Int64 at offset 0 and its
        // gravity as a Double at offset 8.
        var (channel, data) = Assert.Single(_host.Network.Sent);
        Assert.Equal(Plugin.SyncChannel, channel);
        Assert.Equal(16, data.Length);
        Assert.Equal(planet, BitConverter.ToInt64(data, 0));
        Assert.Equal(Host.Gravity(planet), BitConverter.ToDouble(data, 8));
    }

    [Fact]
    public void UnloadReportsNotRunningAndSavesElapsedTime()
    {
        _host.StartMidRamp(Host.AddPlanet("Earth", 1)).Run(1);

        _host.Sessions.SetState(TorchSessionState.Unloading);

        Assert.Same(GravityStatus.NotRunning, _host.Plugin.Status);
        // Reloading the file shows the elapsed time was written on unload and is past the two
        // seeded hours.
        Assert.True(Persistent<Config>.Load(_host.ConfigPath).Data.ElapsedSeconds > 2 * 3600);
    }

    [Fact]
    public void StatusShowsTheRunningRamp()
    {
        var planet = Host.AddPlanet("Earth", 1);
        _host.StartMidRamp(planet).Run(1);

        Assert.Equal($"Earth ({planet}): 1.1g (started at 1g, +0.05g/h), limit: none, time to limit: -, elapsed: 2:00:00, Running.",
            _host.Plugin.GetStatus());
    }
}

/// <summary>The commands, through Torch's dispatch as an admin types them.</summary>
public class CommandTests
{
    private readonly Host _host = new();

    [Fact]
    public void StartTracksTheConfiguredPlanet()
    {
        var planet = Host.AddPlanet("Earth", 1);
        _host.Start(config => config.PlanetEntityId = planet);

        Assert.EndsWith("Running.", _host.Command("!gravity start"));
        Assert.True(_host.Plugin.Config.Enabled);
        Assert.Equal(planet, _host.Plugin.Config.TrackedPlanetId);
    }

    [Fact]
    public void StartOnMissingPlanetSaysNotFound()
    {
        _host.Start(config => config.PlanetEntityId = -1);

        Assert.Equal("Planet with entity ID -1 not found.", _host.Command("!gravity start"));
        Assert.False(_host.Plugin.Config.Enabled);
    }

    [Fact]
    public void PauseHoldsTheGravityAndResumeGoesOn()
    {
        var planet = Host.AddPlanet("Earth", 1);
        _host.Start(config => config.PlanetEntityId = planet).Command("!gravity start");
        // A duration of a millionth of an hour makes the rate so steep that one update lifts the
        // gravity visibly, so a value held at 1 shows pause stopped the ramp.
        _host.Plugin.Config.DurationHours = 1e-6;

        Assert.EndsWith("Paused.", _host.Command("!gravity pause"));
        _host.Run(2);
        Assert.Equal(1, Host.Gravity(planet));

        Assert.EndsWith("Running.", _host.Command("!gravity resume"));
        _host.Run(1);
        Assert.True(Host.Gravity(planet) > 1);
    }

    [Fact]
    public void ResetRestoresTheBase()
    {
        var planet = Host.AddPlanet("Earth", 1);
        Assert.Equal("No gravity ramp has been started.", _host.Start(config => config.PlanetEntityId = planet).Command("!gravity reset"));

        _host.Command("!gravity start");
        _host.Plugin.Config.DurationHours = 1e-6;
        _host.Run(1);

        Assert.Equal("Gravity ramp reset and disabled.", _host.Command("!gravity reset"));
        Assert.Equal(1, Host.Gravity(planet));
        // Reset clears the tracked planet back to 0.
        Assert.Equal(0, _host.Plugin.Config.TrackedPlanetId);
    }

    [Fact]
    public void PlanetsListsEachPlanet()
    {
        var earth = Host.AddPlanet("Earth", 1);
        var moon = Host.AddPlanet("Moon", 0.25);

        // The reply is one string with a line per planet, giving its name, entity ID and base
        // gravity.
        var lines = _host.Start().Command("!gravity planets").Split('\n');

        Assert.Contains($"Earth ({earth}, 1g)", lines);
        Assert.Contains($"Moon ({moon}, 0.25g)", lines);
    }
}
