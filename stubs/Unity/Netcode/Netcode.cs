// Stand-in for Unity.Netcode (Netcode for GameObjects): host (server + local client), spawning, ownership, client
// bookkeeping and callbacks, the network scene load, and [Rpc] methods that run as plain calls in one process.
// Across processes Wire.cs carries all of it over the transport.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.SceneManagement;
using Scenes = UnityEngine.SceneManagement.SceneManager;

namespace Unity.Netcode
{
    public class NetworkClient
    {
        public ulong ClientId { get; internal set; }
        public NetworkObject PlayerObject { get; internal set; }
    }

    public class NetworkSpawnManager { public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>(); }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        // Prefabs the host registers; the cross-process step identifies a spawned prefab by its index here.
        public List<GameObject> Prefabs = new List<GameObject>();

        [NonSerialized] readonly Dictionary<ulong, NetworkClient> clients = new Dictionary<ulong, NetworkClient>();
        [NonSerialized] readonly List<ulong> clientIds = new List<ulong>();
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => clients;
        public IReadOnlyList<ulong> ConnectedClientsIds => clientIds;
        [field: NonSerialized] public bool IsServer { get; private set; }
        [field: NonSerialized] public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        [field: NonSerialized] public bool IsListening { get; private set; }
        [field: NonSerialized] public bool IsConnectedClient { get; internal set; }
        [field: NonSerialized] public ulong LocalClientId { get; internal set; }
        [field: NonSerialized] public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        [field: NonSerialized] public NetworkSceneManager SceneManager { get; }

        public event Action<ulong> OnClientConnectedCallback, OnClientDisconnectCallback;
        public event Action<bool> OnClientStopped;   // argument: was host

        public NetworkManager() { SceneManager = new NetworkSceneManager(this); }
        void Awake() => Singleton = this;
        void OnEnable() => Singleton = this;
        internal override void OnStubDestroy()
        {
            base.OnStubDestroy();
            if (IsListening) Shutdown();
            if (ReferenceEquals(Singleton, this)) Singleton = null;
        }

        public bool StartHost() => Launch(true, true);
        public bool StartServer() => Launch(true, false);
        public bool StartClient() => Launch(false, true);

        // StartHost/StartServer/StartClient go through the UnityTransport component (the plug-in point for the wire).
        bool Launch(bool server, bool client)
        {
            if (IsListening) { Debug.LogWarning("[Netcode] The NetworkManager is already running."); return false; }
            // Clones carry their prefab's entry (a copied field), which is how a spawn names its prefab on the wire.
            for (int i = 0; i < Prefabs.Count; i++) Prefabs[i].GetComponent<NetworkObject>().prefabId = i + 1;
            var t = GetComponent<UnityTransport>();
            if (t && !(server ? t.StartServer(this) : t.StartClient(this))) return false;
            IsServer = server; IsClient = client; IsListening = true; LocalClientId = ServerClientId;
            if (!server) return true;   // a client is connected (and gets its id) when the transport says so
            if (client) { IsConnectedClient = true; AddClient(ServerClientId); }
            SpawnSceneObjects(null);
            return true;
        }

        internal void AddClient(ulong id)
        {
            if (clients.ContainsKey(id)) return;
            clients[id] = new NetworkClient { ClientId = id };
            clientIds.Add(id);
            OnClientConnectedCallback?.Invoke(id);
        }

