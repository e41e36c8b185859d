// Stands in for Space Engineers, the game that Torch hosts, which can't be had here: a world of
// entities in memory and a network that logs what it would send.
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using VRage.ModAPI;

namespace Sandbox
{
    public sealed class MySandboxGame
    {
        public static MySandboxGame Static { get; } = new();

        /// <summary>Hands the action to the game thread; the host here has none of its own, so it runs at once.</summary>
        public void Invoke(Action action, string invokerName) => action();
    }
}

namespace Sandbox.Game.Entities
{
    public static class MyEntities
    {
        private static readonly Dictionary<long, MyEntity> Entities = new();

        /// <summary>The host puts an entity into the world.</summary>
        public static void Add(MyEntity entity) => Entities[entity.EntityId] = entity;

        public static bool TryGetEntityById(long entityId, out MyEntity entity) => Entities.TryGetValue(entityId, out entity);

        public static IEnumerable<MyEntity> GetEntities() => Entities.Values;
    }

    /// <summary>A planet whose gravity has the given intensity in g.</summary>
    public class MyPlanet : MyEntity
    {
        public MyPlanet(long entityId, string storageName, double intensity) : base(entityId)
        {
            StorageName = storageName;
            Components.Add(new MySphericalNaturalGravityComponent { Intensity = intensity });
        }

        public string StorageName { get; }
    }

    public abstract class MyGravityProviderComponent { }

    public sealed class MySphericalNaturalGravityComponent : MyGravityProviderComponent, IMySphericalNaturalGravityComponent
    {
        public double Intensity { get; set; }
    }
}

namespace Sandbox.ModAPI
{
    public static class MyAPIGateway
    {
        /// <summary>Set by the host.</summary>
        public static IMyMultiplayer? Multiplayer { get; set; }
    }
}

namespace VRage.Game.Entity
{
    public class MyEntity(long entityId)
    {
        public long EntityId { get; } = entityId;

        public MyComponentContainer Components { get; } = new();
    }

    public sealed class MyComponentContainer
    {
        private readonly List<object> _components = new();

        public void Add(object component) => _components.Add(component);

        public T? Get<T>() where T : class => _components.OfType<T>().FirstOrDefault();
    }
}

namespace VRage.Game.ModAPI
{
    public interface IMySphericalNaturalGravityComponent
    {
        double Intensity { get; set; }
    }
}

namespace VRage.ModAPI
{
    public interface IMyMultiplayer
    {
        void SendMessageToOthers(ushort channel, byte[] data);
    }

    /// <summary>A network with no clients: logs each message and keeps it.</summary>
    public sealed class LoggingMultiplayer : IMyMultiplayer
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public List<(ushort Channel, byte[] Data)> Sent { get; } = new();

        public void SendMessageToOthers(ushort channel, byte[] data)
        {
            Sent.Add((channel, data));
            Log.Info($"Sent on channel {channel}: {BitConverter.ToString(data)}");
        }
    }
}
