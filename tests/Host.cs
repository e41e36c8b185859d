using System.Runtime.CompilerServices;
using Sandbox.Game.Entities;
using Sandbox.ModAPI;
using Torch;
using Torch.API;
using Torch.API.Managers;
using Torch.API.Plugins;
using Torch.API.Session;
using Torch.Commands;
using Torch.Session;
using VRage.ModAPI;
using Xunit;

// The stand-in world and network are static, as in the game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GravityIncrease.Tests;

/// <summary>Does Torch's part for one test.</summary>
public sealed class Host : ITorchBase
{
    private static long _lastPlanetId;

    public ManagerRegistry Managers { get; } = new();

    public TorchSessionManager Sessions { get; } = new();

    public LoggingMultiplayer Network { get; } = new();

    public Plugin Plugin { get; } = new() { StoragePath = Directory.CreateTempSubdirectory().FullName };

    public string ConfigPath => Path.Combine(Plugin.StoragePath, "GravityIncrease.cfg");

    [ModuleInitializer]
    internal static void RegisterWpfStandIn() => WpfStandIn.Register();

    /// <summary>A new ID each time, since the world outlives each test.</summary>
    public static long AddPlanet(string name, double gravity)
    {
        MyEntities.Add(new MyPlanet(++_lastPlanetId, name, gravity));
        return _lastPlanetId;
    }

    public static double Gravity(long planetId) => Plugin.GetGravity(planetId)!.Intensity;

    /// <summary>Loads the plugin and the world, after an earlier run or an admin saved the cfg.</summary>
    public Host Start(Action<Config>? saved = null)
    {
        if (saved != null)
        {
            var config = Persistent<Config>.Load(ConfigPath);
            saved(config.Data);
            config.Save();
        }
        Managers.Add(Sessions);
        MyAPIGateway.Multiplayer = Network;
        Plugin.Init(this);
        Sessions.SetState(TorchSessionState.Loaded);
        return this;
    }

    /// <summary>Loads a ramp that has run on the planet for 2 h from 1 g.</summary>
    public Host StartMidRamp(long planet, Action<Config>? edit = null) => Start(config =>
    {
        config.Enabled = true;
        config.PlanetEntityId = config.TrackedPlanetId = planet;
        config.BaseGravity = 1;
        config.ElapsedSeconds = 2 * 3600;
        edit?.Invoke(config);
    });

    /// <summary>Runs that many of the plugin's updates, 60 ticks each.</summary>
    public void Run(int updates)
    {
        for (var i = 0; i < updates * 60; i++)
            Plugin.Update();
    }

    public string Command(string line) => string.Join("\n", CommandModule.Run(Plugin, line)!);
}
