using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Sandbox;

namespace GravityIncrease;

/// <summary>The plugin's tab in Torch's UI, built in code so that it needs no XAML compiler.</summary>
public class GravityIncreaseControl : UserControl
{
    private readonly Plugin _plugin;
    private readonly TextBlock _reply = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };

    public GravityIncreaseControl(Plugin plugin)
    {
        _plugin = plugin;
        // The boxes write straight into the config, which the next periodic save keeps.
        DataContext = plugin.Config;
        var panel = new StackPanel { Margin = new Thickness(8) };
        AddField(panel, "Planet entity ID", nameof(Config.PlanetEntityId));
        AddField(panel, "Gravity increase (g)", nameof(Config.GravityIncrease));
        AddField(panel, "Over hours", nameof(Config.DurationHours));
        AddField(panel, "Gravity limit (g, 0 for none)", nameof(Config.GravityLimit));
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        AddButton(buttons, "Start", () => _plugin.StartRamp());
        AddButton(buttons, "Pause", () => _plugin.SetEnabled(false));
        AddButton(buttons, "Resume", () => _plugin.SetEnabled(true));
        AddButton(buttons, "Reset", () => _plugin.ResetRamp());
        panel.Children.Add(buttons);
        panel.Children.Add(_reply);
        panel.Children.Add(_status);
        Content = panel;

        // Status is an immutable snapshot, so the UI thread may read it while the game replaces it.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => _status.Text = _plugin.Status.ToString();
        timer.Start();
    }

    private static void AddField(Panel panel, string label, string path)
    {
        panel.Children.Add(new Label { Content = label });
        var box = new TextBox();
        box.SetBinding(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        panel.Children.Add(box);
    }

    /// <summary>The plugin's state belongs to the game thread, so the action runs there and only its reply comes back.</summary>
    private void AddButton(Panel panel, string text, Func<string> action)
    {
        var button = new Button { Content = text, Margin = new Thickness(0, 4, 4, 4) };
        button.Click += (_, _) => MySandboxGame.Static.Invoke(
            () => { var reply = action(); Dispatcher.BeginInvoke(new Action(() => _reply.Text = reply)); }, nameof(GravityIncrease));
        panel.Children.Add(button);
    }
}
