// Stand-in for Unity Transport and Netcode's messages between machines: the host listens on 127.0.0.1 at
// NetworkConfig.Port and each client connects there over TCP. A frame is its length, then UTF-8 JSON. The
// client's connection payload goes through the host's approval callback; an approved client gets the
// host's scene, its spawned objects (same ids, same owners) and their network variables, then every
// spawn, despawn, variable change, RPC and named message after that. Frames are read on a thread of their
// own and handled on the main thread, in NetworkManager.Update.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>The other end of one TCP connection.</summary>
    internal sealed class Link
    {
        public ulong ClientId;
        public bool Approved;
        /// <summary>When an approved client gets the host's scene and objects; 0 once it has them.</summary>
        public float SyncAt;
        private readonly TcpClient tcp;
        private readonly NetworkStream stream;

        public Link(TcpClient tcp, ConcurrentQueue<(Link, JsonObject)> inbox)
        {
            this.tcp = tcp;
            tcp.NoDelay = true;
            stream = tcp.GetStream();
            new Thread(() => Read(inbox)) { IsBackground = true, Name = "Netcode link" }.Start();
        }

        private void Read(ConcurrentQueue<(Link, JsonObject)> inbox)
        {
            try
            {
                var head = new byte[4];
                while (true)
                {
                    Fill(head);
                    var body = new byte[BitConverter.ToInt32(head)];
                    Fill(body);
                    inbox.Enqueue((this, JsonNode.Parse(body).AsObject()));
                }
            }
            catch (Exception) { inbox.Enqueue((this, null)); }
        }

        private void Fill(byte[] buffer)
        {
            for (int at = 0; at < buffer.Length;)
            {
                int n = stream.Read(buffer, at, buffer.Length - at);
                if (n == 0) throw new EndOfStreamException();
                at += n;
            }
        }

        public void Send(JsonObject frame)
        {
            var body = Encoding.UTF8.GetBytes(frame.ToJsonString());
            try
            {
                lock (stream)
                {
                    stream.Write(BitConverter.GetBytes(body.Length));
                    stream.Write(body);
                }
            }
            catch (Exception) { Close(); }
        }

        public void Close() { try { tcp.Close(); } catch (Exception) { } }
    }

    /// <summary>RPC arguments and variable values as JSON, rebuilt as the types the receiving side declares.</summary>
    internal static class Wire
    {
        public static JsonNode Encode(object v)
        {
            if (v == null) return null;
            var t = v.GetType();
            if (t.IsEnum) return JsonValue.Create(Convert.ToInt64(v));
            if (v is string || t.IsPrimitive) return JsonSerializer.SerializeToNode(v, t);
            if (v is IEnumerable items)
            {
                var a = new JsonArray();
                foreach (var x in items) a.Add(Encode(x));
                return a;
            }
            var o = new JsonObject();
            foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Instance)) o[f.Name] = Encode(f.GetValue(v));
            foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                if (p.SetMethod != null && p.SetMethod.IsPublic && p.GetIndexParameters().Length == 0) o[p.Name] = Encode(p.GetValue(v));
            return o;
        }

        public static object Decode(JsonNode n, Type t)
        {
            if (n == null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (t.IsEnum) return Enum.ToObject(t, n.GetValue<long>());
            if (t == typeof(string) || t.IsPrimitive) return n.Deserialize(t);
            if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(Il2CppStructArray<>) || t.GetGenericTypeDefinition() == typeof(Il2CppReferenceArray<>)))
            {
                var element = t.GetGenericArguments()[0];
                var list = n.AsArray();
                var array = Array.CreateInstance(element, list.Count);
                for (int i = 0; i < list.Count; i++) array.SetValue(Decode(list[i], element), i);
                return Activator.CreateInstance(t, array);
            }
            object o = Activator.CreateInstance(t);
            foreach (var kv in n.AsObject())
            {
                var f = t.GetField(kv.Key, BindingFlags.Public | BindingFlags.Instance);
                if (f != null) { f.SetValue(o, Decode(kv.Value, f.FieldType)); continue; }
                var p = t.GetProperty(kv.Key, BindingFlags.Public | BindingFlags.Instance);
                p?.SetValue(o, Decode(kv.Value, p.PropertyType));
            }
            return o;
        }

        private static readonly Dictionary<Type, List<MemberInfo>> variables = new();

        /// <summary>A behaviour's network variables: its fields and properties of type NetworkVariable.</summary>
        public static List<MemberInfo> Variables(Type t)
        {
            if (variables.TryGetValue(t, out var found)) return found;
            static bool IsVariable(Type v) => v.IsGenericType && v.GetGenericTypeDefinition() == typeof(NetworkVariable<>);
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            found = t.GetFields(all).Where(f => IsVariable(f.FieldType)).Cast<MemberInfo>()
                .Concat(t.GetProperties(all).Where(p => IsVariable(p.PropertyType))).OrderBy(m => m.Name).ToList();
            return variables[t] = found;
        }

        public static object Variable(MemberInfo m, object owner) => m is FieldInfo f ? f.GetValue(owner) : ((PropertyInfo)m).GetValue(owner);
        public static PropertyInfo ValueOf(object variable) => variable.GetType().GetProperty("Value");
    }

    /// <summary>Loads a scene on the server and on every client (NetworkManager.SceneManager).</summary>
    public class NetworkSceneManager
    {
        private readonly NetworkManager manager;
        internal NetworkSceneManager(NetworkManager manager) { this.manager = manager; }

        /// <summary>
        /// Takes only a scene name and always replaces the current scene. Netcode's LoadScene also
        /// takes a LoadSceneMode, and on a client it returns a status rather than throwing.
        /// </summary>
        public void LoadScene(string sceneName)
        {
            if (!manager.IsServer) throw new InvalidOperationException("Only the server loads scenes for everyone.");
            UnityEngine.SceneManagement.SceneManager.LoadScene(sceneName);
            manager.ToClients(new JsonObject { ["k"] = "scene", ["name"] = sceneName });
        }
    }

    public partial class NetworkManager
    {
        /// <summary>
        /// The host and clients meet only at this loopback address, whereas Unity Transport takes
        /// the address and port from its connection data.
        /// </summary>
        public const string Address = "127.0.0.1";
        /// <summary>How long a client keeps trying to reach its host before it gives up.</summary>
        public const float ConnectSeconds = 30f;

        internal static readonly Dictionary<string, Func<GameObject>> Prefabs = new();
        private readonly ConcurrentQueue<(Link, JsonObject)> inbox = new();
        private readonly List<Link> links = new();
        private readonly Dictionary<(ulong, int, string), string> sentVariables = new();
        private TcpListener listener;
        private ulong nextClientId = 1;
        private int session;

        public NetworkSceneManager SceneManager { get; private set; }

        /// <summary>A network prefab's copy, ready to spawn.</summary>
        internal static GameObject MakePrefab(string name)
        {
            var go = Prefabs[name]();
            go.GetComponent<NetworkObject>().prefab = name;
            return go;
        }

        private void Listen()
        {
            SceneManager = new NetworkSceneManager(this);
            listener = new TcpListener(IPAddress.Parse(Address), NetworkConfig.Port);
            listener.Start();
            var l = listener;
            new Thread(() =>
            {
                try { while (true) { var link = new Link(l.AcceptTcpClient(), inbox); inbox.Enqueue((link, new JsonObject { ["k"] = "open" })); } }
                catch (Exception) { }
            }) { IsBackground = true, Name = "Netcode listener" }.Start();
        }

        private void Connect()
        {
            SceneManager = new NetworkSceneManager(this);
            int mine = session;
            new Thread(() =>
            {
                var give = DateTime.UtcNow.AddSeconds(ConnectSeconds);
                while (DateTime.UtcNow < give && mine == session)
                {
                    var tcp = new TcpClient();
                    try { tcp.Connect(Address, NetworkConfig.Port); }
                    catch (SocketException) { tcp.Dispose(); Thread.Sleep(500); continue; }
                    inbox.Enqueue((new Link(tcp, inbox), new JsonObject { ["k"] = "open", ["session"] = mine }));
                    return;
                }
                inbox.Enqueue((null, new JsonObject { ["k"] = "unreachable", ["session"] = mine }));
            }) { IsBackground = true, Name = "Netcode connect" }.Start();
        }

        private void CloseLinks()
        {
            session++;
            listener?.Stop();
            listener = null;
            foreach (var l in links) l.Close();
            links.Clear();
            sentVariables.Clear();
            while (inbox.TryDequeue(out _)) { }
        }

        /// <summary>Handles what came in since the last frame; on the server, then sends what changed.</summary>
        private void Update()
        {
            while (IsListening && inbox.TryDequeue(out var item))
            {
                try { Handle(item.Item1, item.Item2); }
                catch (Exception e) { Debug.LogException(e); }
            }
            if (!IsServer || !IsListening) return;
            foreach (var l in links.ToArray()) if (l.Approved && l.SyncAt > 0 && Time.unscaledTime >= l.SyncAt) Synchronize(l);
            SendVariables();
        }

        private void Handle(Link link, JsonObject f)
        {
            if (f == null) { Closed(link); return; }
            if (f["session"] != null && (int)f["session"] != session) { link?.Close(); return; }
            switch ((string)f["k"])
            {
                case "open":
                    links.Add(link);
                    if (!IsServer) link.Send(new JsonObject { ["k"] = "hello", ["payload"] = Convert.ToBase64String(NetworkConfig.ConnectionData) });
                    break;
                case "unreachable":
                    Console.WriteLine($"[Netcode] No host answered at {Address}:{NetworkConfig.Port}.");
                    Lost();
                    break;
                case "hello": Approve(link, Convert.FromBase64String((string)f["payload"])); break;
                case "approved":
                    LocalClientId = (ulong)f["id"];
                    ConnectedClients.Clear();
                    ConnectedClients[LocalClientId] = new NetworkClient { ClientId = LocalClientId };
                    IsConnectedClient = true;
                    OnClientConnectedCallback?.Invoke(LocalClientId);
                    break;
                case "rejected":
                    Console.WriteLine($"[Netcode] The host refused the connection: {(string)f["reason"]}");
                    Lost();
                    break;
                case "scene": UnityEngine.SceneManagement.SceneManager.LoadScene((string)f["name"]); break;
                case "spawn": SpawnHere(f); break;
                case "despawn": if (spawned.TryGetValue((ulong)f["id"], out var gone)) gone.Despawn(); break;
                case "var": SetVariable(f); break;
                case "named":
                    CustomMessagingManager?.Receive((string)f["name"], (ulong)f["from"], Convert.FromBase64String((string)f["data"]));
                    break;
                case "rpc": Received(link, f); break;
            }
        }

        private void Approve(Link link, byte[] payload)
        {
            ulong id = nextClientId++;
            var request = new ConnectionApprovalRequest { Payload = new Il2CppStructArray<byte>(payload), ClientNetworkId = id };
            var response = new ConnectionApprovalResponse { Approved = ConnectionApprovalCallback == null };
            ConnectionApprovalCallback?.Invoke(request, response);
            // A pending response is refused at once here. In Netcode, Pending holds the client
            // until the callback's code clears it, and then Approved decides.
            if (!response.Approved || response.Pending)
            {
                link.Send(new JsonObject { ["k"] = "rejected", ["reason"] = response.Reason ?? "" });
                link.Close();
                links.Remove(link);
                return;
            }
            link.ClientId = id;
            link.Approved = true;
            // The client is given a moment before the scene and objects come, as a joining game loads.
            link.SyncAt = Time.unscaledTime + 0.5f;
            ConnectedClients[id] = new NetworkClient { ClientId = id };
            link.Send(new JsonObject { ["k"] = "approved", ["id"] = id });
        }

        private void Synchronize(Link link)
        {
            link.SyncAt = 0;
            link.Send(new JsonObject { ["k"] = "scene", ["name"] = UnityEngine.SceneManagement.SceneManager.ActiveScene });
            foreach (var o in spawned.Values.OrderBy(o => o.NetworkObjectId).ToList()) link.Send(SpawnFrame(o));
            OnClientConnectedCallback?.Invoke(link.ClientId);
        }

        /// <summary>The connection ended: on the server that client is gone, on a client the session is.</summary>
        private void Closed(Link link)
        {
            if (!links.Remove(link)) return;
            if (!IsServer) { Lost(); return; }
            if (!link.Approved) return;
            ulong id = link.ClientId;
            ConnectedClients.Remove(id);
            // Every object the client owned is despawned here. Netcode instead keeps objects
            // marked DontDestroyWithOwner and gives their ownership back to the server.
            foreach (var o in spawned.Values.ToList()) if (o.OwnerClientId == id) o.Despawn();
            OnClientDisconnectCallback?.Invoke(id);
        }

        private void Lost()
        {
            ulong me = LocalClientId;
            Shutdown();
            OnClientDisconnectCallback?.Invoke(me);
        }

        private IEnumerable<Link> Synced => links.Where(l => l.Approved && l.SyncAt == 0).ToList();

        internal void ToClients(JsonObject frame) { foreach (var l in Synced) l.Send(frame); }

        internal JsonObject SpawnFrame(NetworkObject o)
        {
            var vars = new JsonObject();
            var behaviours = Behaviours(o);
            for (int i = 0; i < behaviours.Count; i++)
                foreach (var m in Wire.Variables(behaviours[i].GetType()))
                {
                    var v = Wire.Variable(m, behaviours[i]);
                    var text = Wire.Encode(Wire.ValueOf(v).GetValue(v))?.ToJsonString();
                    sentVariables[(o.NetworkObjectId, i, m.Name)] = text;
                    vars[i + "/" + m.Name] = text;
                }
            return new JsonObject { ["k"] = "spawn", ["id"] = o.NetworkObjectId, ["owner"] = o.OwnerClientId, ["name"] = o.gameObject.name, ["prefab"] = o.prefab, ["vars"] = vars };
        }

        internal static List<NetworkBehaviour> Behaviours(NetworkObject o) => o.gameObject.components.OfType<NetworkBehaviour>().ToList();

        private void SpawnHere(JsonObject f)
        {
            string prefab = (string)f["prefab"], name = (string)f["name"];
            NetworkObject o = prefab != null ? MakePrefab(prefab).GetComponent<NetworkObject>()
                : UnityEngine.Object.FindObjectsOfType<NetworkObject>().FirstOrDefault(n => !n.IsSpawned && n.gameObject.name == name);
            if (o == null) { Console.WriteLine($"[Netcode] No object '{name}' here to spawn."); return; }
            var behaviours = Behaviours(o);
            foreach (var kv in f["vars"].AsObject())
            {
                var parts = kv.Key.Split('/', 2);
                Assign(behaviours[int.Parse(parts[0])], parts[1], (string)kv.Value);
            }
            o.SpawnHere((ulong)f["id"], (ulong)f["owner"]);
        }

        private static void Assign(NetworkBehaviour b, string member, string json)
        {
            var m = Wire.Variables(b.GetType()).First(v => v.Name == member);
            var v = Wire.Variable(m, b);
            var value = Wire.ValueOf(v);
            value.SetValue(v, Wire.Decode(json == null ? null : JsonNode.Parse(json), value.PropertyType));
        }

        private void SetVariable(JsonObject f)
        {
            if (!spawned.TryGetValue((ulong)f["id"], out var o)) return;
            Assign(Behaviours(o)[(int)f["b"]], (string)f["name"], (string)f["value"]);
        }

        private void SendVariables()
        {
            // Runs only on the server, so a value a client writes never reaches the host here,
            // even for a variable whose write permission is Owner, unlike Netcode. A change is
            // found by comparing JSON text every frame, not sent at Netcode's tick rate.
            foreach (var o in spawned.Values.ToList())
            {
                var behaviours = Behaviours(o);
                for (int i = 0; i < behaviours.Count; i++)
                    foreach (var m in Wire.Variables(behaviours[i].GetType()))
                    {
                        var v = Wire.Variable(m, behaviours[i]);
                        var text = Wire.Encode(Wire.ValueOf(v).GetValue(v))?.ToJsonString();
                        var key = (o.NetworkObjectId, i, m.Name);
                        if (sentVariables.TryGetValue(key, out var was) && was == text) continue;
                        sentVariables[key] = text;
                        ToClients(new JsonObject { ["k"] = "var", ["id"] = o.NetworkObjectId, ["b"] = i, ["name"] = m.Name, ["value"] = text });
                    }
            }
        }

        private void Send(ulong to, JsonObject frame)
        {
            if (!IsServer) { links.FirstOrDefault()?.Send(frame); return; }
            links.FirstOrDefault(l => l.Approved && l.ClientId == to)?.Send(frame);
        }

        internal void SendNamed(string name, ulong to, byte[] payload)
        {
            if (!IsListening) return;
            Send(to, new JsonObject { ["k"] = "named", ["name"] = name, ["from"] = LocalClientId, ["data"] = Convert.ToBase64String(payload) });
        }

        /// <summary>
        /// An RPC called here (from = this machine) or arriving from a client: sent on to the machines it's
        /// for, then run here if this is one of them. A client sends everything through the host.
        /// </summary>
        internal void Route(NetworkBehaviour b, string rpc, SendTo to, object[] args, ulong from)
        {
            var o = b.NetworkObject;
            ulong owner = b.OwnerClientId;
            bool here = to switch
            {
                SendTo.Server => IsServer,
                SendTo.Everyone => true,
                SendTo.Owner => owner == LocalClientId,
                _ => !IsServer
            };
            bool away = IsServer ? to != SendTo.Server && !(to == SendTo.Owner && here) : !(to == SendTo.Owner && here);
            if (away)
            {
                if (o == null || !o.IsSpawned) throw new InvalidOperationException($"{rpc} can't be sent: {b.name} isn't spawned.");
                var frame = new JsonObject
                {
                    ["k"] = "rpc", ["id"] = o.NetworkObjectId, ["b"] = Behaviours(o).IndexOf(b), ["m"] = rpc, ["to"] = (int)to,
                    ["from"] = from, ["args"] = new JsonArray(args.Select(Wire.Encode).ToArray())
                };
                if (!IsServer) Send(ServerClientId, frame);
                else if (to == SendTo.Owner) Send(owner, frame);
                else foreach (var l in Synced) if (l.ClientId != from) l.Send(frame);
            }
            if (here) b.Execute(rpc, args);
        }

        private void Received(Link link, JsonObject f)
        {
            if (!spawned.TryGetValue((ulong)f["id"], out var o)) return;
            var b = Behaviours(o)[(int)f["b"]];
            string rpc = (string)f["m"];
            var parameters = b.GetType().GetMethod(rpc, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetParameters();
            var list = f["args"].AsArray();
            var args = parameters.Select((p, i) => Wire.Decode(list[i], p.ParameterType)).ToArray();
            var to = (SendTo)(int)f["to"];
            // On the server a client's RPC is routed on; on a client it has reached where it runs.
            if (IsServer) Route(b, rpc, to, args, link.ClientId);
            else b.Execute(rpc, args);
        }
    }
}
