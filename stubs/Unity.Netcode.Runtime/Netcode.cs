// Stand-in for the engine's netcode (Unity.Netcode.Runtime.dll), not the netcode itself: only the members that the
// plugin and the other stand-ins call. This process is the host; an RPC's arguments are really serialised to bytes and
// handed through __rpc_func_table to this process's server or client, at once. There is no transport.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

[assembly: InternalsVisibleTo("RealBackroomsPatch")]

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        internal delegate void RpcReceiveHandler(NetworkBehaviour behaviour, FastBufferReader reader, __RpcParams parameters);

        internal static readonly Dictionary<uint, RpcReceiveHandler> __rpc_func_table = new();

        public static NetworkManager Singleton { get; private set; }

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost { get; private set; }

        public bool StartHost()
        {
            Singleton = this;
            IsListening = IsServer = IsClient = IsHost = true;
            return true;
        }
    }

    internal struct __RpcParams { }

    public class NetworkBehaviour : MonoBehaviour
    {
        internal enum __RpcExecStage { None, Server, Client }

        internal __RpcExecStage __rpc_exec_stage;

        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsServer => NetworkManager.IsServer;
        public bool IsHost => NetworkManager.IsHost;
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();

        public virtual void OnNetworkSpawn() { }

        protected virtual void __initializeVariables() { }

        protected internal virtual string __getTypeName() => nameof(NetworkBehaviour);

        internal FastBufferWriter __beginSendServerRpc(uint rpcMethodId, ServerRpcParams serverRpcParams, RpcDelivery rpcDelivery) => new();

        internal void __endSendServerRpc(ref FastBufferWriter bufferWriter, uint rpcMethodId, ServerRpcParams serverRpcParams, RpcDelivery rpcDelivery) =>
            Deliver(bufferWriter, rpcMethodId);

        internal FastBufferWriter __beginSendClientRpc(uint rpcMethodId, ClientRpcParams clientRpcParams, RpcDelivery rpcDelivery) => new();

        internal void __endSendClientRpc(ref FastBufferWriter bufferWriter, uint rpcMethodId, ClientRpcParams clientRpcParams, RpcDelivery rpcDelivery) =>
            Deliver(bufferWriter, rpcMethodId);

        private void Deliver(FastBufferWriter bufferWriter, uint rpcMethodId) =>
            NetworkManager.__rpc_func_table[rpcMethodId](this, new FastBufferReader(bufferWriter.ToArray()), default);
    }

    public class NetworkObject : MonoBehaviour
    {
        public bool IsSpawned { get; private set; }

        /// <summary>
        /// Ignores destroyWithScene and gives no network id; Netcode's Spawn also requires a
        /// listening server and assigns a NetworkObjectId.
        /// </summary>
        public void Spawn(bool destroyWithScene = false)
        {
            IsSpawned = true;
            foreach (var behaviour in gameObject.GetComponents<NetworkBehaviour>()) behaviour.OnNetworkSpawn();
        }

        public void Despawn()
        {
            IsSpawned = false;
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// A struct holding only a value here, so a field reads default until set and nothing is synced
    /// or signalled; Netcode's NetworkVariable is a class that syncs its value and raises
    /// OnValueChanged.
    /// </summary>
    public struct NetworkVariable<T>
    {
        public T Value { get; set; }
    }

    public class FastBufferWriter
    {
        public struct ForPrimitives { }
        public struct ForEnums { }

        internal readonly BinaryWriter Writer = new(new MemoryStream());

        internal byte[] ToArray() => ((MemoryStream)Writer.BaseStream).ToArray();

        public void WriteValueSafe(in Vector3 value)
        {
            Writer.Write(value.x);
            Writer.Write(value.y);
            Writer.Write(value.z);
        }

        public void WriteValueSafe(in bool value, ForPrimitives unused = default) => Writer.Write(value);

        public void WriteValueSafe<T>(in T value, ForEnums unused = default) where T : unmanaged, Enum =>
            Writer.Write(Convert.ToInt32(value));
    }

    public class FastBufferReader
    {
        internal readonly BinaryReader Reader;

        internal FastBufferReader(byte[] bytes) => Reader = new BinaryReader(new MemoryStream(bytes));

        public void ReadValueSafe(out Vector3 value) =>
            value = new Vector3(Reader.ReadSingle(), Reader.ReadSingle(), Reader.ReadSingle());

        public void ReadValueSafe(out bool value, FastBufferWriter.ForPrimitives unused = default) => value = Reader.ReadBoolean();

        public void ReadValueSafe<T>(out T value, FastBufferWriter.ForEnums unused = default) where T : unmanaged, Enum =>
            value = (T)Enum.ToObject(typeof(T), Reader.ReadInt32());
    }

    /// <summary>Zigzag, then seven bits a byte.</summary>
    public static class BytePacker
    {
        public static void WriteValueBitPacked(FastBufferWriter writer, int value) =>
            writer.Writer.Write7BitEncodedInt((value << 1) ^ (value >> 31));
    }

    public static class ByteUnpacker
    {
        public static void ReadValueBitPacked(FastBufferReader reader, out int value)
        {
            var zigzag = reader.Reader.Read7BitEncodedInt();
            value = (int)((uint)zigzag >> 1) ^ -(zigzag & 1);
        }
    }

    public struct ServerRpcParams { }

    public struct ClientRpcParams { }

    public enum RpcDelivery { Unreliable, Reliable }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }
}
