using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Controls;
using NLog;
using Sandbox.Game.Entities;
using Sandbox.ModAPI;
using Torch;
using Torch.API;
using Torch.API.Managers;
using Torch.API.Plugins;
using Torch.API.Session;
using Torch.Session;
using VRage.Game.Entity;
using VRage.Game.ModAPI;

namespace GravityIncrease;

/// <summary>
/// Raises and lowers planet gravity over time.
///
/// Clients read gravity from their own local copy of a planet, so changes are
/// sent to all clients over a network message.
///
/// Vanilla clients have no code for the handler, so the server adds a companion
/// mod to the world.
/// </summary>
public partial class Plugin : TorchPluginBase, IWpfPlugin
{
    public static readonly Logger Log = LogManager.GetCurrentClassLogger();

    /// <summary>Network channel for gravity messages. Must match the channel used by the companion mod.</summary>
    public const ushort SyncChannel = 39421;

    /// <summary>Workshop ID of the companion mod, used to add it to the world.</summary>
    public const ulong CompanionModId = 3830005764UL;

    /// <summary>Ticks between gravity updates (60 ticks ≈ 1 second).</summary>
    private const int UpdateIntervalTicks = 60;

    /// <summary>Seconds between saves.</summary>
    private const double SaveIntervalSeconds = 30;

    /// <summary>Updates between messages to clients.</summary>
    private const double SyncIntervalUpdates = 5;

    private Persistent<Config> _config = null!;

    public Config Config => _config.Data;

    /// <summary>Whether a world is loaded. Only then does the server tick.</summary>
    private bool _sessionLoaded;

    /// <summary>
    /// Each update swaps in a whole new immutable record, so a reader on another thread sees one
    /// consistent snapshot.
    /// </summary>
    private volatile GravityStatus _status = GravityStatus.NotRunning;
    public GravityStatus Status => _status;

    /// <summary>Measures real time between game updates.</summary>
    private readonly Stopwatch _clock = new();

    /// <summary>Tick counter, updates run every <see cref="UpdateIntervalTicks"/> ticks.</summary>
    private int _ticks;

    /// <summary>Real time elapsed since the last save.</summary>
    private double _sinceSave;

    /// <summary>Updates since the last message to clients.</summary>
    private double _sinceSync;

    /// <summary>The planet is missing, only log this once instead of every check.</summary>
    private bool _missingPlanetLogged;

    /// <summary>Time the ramp has run since it was started or reset, saved in the config.</summary>
    private double _elapsedSeconds;

    /// <summary>The planet has reached its limit, only log this once.</summary>
    private bool _limitLogged;

    private GravityIncreaseControl? _control;

    public override void Init(ITorchBase torch)
    {
        base.Init(torch);

        _config = Persistent<Config>.Load(Path.Combine(StoragePath, "GravityIncrease.cfg"));
        // Restoring elapsed time lets a restart continue the ramp rather than start it from zero.
        _elapsedSeconds = Config.ElapsedSeconds;

        // Register the companion mod before any world is loaded.
        var sessionManager = Torch.Managers.GetManager<TorchSessionManager>();
        if (sessionManager != null)
        {
            sessionManager.SessionStateChanged += SessionChanged;
            RegisterCompanionMod(sessionManager);
        }
        else
        {
            Log.Warn("No session manager loaded!");
        }
    }

    /// <summary>Adds the companion mod to the world.</summary>
    private void RegisterCompanionMod(TorchSessionManager sessionManager)
    {
        sessionManager.AddOverrideMod(CompanionModId);
        Log.Info($"Companion mod {CompanionModId} will be added to the world.");
    }

    public UserControl GetControl() => _control ??= new GravityIncreaseControl(this);

    private void SessionChanged(ITorchSession session, TorchSessionState state)
    {
        switch (state)
        {
            case TorchSessionState.Loaded:
                _sessionLoaded = true;
                _missingPlanetLogged = false;
                // Restarting here keeps load time out of the first update's delta.
                _clock.Restart();
                break;
            case TorchSessionState.Unloading:
                _sessionLoaded = false;
                _status = GravityStatus.NotRunning;
                // Saves the progress made since the last periodic save, up to 30 s of it.
                SaveState();
                break;
        }
    }

