using Torch.Commands;

namespace GravityIncrease;

/// <summary>The chat and console commands, <c>!gravity …</c>; Torch finds this module by its attributes.</summary>
[Category("gravity")]
public class GravityCommands : CommandModule
{
    /// <summary>The plugin that Torch hands in with each command.</summary>
    private Plugin Plugin => (Plugin) Context.Plugin;

    [Command("start")]
    public void Start() => Context.Respond(Plugin.StartRamp());

    [Command("pause")]
    public void Pause() => Context.Respond(Plugin.SetEnabled(false));

    [Command("resume")]
    public void Resume() => Context.Respond(Plugin.SetEnabled(true));

    [Command("reset")]
    public void Reset() => Context.Respond(Plugin.ResetRamp());

    [Command("status")]
    public void Status() => Context.Respond(Plugin.GetStatus());

    /// <summary>Lists each planet on its own line, so that an admin can copy its entity ID into the config.</summary>
    [Command("planets")]
    public void Planets() => Context.Respond(string.Join("\n", Plugin.GetPlanets()));
}