        // A client left: its player object goes, what it owned returns to the server.
        internal void RemoveClient(ulong id)
        {
            if (!clients.Remove(id, out var c)) return;
            clientIds.Remove(id);
            if (IsServer)
            {
                if (c.PlayerObject && c.PlayerObject.IsSpawned) c.PlayerObject.Despawn();
                foreach (var no in SpawnManager.SpawnedObjects.Values.ToArray()) if (no.OwnerClientId == id) no.RemoveOwnership();
            }
            OnClientDisconnectCallback?.Invoke(id);
        }

        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!IsListening) return;
            bool wasHost = IsHost, wasClient = IsClient;
            SceneManager.Cancel();
            var t = GetComponent<UnityTransport>();
            if (t) t.Shutdown();
            Wire.Active?.Stop();   // also when the transport went first (everything destroyed at once)
            foreach (var no in SpawnManager.SpawnedObjects.Values.ToArray())
            {
                no.Unspawn();
                if (!no.sceneObject && no) Destroy(no.gameObject);
            }
            clients.Clear(); clientIds.Clear();
            IsServer = IsClient = IsListening = IsConnectedClient = false;
            LocalClientId = 0;
            if (wasClient) OnClientStopped?.Invoke(wasHost);
        }

        // In-scene placed NetworkObjects: every live, active, unspawned one not in `existing`, in creation order.
        internal void SpawnSceneObjects(HashSet<NetworkObject> existing)
        {
            var found = SceneObjects(existing);
            for (int i = 0; i < found.Count; i++)
            {
                found[i].sceneIndex = i;
                found[i].destroyWithScene = true;
                found[i].SpawnLocal(NetworkObject.nextId++, ServerClientId);
                found[i].announced = true;
            }
        }

        // A client finds the same objects by the same rule once it has built the scene.
        internal static List<NetworkObject> SceneObjects(HashSet<NetworkObject> existing)
        {
            var found = NetworkObject.registry.Where(no => no && !no.IsSpawned && no.gameObject.activeInHierarchy && (existing == null || !existing.Contains(no))).ToList();
            foreach (var no in found) no.sceneObject = true;
            return found;
        }

        internal static void Guard(Action a)
        {
            try { a(); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    public class NetworkSceneManager
    {
        readonly NetworkManager nm;
        string pending;
        LoadSceneMode pendingMode;
        HashSet<NetworkObject> before;

        public event Action<string, LoadSceneMode, List<ulong>, List<ulong>> OnLoadEventCompleted;
        public event Action<ulong> OnSynchronizeComplete;

        internal NetworkSceneManager(NetworkManager nm) { this.nm = nm; }

        // Server only: the scene loads next frame; once built, its NetworkObjects spawn, then the completion events fire.
        public void LoadScene(string sceneName, LoadSceneMode loadSceneMode)
        {
            if (!nm.IsServer) { Debug.LogError("[Netcode] Only the server can load a network scene."); return; }
            if (pending == null) Scenes.sceneLoaded += Loaded;
            pending = sceneName; pendingMode = loadSceneMode;
            Wire.Active?.Unsync();
            before = new HashSet<NetworkObject>(NetworkObject.registry);
            Scenes.LoadScene(sceneName);
        }

        void Loaded(Scene scene, LoadSceneMode _)
        {
            if (scene.name != pending) return;
            var mode = pendingMode; var old = before;
            Cancel();
            if (!nm || !nm.IsServer) return;
            nm.SpawnSceneObjects(old);
            Wire.Active?.SceneLoaded(scene.name);
            var done = new List<ulong>(nm.ConnectedClientsIds);
            NetworkManager.Guard(() => OnLoadEventCompleted?.Invoke(scene.name, mode, done, new List<ulong>()));
            if (nm.IsClient) NetworkManager.Guard(() => OnSynchronizeComplete?.Invoke(nm.LocalClientId));
        }

        internal void Synchronized(ulong clientId) => NetworkManager.Guard(() => OnSynchronizeComplete?.Invoke(clientId));

        internal void Cancel()
        {
            if (pending != null) Scenes.sceneLoaded -= Loaded;
            pending = null; before = null;
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        internal static readonly List<NetworkObject> registry = new List<NetworkObject>();   // live ones, creation order
        internal static ulong nextId = 1;

        [field: NonSerialized] public ulong NetworkObjectId { get; internal set; }
        [field: NonSerialized] public ulong OwnerClientId { get; internal set; }
        [field: NonSerialized] public bool IsSpawned { get; internal set; }
        [NonSerialized] internal bool sceneObject, destroyWithScene, playerObject, announced;   // announced: peers know it
        [NonSerialized] internal int sceneIndex;
        internal int prefabId;   // copied into clones: 1 + the prefab's entry in NetworkManager.Prefabs
        [NonSerialized] internal NetworkBehaviour[] spawnedBehaviours = new NetworkBehaviour[0];

        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsOwner => NetworkManager && OwnerClientId == NetworkManager.LocalClientId;
        internal bool IsLocalPlayer => playerObject && IsOwner;

        internal override void OnStubAttach() { base.OnStubAttach(); registry.Add(this); }
        internal override void OnStubDestroy()
        {
            base.OnStubDestroy();
            registry.Remove(this);
            if (IsSpawned) Unspawn();   // destroying a spawned object despawns it
        }

        public void Spawn(bool destroyWithScene = false) => ServerSpawn(NetworkManager.ServerClientId, false, destroyWithScene);
        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false) => ServerSpawn(clientId, true, destroyWithScene);

        void ServerSpawn(ulong owner, bool player, bool withScene)
        {
            var nm = NetworkManager;
            if (!nm || !nm.IsServer) throw new InvalidOperationException("Only the server can spawn NetworkObjects.");
            if (IsSpawned) throw new InvalidOperationException($"'{name}' is already spawned.");
            destroyWithScene = withScene;
            playerObject = player;
            SpawnLocal(nextId++, owner);
            Wire.Active?.Spawned(this);
            announced = true;
        }

        // Marks the object spawned under `id` and runs OnNetworkSpawn (also the entry for spawns a server sends).
        internal void SpawnLocal(ulong id, ulong owner)
        {
            NetworkObjectId = id; OwnerClientId = owner; IsSpawned = true;
            NetworkManager.SpawnManager.SpawnedObjects[id] = this;
            if (playerObject && NetworkManager.ConnectedClients.TryGetValue(owner, out var c)) c.PlayerObject = this;
            Behaviours();
            foreach (var b in spawnedBehaviours) NetworkManager.Guard(b.OnNetworkSpawn);
        }

        // The behaviours (and their variables) in a fixed order, the same on every peer.
        internal NetworkBehaviour[] Behaviours()
        {
            spawnedBehaviours = GetComponentsInChildren<NetworkBehaviour>(true).Where(b => b.NetworkObject == this).ToArray();
            foreach (var b in spawnedBehaviours) b.FindVariables();
            return spawnedBehaviours;
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) { Debug.LogWarning($"[Netcode] '{name}' is not spawned."); return; }
            Unspawn(destroy);
            if (destroy) Destroy(gameObject);
        }

        internal void Unspawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            if (announced) Wire.Active?.Despawned(this, destroy);
            IsSpawned = announced = false;
            var nm = NetworkManager;
            if (nm)
            {
                nm.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
                foreach (var c in nm.ConnectedClients.Values) if (ReferenceEquals(c.PlayerObject, this)) c.PlayerObject = null;
            }
            playerObject = false;
            foreach (var b in spawnedBehaviours) NetworkManager.Guard(b.OnNetworkDespawn);
        }

        public void ChangeOwnership(ulong newOwnerClientId)
        {
            if (!IsSpawned || OwnerClientId == newOwnerClientId) return;
            ulong prev = OwnerClientId, me = NetworkManager ? NetworkManager.LocalClientId : 0;
            OwnerClientId = newOwnerClientId;
            foreach (var b in spawnedBehaviours)
            {
                if (prev == me) NetworkManager.Guard(b.OnLostOwnership);
                if (newOwnerClientId == me) NetworkManager.Guard(b.OnGainedOwnership);
            }
            if (announced) Wire.Active?.OwnerChanged(this);
        }

        public void RemoveOwnership() => ChangeOwnership(NetworkManager.ServerClientId);
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized] NetworkObject netObj;
        public NetworkObject NetworkObject
        {
            get
            {
                if (!netObj) netObj = GetComponentInParent<NetworkObject>();
                return netObj;
            }
        }
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsServer => NetworkManager && NetworkManager.IsServer;
        public bool IsClient => NetworkManager && NetworkManager.IsClient;
        public bool IsHost => NetworkManager && NetworkManager.IsHost;
        public bool IsOwner => NetworkObject && NetworkObject.IsOwner;
        public bool IsSpawned => NetworkObject && NetworkObject.IsSpawned;
        public bool IsLocalPlayer => NetworkObject && NetworkObject.IsLocalPlayer;
        public ulong OwnerClientId => NetworkObject ? NetworkObject.OwnerClientId : 0;
        public ulong NetworkObjectId => NetworkObject ? NetworkObject.NetworkObjectId : 0;
        public RpcTarget RpcTarget => RpcTarget.Shared;

        [NonSerialized] internal NetworkVariableBase[] variables = new NetworkVariableBase[0];
        static readonly Dictionary<Type, System.Reflection.FieldInfo[]> varFields = new Dictionary<Type, System.Reflection.FieldInfo[]>();

        // This behaviour's NetworkVariables and NetworkLists, in declaration order; each learns where it lives.
        internal void FindVariables()
        {
            var t = GetType();
            if (!varFields.TryGetValue(t, out var fields))
                varFields[t] = fields = t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                    .Where(f => typeof(NetworkVariableBase).IsAssignableFrom(f.FieldType)).OrderBy(f => f.MetadataToken).ToArray();
            variables = fields.Select(f => (NetworkVariableBase)f.GetValue(this)).ToArray();
            for (int i = 0; i < variables.Length; i++)
                if (variables[i] != null) { variables[i].Behaviour = this; variables[i].Index = i; }
        }

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnGainedOwnership() { }
        public virtual void OnLostOwnership() { }

        // Netcode's IL step (stubs/RpcWeaver) puts `if (__Intercept(this, "Name", args)) return;` at the top of each
        // [Rpc] method. With no router installed (one process) every call runs locally; `delivering` lets a call
        // that arrived from a peer run its body.
        internal static Func<NetworkBehaviour, string, object[], bool> RpcRouter;
        internal static bool delivering;
        public static bool __Intercept(NetworkBehaviour target, string rpc, object[] args)
        {
            if (delivering) { delivering = false; return false; }
            return RpcRouter != null && RpcRouter(target, rpc, args);
        }
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId { get; set; }
        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (!networkObject) throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned) throw new ArgumentException("NetworkObjectReference can only be created from spawned objects.");
            NetworkObjectId = networkObject.NetworkObjectId;
        }
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            var nm = networkManager ? networkManager : NetworkManager.Singleton;
            networkObject = null;
            return nm && nm.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject);
        }
        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
    }

    // ---- variables
    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }

    public abstract class NetworkVariableBase
    {
        public readonly NetworkVariableReadPermission ReadPerm;
        public readonly NetworkVariableWritePermission WritePerm;
        // Raised after every local change; the wire sends it on.
        internal static Action<NetworkVariableBase> Changed;
        internal NetworkBehaviour Behaviour;
        internal int Index;
        protected NetworkVariableBase(NetworkVariableReadPermission readPerm, NetworkVariableWritePermission writePerm)
        { ReadPerm = readPerm; WritePerm = writePerm; }
        internal abstract void Write(System.IO.BinaryWriter w);
        internal abstract void Read(System.IO.BinaryReader r, bool raise);   // raise: as a change, else a silent spawn value
    }

    public class NetworkVariable<T> : NetworkVariableBase
    {
        T value;
        public Action<T, T> OnValueChanged;   // (previous, current)
        public NetworkVariable(T value = default,
            NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server) : base(readPerm, writePerm)
        { this.value = value; }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                var prev = this.value;
                this.value = value;
                Changed?.Invoke(this);
                OnValueChanged?.Invoke(prev, value);
            }
        }

        internal override void Write(System.IO.BinaryWriter w) => Codec.Put(w, typeof(T), value);
        internal override void Read(System.IO.BinaryReader r, bool raise)
        {
            var v = (T)Codec.Get(r, typeof(T));
            if (raise) Value = v; else value = v;
        }
    }

    public struct NetworkListEvent<T>
    {
        public enum EventType : byte { Add, Insert, Remove, RemoveAt, Value, Clear, Full }
        public EventType Type;
        public int Index;
        public T Value, PreviousValue;
    }

    public class NetworkList<T> : NetworkVariableBase
    {
        readonly List<T> list = new List<T>();
        public event Action<NetworkListEvent<T>> OnListChanged;
        public NetworkList() : base(NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server) { }

        public int Count => list.Count;
        public T this[int index]
        {
            get => list[index];
            set
            {
                var prev = list[index];
                if (EqualityComparer<T>.Default.Equals(prev, value)) return;
                list[index] = value;
                Raise(NetworkListEvent<T>.EventType.Value, index, value, prev);
            }
        }
        public void Add(T item) { list.Add(item); Raise(NetworkListEvent<T>.EventType.Add, list.Count - 1, item, default); }
        public void Clear() { list.Clear(); Raise(NetworkListEvent<T>.EventType.Clear, 0, default, default); }

        internal override void Write(System.IO.BinaryWriter w)
        {
            w.Write(list.Count);
            foreach (var x in list) Codec.Put(w, typeof(T), x);
        }
        internal override void Read(System.IO.BinaryReader r, bool raise)
        {
            var items = new T[r.ReadInt32()];
            for (int i = 0; i < items.Length; i++) items[i] = (T)Codec.Get(r, typeof(T));
            if (!raise || items.Length < list.Count) { if (raise) Clear(); else list.Clear(); }
            for (int i = 0; i < items.Length; i++)
                if (i >= list.Count) { if (raise) Add(items[i]); else list.Add(items[i]); }
                else this[i] = items[i];
        }

        void Raise(NetworkListEvent<T>.EventType type, int index, T value, T prev)
        {
            Changed?.Invoke(this);
            OnListChanged?.Invoke(new NetworkListEvent<T> { Type = type, Index = index, Value = value, PreviousValue = prev });
        }
    }

    // ---- RPCs
    public enum SendTo { Server, Owner, Everyone, ClientsAndHost, SpecifiedInParams }
    public enum RpcDelivery { Reliable, Unreliable }
    public enum RpcTargetUse { Temp, Persistent }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public SendTo SendTo;
        public RpcDelivery Delivery;
        public bool RequireOwnership;
        public RpcAttribute(SendTo target) { SendTo = target; }
    }

    public class BaseRpcTarget
    {
        internal readonly ulong[] ClientIds;
        internal BaseRpcTarget(params ulong[] ids) { ClientIds = ids; }
    }

    public class RpcTarget
    {
        internal static readonly RpcTarget Shared = new RpcTarget();
        public BaseRpcTarget Single(ulong clientId, RpcTargetUse use) => new BaseRpcTarget(clientId);
    }

    public struct RpcSendParams { public BaseRpcTarget Target; }
    public struct RpcReceiveParams { public ulong SenderClientId; }
    public struct RpcParams
    {
        public RpcSendParams Send;
        public RpcReceiveParams Receive;
        public static implicit operator RpcParams(BaseRpcTarget target) => new RpcParams { Send = new RpcSendParams { Target = target } };
    }
}