    /// <inheritdoc/>
    public override void Update()
    {
        // Ticks are counted only while a world is loaded, so an update runs once every 60 loaded
        // ticks.
        if (!_sessionLoaded || ++_ticks % UpdateIntervalTicks != 0)
            return;

        // Real time since the last update.
        var deltaSeconds = _clock.Elapsed.TotalSeconds;
        // The delta is wall-clock time, so the ramp follows real hours at any sim speed; at half
        // speed an update comes about every 2 s with a delta near 2.
        _clock.Restart();

        try
        {
            Step(deltaSeconds);
            // If the step throws, the previous snapshot stays in place.
            _status = BuildStatus();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to update planet gravity");
        }
    }

    /// <summary>Updates the planet's gravity and saves it periodically.</summary>
    private void Step(double deltaSeconds)
    {
        var gravity = GetGravity(Config.PlanetEntityId);
        if (gravity == null)
        {
            // While the ramp is enabled, warn once about the missing planet.
            if (Config.Enabled && !_missingPlanetLogged)
            {
                Log.Warn($"Planet with entity ID {Config.PlanetEntityId} not found, gravity ramp is on hold.");
                _missingPlanetLogged = true;
            }
            return;
        }

        // Cleared so that the planet disappearing again is logged again.
        _missingPlanetLogged = false;

        // A changed planet, or none tracked yet (0), is picked up only while enabled; until then
        // the old planet keeps its gravity.
        if (Config.TrackedPlanetId != Config.PlanetEntityId)
        {
            if (!Config.Enabled)
                return;

            RestoreTrackedPlanet();
            BeginRamp(gravity);
        }

        var atLimit = IsAtLimit;
        if (atLimit && !_limitLogged)
            Log.Info($"Planet {Config.TrackedPlanetId} reached the gravity limit of {Config.GravityLimit:0.###}g.");
        // Follows the current state, so leaving the limit, e.g. after raising it, lets reaching it
        // be logged again.
        _limitLogged = atLimit;

        // Time stops at the limit, so a raised limit resumes from there without a jump.
        if (Config.Enabled && !atLimit)
            _elapsedSeconds += deltaSeconds;

        // Runs even when paused, holding the planet at the target and keeping clients refreshed.
        ApplyGravity(Config.TrackedPlanetId, gravity, CurrentTargetGravity);

        _sinceSave += deltaSeconds;
        if (_sinceSave >= SaveIntervalSeconds)
            SaveState();
    }

    /// <summary>Gravity added per hour. ±<see cref="Config.GravityIncrease"/> over one <see cref="Config.DurationHours"/> period.</summary>
    public double RatePerHour =>
        Config.DurationHours > 0 ? Config.GravityIncrease / Config.DurationHours : 0;

    /// <summary>Gravity if the ramp never stops.</summary>
    private double UnlimitedGravity => Config.BaseGravity + RatePerHour * _elapsedSeconds / 3600;

    /// <summary>
    /// A limit of 0 or less means none. Base 1.0 and +0.5 over 10 h give 0.05 g/h, so a limit of
    /// 1.2 is reached after 4 h. A limit already behind the base counts as reached and holds the
    /// base.
    /// </summary>
    private bool HasLimit => Config.GravityLimit > 0;

    /// <summary>Whether the ramp has reached the <see cref="Config.GravityLimit"/>.</summary>
    public bool IsAtLimit =>
        HasLimit && ((RatePerHour > 0 && UnlimitedGravity >= Config.GravityLimit) ||
                     (RatePerHour < 0 && UnlimitedGravity <= Config.GravityLimit));

    /// <summary>Gravity to assign this update, kept at the limit.</summary>
    public double CurrentTargetGravity =>
        IsAtLimit
            ? RatePerHour > 0
                ? Math.Max(Config.GravityLimit, Config.BaseGravity)
                : Math.Min(Config.GravityLimit, Config.BaseGravity)
            : UnlimitedGravity;

