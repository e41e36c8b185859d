// The start: does Torch's part for the plugin, with the stand-ins of stubs/ as Torch and the game.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using GravityIncrease;
using NLog;
using Sandbox.Game.Entities;
using Sandbox.ModAPI;
using Torch.API;
using Torch.API.Managers;
using Torch.API.Plugins;
using Torch.API.Session;
using Torch.Commands;
using Torch.Session;
using VRage.ModAPI;

LogManager.Setup().LoadConfiguration(builder => builder.ForLogger().WriteToConsole("${time} ${logger:shortName=true}: ${message:withexception=true}"));

// Arguments such as Earth:1 become planets with the IDs 1, 2, … in order.
for (var i = 0; i < args.Length; i++)
{
    var parts = args[i].Split(':');
    MyEntities.Add(new MyPlanet(i + 1, parts[0], double.Parse(parts[1], CultureInfo.InvariantCulture)));
}

var host = new Host();
var sessions = new TorchSessionManager();
host.Managers.Add(sessions);
MyAPIGateway.Multiplayer = new LoggingMultiplayer();
var plugin = new Plugin { StoragePath = "Instance" };
plugin.Init(host);
sessions.SetState(TorchSessionState.Loading);
sessions.SetState(TorchSessionState.Loaded);

// Input is read beside the game loop, which runs the commands between ticks as Torch does.
var input = new BlockingCollection<string>();
new Thread(() =>
{
    while (Console.ReadLine() is { } line)
        input.Add(line);
    input.CompleteAdding();
}) { IsBackground = true }.Start();

var clock = Stopwatch.StartNew();
for (long tick = 1; !input.IsCompleted; tick++)
{
    while (input.TryTake(out var line))
    {
        if (line.StartsWith('!'))
            Console.WriteLine(string.Join("\n", CommandModule.Run(plugin, line) ?? ["Unknown command."]));
    }
    plugin.Update();
    var wait = TimeSpan.FromSeconds(tick / 60.0) - clock.Elapsed;
    if (wait > TimeSpan.Zero)
        Thread.Sleep(wait);
}

sessions.SetState(TorchSessionState.Unloading);
sessions.SetState(TorchSessionState.Unloaded);

class Host : ITorchBase
{
    public ManagerRegistry Managers { get; } = new();

    /// <summary>Runs before Main is compiled, which loads the plugin's type.</summary>
    [ModuleInitializer]
    internal static void RegisterWpfStandIn() => WpfStandIn.Register();
}
