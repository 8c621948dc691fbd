// Stand-in for Unity's networking layer (UNET), run in one process: the host is server and
// client at once, so NetworkServer.active is a flag, objects are found by their NetworkInstanceId,
// and a message sent over a connection goes straight to the handler registered for its type.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public NetworkInstanceId(uint value) => Value = value;

        public uint Value { get; }

        public static NetworkInstanceId Invalid => new NetworkInstanceId(uint.MaxValue);

        public bool Equals(NetworkInstanceId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is NetworkInstanceId other && Equals(other);
        public override int GetHashCode() => (int)Value;
        public override string ToString() => Value.ToString();
    }

    public sealed class NetworkIdentity : Behaviour
    {
        private static uint lastId;
        internal static readonly Dictionary<NetworkInstanceId, NetworkIdentity> spawned = new Dictionary<NetworkInstanceId, NetworkIdentity>();

        public NetworkInstanceId netId { get; private set; }

        // One process simulates the host and every client, so it has authority over every object.
        public bool hasAuthority => true;

        /// <summary>
        /// Unity gives a network object its netId when the server spawns it, not in Awake. Here
        /// each identity numbers itself from 1 upward as it wakes, and can be found in spawned
        /// until it is destroyed.
        /// </summary>
        private void Awake()
        {
            netId = new NetworkInstanceId(++lastId);
            spawned[netId] = this;
        }

        private void OnDestroy() => spawned.Remove(netId);
    }

    [RequireComponent(typeof(NetworkIdentity))]
    public class NetworkBehaviour : MonoBehaviour
    {
        private uint m_SyncVarDirtyBits;

        public NetworkIdentity networkIdentity => GetComponent<NetworkIdentity>();

        public NetworkInstanceId netId => networkIdentity.netId;

        public bool hasAuthority => networkIdentity.hasAuthority;

        public NetworkConnection connectionToClient { get; set; }

        public uint syncVarDirtyBits => m_SyncVarDirtyBits;

        public void SetDirtyBit(uint dirtyBit) => m_SyncVarDirtyBits |= dirtyBit;

        public void ClearAllDirtyBits() => m_SyncVarDirtyBits = 0;

        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;

        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
    }

    public sealed class NetworkServer
    {
        private static readonly List<NetworkConnection> connectionList = new List<NetworkConnection>();

        /// <summary>Stand-in: set while this process hosts the game.</summary>
        public static bool active { get; set; }

        public static ReadOnlyCollection<NetworkConnection> connections => connectionList.AsReadOnly();

        public static bool AddExternalConnection(NetworkConnection conn)
        {
            if (connectionList.Contains(conn))
                return false;
            connectionList.Add(conn);
            return true;
        }

        public static void RemoveExternalConnection(NetworkConnection conn) => connectionList.Remove(conn);

        /// <summary>
        /// Unity's NetworkServer.Destroy also removes the object on the clients; here it is only
        /// Object.Destroy.
        /// </summary>
        public static void Destroy(GameObject obj) => Object.Destroy(obj);
    }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public class NetworkConnection
    {
        private readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();

        public bool isReady { get; set; }

        public bool isConnected { get; set; } = true;

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;

        /// <summary>
        /// Unity sends the bytes to the far end of the connection. Here the handler registered on
        /// this same connection runs at once, and channelId is ignored. False comes back when the
        /// connection is closed or no handler has the type.
        /// </summary>
        public bool SendWriter(NetworkWriter writer, int channelId)
        {
            var reader = new NetworkReader(writer.AsArray());
            reader.ReadUInt16();
            var msgType = (short)reader.ReadUInt16();
            if (!isConnected || !handlers.TryGetValue(msgType, out var handler))
                return false;
            handler(new NetworkMessage { msgType = msgType, conn = this, reader = reader });
            return true;
        }
    }

    public sealed class NetworkMessage
    {
        public short msgType;
        public NetworkConnection conn;
        public NetworkReader reader;
    }

    public class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;
        private long messageStart = -1;

        public NetworkWriter() => writer = new BinaryWriter(stream);

        public short Position => (short)stream.Position;

        public byte[] AsArray() => stream.ToArray();

        public void Write(byte value) => writer.Write(value);
        public void Write(bool value) => writer.Write(value);
        public void Write(NetworkInstanceId value) => WritePackedUInt32(value.Value);
        public void Write(GameObject value) => Write(value && value.GetComponent<NetworkIdentity>() ? value.GetComponent<NetworkIdentity>().netId : default);

        public void WritePackedUInt32(uint value) => writer.Write7BitEncodedInt((int)value);

        public void WriteBytesAndSize(byte[] buffer, int count)
        {
            WritePackedUInt32((uint)count);
            writer.Write(buffer, 0, count);
        }

        // A message is its length, its type and its body.
        public void StartMessage(short msgType)
        {
            messageStart = stream.Position;
            writer.Write((ushort)0);
            writer.Write((ushort)msgType);
        }

        public void FinishMessage()
        {
            long end = stream.Position;
            stream.Position = messageStart;
            writer.Write((ushort)(end - messageStart - 4));
            stream.Position = end;
        }
    }

    public class NetworkReader
    {
        private readonly BinaryReader reader;

        public NetworkReader(byte[] buffer) => reader = new BinaryReader(new MemoryStream(buffer));

        public byte ReadByte() => reader.ReadByte();
        public ushort ReadUInt16() => reader.ReadUInt16();
        public uint ReadPackedUInt32() => (uint)reader.Read7BitEncodedInt();
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadPackedUInt32());

        public GameObject ReadGameObject() =>
            NetworkIdentity.spawned.TryGetValue(ReadNetworkId(), out var identity) ? identity.gameObject : null;

        public byte[] ReadBytesAndSize() => reader.ReadBytes((int)ReadPackedUInt32());
    }
}