    /// <summary>Uses <paramref name="gravity"/> as the new starting point and resets the timer.</summary>
    private void BeginRamp(IMySphericalNaturalGravityComponent gravity)
    {
        Config.TrackedPlanetId = Config.PlanetEntityId;
        // The current intensity becomes the base, so a restart on the same planet starts from the
        // ramped value and a later reset returns to it.
        Config.BaseGravity = gravity.Intensity;
        _elapsedSeconds = 0;
        // Saved at once so the new tracked planet and base survive a crash before the next
        // periodic save.
        SaveState();
        Log.Info($"Starting gravity ramp on planet {Config.PlanetEntityId} from {Config.BaseGravity:0.###}g " +
                 $"at {Config.GravityIncrease:0.###}g per {Config.DurationHours:0.##}h");
    }

    /// <summary>Sets the gravity and tells clients about it every <see cref="SyncIntervalUpdates"/> updates.</summary>
    private void ApplyGravity(long planetId, IMySphericalNaturalGravityComponent gravity, double intensity)
    {
        // Writes only when the value has actually moved.
        if (Math.Abs(gravity.Intensity - intensity) > 1e-9)
            gravity.Intensity = intensity;

        // This counts updates, not seconds: with 60-tick updates clients hear every fifth one, so
        // they can lag by up to five updates.
        _sinceSync++;
        if (_sinceSync >= SyncIntervalUpdates)
        {
            _sinceSync = 0;
            SendToClients(planetId, intensity);
        }
    }

    /// <summary>Tells all clients to set this gravity only, not to raise or lower it.</summary>
    private void SendToClients(long planetId, double intensity)
    {
        if (MyAPIGateway.Multiplayer == null)
            return;

        // Bytes 0-7 are the planet ID and bytes 8-15 the intensity, in machine byte order; the
        // companion mod must read the same layout.
        var data = new byte[16];
        BitConverter.GetBytes(planetId).CopyTo(data, 0);
        BitConverter.GetBytes(intensity).CopyTo(data, 8);

        // Only clients need the message, the server already has the gravity.
        MyAPIGateway.Multiplayer.SendMessageToOthers(SyncChannel, data);
    }

    /// <summary>Resets the planet from a previous run back to its starting gravity.</summary>
    private void RestoreTrackedPlanet()
    {
        // 0 means no planet is tracked.
        if (Config.TrackedPlanetId == 0)
            return;

        var gravity = GetGravity(Config.TrackedPlanetId);
        if (gravity != null)
        {
            gravity.Intensity = Config.BaseGravity;
            // Sent straight away rather than waiting for the sync interval.
            SendToClients(Config.TrackedPlanetId, Config.BaseGravity);
            Log.Info($"Restored planet {Config.TrackedPlanetId} to {Config.BaseGravity:0.###}g");
        }
        else
        {
            Log.Warn($"Could not restore planet {Config.TrackedPlanetId}: not found.");
        }
    }

    /// <summary>Writes the ramp position to the config file.</summary>
    private void SaveState()
    {
        // Reset before saving, so a failing save is retried in 30 s rather than every update.
        _sinceSave = 0;
        Config.ElapsedSeconds = _elapsedSeconds;
        try
        {
            _config.Save();
        }
        catch (IOException ex)
        {
            // Only I/O errors are caught here; others reach the caller.
            Log.Warn(ex, "Configuration failed to save");
        }
    }

    /// <summary>
    /// ID 0 means none, and an entity that is not a planet gives null.
    /// </summary>
    private static MyPlanet? GetPlanet(long entityId) =>
        entityId != 0 && MyEntities.TryGetEntityById(entityId, out MyEntity entity) ? entity as MyPlanet : null;

    private static IMySphericalNaturalGravityComponent? GetGravity(MyPlanet? planet) =>
        planet?.Components.Get<MyGravityProviderComponent>() as IMySphericalNaturalGravityComponent;

