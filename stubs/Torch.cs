// Stands in for Torch, the server host that loads the plugin, which can't be had here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Windows.Controls;
using System.Xml.Serialization;
using Torch.API;
using Torch.API.Session;

namespace Torch
{
    /// <summary>The host sets <see cref="StoragePath"/>, calls <see cref="Init"/>, then <see cref="Update"/> each tick.</summary>
    public abstract class TorchPluginBase
    {
        public ITorchBase Torch { get; private set; } = null!;

        public string StoragePath { get; set; } = "";

        public virtual void Init(ITorchBase torch) => Torch = torch;

        public virtual void Update() { }
    }

    /// <summary>Settings kept in an XML file.</summary>
    public sealed class Persistent<T> where T : new()
    {
        private static readonly XmlSerializer Serializer = new(typeof(T));
        private readonly string _path;

        private Persistent(string path, T data) => (_path, Data) = (path, data);

        public T Data { get; }

        /// <summary>Reads the file, or writes one with the defaults.</summary>
        public static Persistent<T> Load(string path)
        {
            if (!File.Exists(path))
            {
                var created = new Persistent<T>(path, new T());
                created.Save();
                return created;
            }
            using var stream = File.OpenRead(path);
            return new Persistent<T>(path, (T) Serializer.Deserialize(stream));
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            using var stream = File.Create(_path);
            Serializer.Serialize(stream, Data);
        }
    }
}

namespace Torch.API
{
    public interface ITorchBase
    {
        Managers.ManagerRegistry Managers { get; }
    }
}

namespace Torch.API.Managers
{
    public sealed class ManagerRegistry
    {
        private readonly List<object> _managers = new();

        public void Add(object manager) => _managers.Add(manager);

        public T? GetManager<T>() where T : class => _managers.OfType<T>().FirstOrDefault();
    }
}

namespace Torch.API.Plugins
{
    public interface IWpfPlugin
    {
        UserControl GetControl();
    }

    /// <summary>
    /// WPF runs only on Windows, yet .NET opens it when it loads a plugin that implements
    /// <see cref="IWpfPlugin"/>, to match GetControl's return type. Elsewhere the host registers this
    /// first: it answers with an empty UserControl, enough while nothing calls GetControl.
    /// </summary>
    public static class WpfStandIn
    {
        private static readonly Lazy<Assembly> Wpf = new(() =>
        {
            var assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("PresentationFramework"), AssemblyBuilderAccess.Run);
            assembly.DefineDynamicModule("PresentationFramework").DefineType("System.Windows.Controls.UserControl", TypeAttributes.Public).CreateType();
            return assembly;
        });

        public static void Register() => AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
            args.Name.StartsWith("PresentationFramework,") ? Wpf.Value : null;
    }
}

namespace Torch.API.Session
{
    public interface ITorchSession { }

    public enum TorchSessionState { Loading, Loaded, Unloading, Unloaded }
}

namespace Torch.Session
{
    public sealed class TorchSessionManager
    {
        private sealed class Session : ITorchSession { }

        private readonly Session _session = new();

        public event Action<ITorchSession, TorchSessionState>? SessionStateChanged;

        /// <summary>Mods the world loads beside its own.</summary>
        public List<ulong> OverrideMods { get; } = new();

        public void AddOverrideMod(ulong modId) => OverrideMods.Add(modId);

        /// <summary>The host moves the world to <paramref name="state"/>.</summary>
        public void SetState(TorchSessionState state) => SessionStateChanged?.Invoke(_session, state);
    }
}

namespace Torch.Commands
{
    /// <summary>The first word of a module's commands, as in <c>!gravity</c>.</summary>
    public sealed class CategoryAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }

    /// <summary>The second word of a command, as in <c>!gravity status</c>.</summary>
    public sealed class CommandAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }

    public sealed class CommandContext(TorchPluginBase plugin)
    {
        public TorchPluginBase Plugin { get; } = plugin;

        public List<string> Replies { get; } = new();

        public void Respond(string message) => Replies.Add(message);
    }

    public abstract class CommandModule
    {
        public CommandContext Context { get; private set; } = null!;

        /// <summary>
        /// The host's dispatch: finds the plugin's module and method by their attributes, runs a line such
        /// as <c>!gravity status</c> on a new module and gives its replies, or null for no such command.
        /// </summary>
        public static List<string>? Run(TorchPluginBase plugin, string line)
        {
            var words = line.TrimStart('!').Split((char[]?) null, StringSplitOptions.RemoveEmptyEntries);
            var method = plugin.GetType().Assembly.GetTypes()
                .Where(type => type.IsSubclassOf(typeof(CommandModule)) && type.GetCustomAttribute<CategoryAttribute>()?.Name == words.FirstOrDefault())
                .SelectMany(type => type.GetMethods())
                .FirstOrDefault(method => words.Length == 2 && method.GetCustomAttribute<CommandAttribute>()?.Name == words[1]);
            if (method == null)
                return null;

            var module = (CommandModule) Activator.CreateInstance(method.DeclaringType!);
            module.Context = new CommandContext(plugin);
            method.Invoke(module, null);
            return module.Context.Replies;
        }
    }
}
