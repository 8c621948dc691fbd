// Stand-in for R2API: its plug-ins (by GUID, so dependants load), net messages delivered in one
// process, content additions and the network compatibility attribute.
using System;
using System.Collections.Generic;
using BepInEx;
using EntityStates;
using R2API.Networking.Interfaces;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine.Networking;

namespace R2API
{
    [BepInPlugin("com.bepis.r2api", "R2API", "5.0.0")]
    public sealed class R2APIPlugin : BaseUnityPlugin { }

    [BepInPlugin("com.bepis.r2api.content_management", "R2API.ContentManagement", "1.0.0")]
    [BepInDependency("com.bepis.r2api")]
    public sealed class ContentManagementPlugin : BaseUnityPlugin { }

    [BepInPlugin("com.bepis.r2api.language", "R2API.Language", "1.0.0")]
    [BepInDependency("com.bepis.r2api")]
    public sealed class LanguagePlugin : BaseUnityPlugin { }

    /// <summary>Adds mod content to what the game's catalogs load.</summary>
    public static class ContentAddition
    {
        public static SerializableEntityStateType AddEntityState(Type entityStateType, out bool wasAdded)
        {
            wasAdded = typeof(EntityState).IsAssignableFrom(entityStateType) && !ContentManager.entityStateTypes.Contains(entityStateType);
            if (wasAdded)
                ContentManager.entityStateTypes.Add(entityStateType);
            return new SerializableEntityStateType(entityStateType);
        }

        public static bool AddSkillDef(SkillDef skillDef) => Add(ContentManager.skillDefs, skillDef);

        public static bool AddSkillFamily(SkillFamily skillFamily) => Add(ContentManager.skillFamilies, skillFamily);

        private static bool Add<T>(List<T> list, T item)
        {
            if (list.Contains(item))
                return false;
            list.Add(item);
            return true;
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }

    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public sealed class NetworkCompatibility : Attribute
    {
        /// <summary>
        /// Both arguments are dropped in this stub. R2API's attribute keeps them as its
        /// compatibility level and version strictness.
        /// </summary>
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness versionStrictness = VersionStrictness.DifferentModVersionsAreOk) { }
    }
}

namespace R2API.Networking
{
    [Flags]
    public enum NetworkDestination : byte
    {
        Clients = 1,
        Server = 2,
    }

    [BepInPlugin(NetworkingAPI.PluginGUID, "R2API.Networking", "1.0.0")]
    [BepInDependency("com.bepis.r2api")]
    public sealed class NetworkingPlugin : BaseUnityPlugin { }

    public static class NetworkingAPI
    {
        public const string PluginGUID = "com.bepis.r2api.networking";

        private static readonly HashSet<Type> registered = new HashSet<Type>();

        public static bool RegisterMessageType<TMessage>() where TMessage : INetMessage, new() => registered.Add(typeof(TMessage));

        /// <summary>
        /// The host is the server and a client, so a message sent anywhere is read back as the
        /// receiving side would read it, and handled here.
        /// </summary>
        internal static void Deliver(INetMessage message)
        {
            if (!registered.Contains(message.GetType()))
                throw new InvalidOperationException(message.GetType() + " is not a registered message type.");
            var writer = new NetworkWriter();
            message.Serialize(writer);
            var received = (INetMessage)Activator.CreateInstance(message.GetType(), true);
            received.Deserialize(new NetworkReader(writer.AsArray()));
            received.OnReceived();
        }
    }

    public static class NetMessageExtensions
    {
        public static void Send(this INetMessage message, NetworkDestination destination)
        {
            // Only the host's own client is in this process.
            if ((destination & NetworkDestination.Server) == 0 || NetworkServer.active)
                NetworkingAPI.Deliver(message);
        }

        public static void Send(this INetMessage message, NetworkConnection target)
        {
            if (target != null && target.isConnected)
                NetworkingAPI.Deliver(message);
        }
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(UnityEngine.Networking.NetworkWriter writer);
        void Deserialize(UnityEngine.Networking.NetworkReader reader);
    }

    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }
}
