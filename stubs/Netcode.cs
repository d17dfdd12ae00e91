// Stand-in for Unity Netcode for GameObjects (Unity.Netcode) and Unity.Collections' Allocator: the network
// manager with host/client start, connection approval and named messages, network objects and behaviours
// with owners, network variables, and RPCs that run where the game would run them (a server RPC on the
// host, a client RPC on every client, the host included), with __rpc_exec_stage set while they execute.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    /// <summary>A message being written: a fixed room unless a larger maximum was given.</summary>
    public class FastBufferWriter : IDisposable
    {
        private byte[] buffer;
        private readonly int maxSize;
        public int Length { get; private set; }

        /// <summary>
        /// The allocator is ignored in this stub and the buffer is a managed array, where Unity's
        /// FastBufferWriter allocates native memory with it.
        /// </summary>
        public FastBufferWriter(int size, Collections.Allocator allocator, int maxSize = -1)
        {
            buffer = new byte[Math.Max(0, size)];
            this.maxSize = maxSize < size ? size : maxSize;
        }

        private void Room(int bytes)
        {
            if (Length + bytes > buffer.Length)
            {
                if (Length + bytes > maxSize) throw new OverflowException("Writing past the end of the buffer");
                Array.Resize(ref buffer, Math.Min(maxSize, Math.Max(Length + bytes, buffer.Length * 2)));
            }
        }

        /// <summary>A string as its length then its characters: one byte each, or two (UTF-16) when oneByteChars is false.</summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            s ??= "";
            Room(4 + s.Length * (oneByteChars ? 1 : 2));
            BitConverter.TryWriteBytes(buffer.AsSpan(Length), s.Length);
            Length += 4;
            foreach (char c in s)
            {
                if (oneByteChars) buffer[Length++] = (byte)c;
                else { BitConverter.TryWriteBytes(buffer.AsSpan(Length), c); Length += 2; }
            }
        }

        public byte[] ToArray() => buffer.AsSpan(0, Length).ToArray();
        public void Dispose() { buffer = Array.Empty<byte>(); Length = 0; }
    }

    public class FastBufferReader
    {
        private readonly byte[] data;
        private int position;
        internal FastBufferReader(byte[] data) { this.data = data; }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            if (position + 4 > data.Length) throw new OverflowException("Reading past the end of the buffer");
            int n = BitConverter.ToInt32(data, position);
            position += 4;
            if (n < 0 || position + n * (oneByteChars ? 1 : 2) > data.Length) throw new OverflowException("Reading past the end of the buffer");
            var sb = new StringBuilder(n);
            for (int i = 0; i < n; i++)
            {
                if (oneByteChars) sb.Append((char)data[position++]);
                else { sb.Append(BitConverter.ToChar(data, position)); position += 2; }
            }
            s = sb.ToString();
        }
    }

    public class CustomMessagingManager : Il2CppSystem.Object
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
        private readonly NetworkManager manager;
        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        /// <summary>
        /// The delivery argument is ignored in this stub, where Netcode passes it to the transport
        /// to choose reliability and ordering.
        /// </summary>
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
            => manager.SendNamed(name, clientId, writer.ToArray());

        /// <summary>To every connected client but this one (on a host, the host's own client is left out).</summary>
        public void SendNamedMessageToAll(string name, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (var id in manager.ConnectedClientsIds)
                if (id != manager.LocalClientId) manager.SendNamed(name, id, writer.ToArray());
        }

        internal void Receive(string name, ulong sender, byte[] payload)
        {
            if (handlers.TryGetValue(name, out var h)) h(sender, new FastBufferReader(payload));
        }
    }

    public class NetworkClient
    {
        public ulong ClientId { get; internal set; }
    }

    public class NetworkConfig
    {
        /// <summary>The payload a client sends with its connection request.</summary>
        public byte[] ConnectionData { get; set; } = Array.Empty<byte>();
        /// <summary>The transport's port on 127.0.0.1: the host listens there and clients connect there.</summary>
        public int Port { get; set; } = 7777;
    }

    public partial class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsConnectedClient { get; internal set; }
        public ulong LocalClientId { get; internal set; }
        public NetworkConfig NetworkConfig { get; } = new NetworkConfig();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        /// <summary>
        /// Any side can read this in this stub, unlike Netcode, which throws NotServerException
        /// when a client reads ConnectedClients.
        /// </summary>
        public Dictionary<ulong, NetworkClient> ConnectedClients { get; } = new();
        public List<ulong> ConnectedClientsIds => new(ConnectedClients.Keys);

        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback { get; set; }
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        public class ConnectionApprovalRequest
        {
            public Il2CppStructArray<byte> Payload { get; set; }
            public ulong ClientNetworkId { get; set; }
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved { get; set; }
            public bool Pending { get; set; }
            public string Reason { get; set; }
        }

        internal readonly Dictionary<ulong, NetworkObject> spawned = new();
        private ulong nextObjectId = 1;

        private void Awake() { Singleton = this; }
        private void OnDestroy() { if (Singleton == this) Singleton = null; }

        public bool StartHost()
        {
            // A second start throws here, where Netcode logs a warning and returns false.
            if (IsListening) throw new InvalidOperationException("Netcode is already running.");
            Begin(server: true);
            Listen();
            LocalClientId = ServerClientId;
            ConnectedClients[ServerClientId] = new NetworkClient { ClientId = ServerClientId };
            IsConnectedClient = true;
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        /// <summary>Starts asking the host at the transport's address to let this client in.</summary>
        public bool StartClient()
        {
            if (IsListening) throw new InvalidOperationException("Netcode is already running.");
            Begin(server: false);
            Connect();
            return true;
        }

        private void Begin(bool server)
        {
            IsListening = true;
            IsServer = server;
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        public void Shutdown()
        {
            if (!IsListening) return;
            CloseLinks();
            foreach (var o in new List<NetworkObject>(spawned.Values)) o.Despawn(false);
            spawned.Clear();
            ConnectedClients.Clear();
            IsListening = IsServer = IsConnectedClient = false;
            LocalClientId = 0;
            CustomMessagingManager = null;
        }

        /// <summary>Server: the client is let go, and every side hears it.</summary>
        public void DisconnectClient(ulong clientId)
        {
            // A client's call quietly does nothing in this stub, unlike Netcode, which throws
            // NotServerException.
            var link = IsServer ? links.Find(l => l.Approved && l.ClientId == clientId) : null;
            if (link == null) return;
            link.Close();
            Closed(link);
        }

        internal ulong Register(NetworkObject o)
        {
            o.NetworkObjectId = nextObjectId++;
            spawned[o.NetworkObjectId] = o;
            return o.NetworkObjectId;
        }
    }

    /// <summary>Where an RPC runs.</summary>
    public enum SendTo { Server, Everyone, Owner, NotServer }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; private set; }
        /// <summary>The network prefab this was made from; null for an object of the scene.</summary>
        internal string prefab;

        public void Spawn() => SpawnWithOwnership(NetworkManager.ServerClientId);

        public void SpawnWithOwnership(ulong clientId)
        {
            var nm = NetworkManager.Singleton;
            // Netcode throws NotListeningException or NotServerException for these cases; this
            // stub throws InvalidOperationException for both.
            if (nm == null || !nm.IsListening || !nm.IsServer) throw new InvalidOperationException("Only the server can spawn network objects.");
            OwnerClientId = clientId;
            nm.Register(this);
            IsSpawned = true;
            nm.ToClients(nm.SpawnFrame(this));
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true)) b.NetworkSpawned(this);
        }

        /// <summary>On a client: the server spawned this, with its id and owner.</summary>
        internal void SpawnHere(ulong id, ulong owner)
        {
            NetworkObjectId = id;
            OwnerClientId = owner;
            NetworkManager.Singleton.spawned[id] = this;
            IsSpawned = true;
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true)) b.NetworkSpawned(this);
        }

        private void OnDestroy() => Despawn(false);

        public void Despawn(bool destroy = true)
        {
            // A client can despawn locally in this stub without sending anything, where Netcode
            // throws NotServerException when a client calls Despawn.
            if (!IsSpawned) return;
            IsSpawned = false;
            var nm = NetworkManager.Singleton;
            nm?.spawned.Remove(NetworkObjectId);
            if (nm != null && nm.IsServer && nm.IsListening) nm.ToClients(new System.Text.Json.Nodes.JsonObject { ["k"] = "despawn", ["id"] = NetworkObjectId });
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkDespawn();
            if (destroy) Destroy(gameObject);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public enum __RpcExecStage { Send = 0, Execute = 1, None = 0, Server = 1, Client = 2 }
        public __RpcExecStage __rpc_exec_stage;

        private NetworkObject netObject;
        private string executing;
        /// <summary>The network object on this game object or the nearest above it.</summary>
        public NetworkObject NetworkObject
        {
            get
            {
                for (var t = transform; netObject == null && t != null; t = t.parent) netObject = t.GetComponent<NetworkObject>();
                return netObject;
            }
        }
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : NetworkManager.ServerClientId;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public bool IsOwner => IsSpawned && NetworkManager != null && NetworkManager.LocalClientId == OwnerClientId;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;

        internal void NetworkSpawned(NetworkObject o)
        {
            netObject = o;
            OnNetworkSpawn();
        }

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }

        /// <summary>
        /// The first line of every RPC: true when this call only sends it (the caller returns), false
        /// while it executes here. A call that runs here runs the method again at the Execute stage.
        /// </summary>
        protected bool SendRpc(SendTo to, object[] args, [System.Runtime.CompilerServices.CallerMemberName] string rpc = null)
        {
            // An RPC called from inside another one's body is sent like any other call.
            if (__rpc_exec_stage == __RpcExecStage.Execute && (executing == null || executing == rpc)) return false;
            var nm = NetworkManager;
            if (nm == null || !nm.IsListening) throw new InvalidOperationException($"{rpc} can't be sent: netcode isn't running.");
            nm.Route(this, rpc, to, args, nm.LocalClientId);
            return true;
        }

        internal void Execute(string rpc, object[] args)
        {
            var m = GetType().GetMethod(rpc, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var was = __rpc_exec_stage;
            var wasRpc = executing;
            __rpc_exec_stage = __RpcExecStage.Execute;
            executing = rpc;
            try { m.Invoke(this, args); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            finally { __rpc_exec_stage = was; executing = wasRpc; }
        }
    }

    public class NetworkVariable<T>
    {
        public NetworkVariable(T value = default) { Value = value; }
        /// <summary>
        /// A plain value in this stub: Netcode sends the server's changes to clients and raises
        /// OnValueChanged, and neither happens here.
        /// </summary>
        public T Value { get; set; }
    }
}