    /// <summary>The planet's gravity intensity component, or <c>null</c> if the planet is missing or has none.</summary>
    public static IMySphericalNaturalGravityComponent? GetGravity(long entityId) => GetGravity(GetPlanet(entityId));

    /// <summary>All planets in the world with their entity IDs, names, and gravity.</summary>
    public List<PlanetInfo> GetPlanets()
    {
        var planets = new List<PlanetInfo>();
        foreach (var entity in MyEntities.GetEntities())
        {
            if (entity is not MyPlanet planet)
                continue;

            // A planet without a gravity component is listed at 0.
            planets.Add(new PlanetInfo(planet.EntityId, planet.StorageName, GetGravity(planet)?.Intensity ?? 0));
        }
        return planets;
    }

    /// <summary>
    /// Hours are not wrapped at 24: 27 h 5 min 3 s gives "27:05:03".
    /// </summary>
    private static string FormatDuration(TimeSpan time) =>
        $"{(int) time.TotalHours}:{time:mm\\:ss}";

    /// <summary>Starts the ramp on the configured planet.</summary>
    public string StartRamp()
    {
        var gravity = GetGravity(Config.PlanetEntityId);
        if (gravity == null)
            return $"Planet with entity ID {Config.PlanetEntityId} not found.";

        // Only another planet is restored; restarting the same one keeps its current gravity as
        // the new base.
        if (Config.TrackedPlanetId != Config.PlanetEntityId)
            RestoreTrackedPlanet();

        Config.Enabled = true;
        BeginRamp(gravity);
        return GetStatus();
    }

    /// <summary>Pauses or resumes the ramp, keeping the current gravity value.</summary>
    public string SetEnabled(bool enabled)
    {
        // Elapsed time is kept, and each update keeps reapplying the held value.
        Config.Enabled = enabled;
        SaveState();
        return GetStatus();
    }

    /// <summary>Restores the planet's starting gravity and stops the ramp.</summary>
    public string ResetRamp()
    {
        // With nothing tracked the config is left untouched.
        if (Config.TrackedPlanetId == 0)
            return "No gravity ramp has been started.";

        RestoreTrackedPlanet();
        Config.Enabled = false;
        // With no tracked planet, enabling later starts a fresh ramp from the planet's gravity at
        // that time.
        Config.TrackedPlanetId = 0;
        Config.BaseGravity = 0;
        _elapsedSeconds = 0;
        SaveState();
        return "Gravity ramp reset and disabled.";
    }

    public string GetStatus()
    {
        // Rebuilt here so a reply shows a change before the next update.
        _status = BuildStatus();
        return _status.ToString();
    }

    /// <summary>
    /// Reads the snapshot off the config and the planet. Before a ramp starts nothing is tracked, so
    /// the configured planet is shown.
    /// </summary>
    private GravityStatus BuildStatus()
    {
        var started = Config.TrackedPlanetId != 0;
        var planetId = started ? Config.TrackedPlanetId : Config.PlanetEntityId;
        var planet = GetPlanet(planetId);
        // Matches Step, which holds the ramp while the configured planet is missing.
        var state = Config.Enabled && GetGravity(Config.PlanetEntityId) == null ? "Waiting for planet"
            : !started ? "Not started"
            : !Config.Enabled ? "Paused"
            : IsAtLimit ? "At limit"
            : "Running";
        return new GravityStatus(
            state,
            $"{planet?.StorageName ?? "No planet"} ({planetId})",
            GetGravity(planet) is { } gravity ? $"{gravity.Intensity:0.###}g" : "-",
            started ? $"{Config.BaseGravity:0.###}g" : "-",
            $"{RatePerHour:+0.###;-0.###;0}g/h",
            HasLimit ? $"{Config.GravityLimit:0.###}g" : "none",
            FormatDuration(TimeSpan.FromSeconds(_elapsedSeconds)),
            // A limit behind the current gravity counts as reached.
            started && HasLimit && RatePerHour != 0
                ? FormatDuration(TimeSpan.FromHours(Math.Max(0, (Config.GravityLimit - UnlimitedGravity) / RatePerHour)))
                : "-");
    }
}
