// Stand-in for Unity.Netcode (NetworkManager, CustomMessagingManager, NetworkConfig, prefabs, spawn manager, time): one process is the host.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced,
    }

    public class NetworkClient
    {
        public ulong ClientId;
        public NetworkObject PlayerObject;
    }

    /// <summary>
    /// This struct carries only a Time value in seconds. Netcode's NetworkTime also counts ticks at
    /// a configured tick rate. Here ServerTime and LocalTime are built straight from Unity's
    /// Time.time.
    /// </summary>
    public struct NetworkTime
    {
        public NetworkTime(double time)
        {
            Time = time;
        }

        public double Time { get; }
    }

    public class NetworkPrefab
    {
        public GameObject Prefab;
    }

    public class NetworkPrefabs
    {
        private readonly List<NetworkPrefab> _prefabs = new List<NetworkPrefab>();

        public IReadOnlyList<NetworkPrefab> Prefabs => _prefabs;

        public bool Contains(GameObject prefab)
        {
            foreach (NetworkPrefab entry in _prefabs)
            {
                if (entry.Prefab == prefab)
                    return true;
            }
            return false;
        }

        // Like Netcode, a prefab without a NetworkObject is refused rather than listed.
        public bool Add(NetworkPrefab networkPrefab)
        {
            if (networkPrefab == null || networkPrefab.Prefab == null || networkPrefab.Prefab.GetComponent<NetworkObject>() == null)
                return false;
            if (!Contains(networkPrefab.Prefab))
                _prefabs.Add(networkPrefab);
            return true;
        }

        public void Remove(GameObject prefab) => _prefabs.RemoveAll(entry => entry.Prefab == prefab);
    }

    public class NetworkConfig
    {
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        public readonly HashSet<NetworkObject> SpawnedObjectsList = new HashSet<NetworkObject>();
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager)
        {
            _manager = manager;
        }

        // One handler per name: registering again replaces it, as in Netcode.
        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));
            _handlers[name] = callback;
        }

        public void UnregisterNamedMessageHandler(string name)
        {
            if (name != null)
                _handlers.Remove(name);
        }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            SendNamedMessage(messageName, _manager.ConnectedClientsIds, messageStream, networkDelivery);
        }

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (clientId == _manager.LocalClientId)
                Deliver(messageName, messageStream);
            // Other client ids would be other processes; none exist here, so the message is dropped.
        }

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (clientIds == null)
                throw new ArgumentNullException(nameof(clientIds));
            foreach (ulong clientId in clientIds)
                SendNamedMessage(messageName, clientId, messageStream, networkDelivery);
        }

        // The host sends to itself: the handler runs now, with the host's client id as sender,
        // over its own copy of the bytes written so far.
        private void Deliver(string messageName, FastBufferWriter messageStream)
        {
            if (messageName == null || !_handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler) || handler == null)
                return;
            using (var reader = new FastBufferReader(messageStream, Unity.Collections.Allocator.Temp))
                handler(_manager.LocalClientId, reader);
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        private readonly Dictionary<ulong, NetworkClient> _connectedClients = new Dictionary<ulong, NetworkClient>();
        private readonly List<NetworkClient> _connectedClientsList = new List<NetworkClient>();
        private readonly List<ulong> _connectedClientsIds = new List<ulong>();
        private float _startedAt;

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; }

        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public bool ShutdownInProgress { get; private set; }
        public ulong LocalClientId { get; private set; }

        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => _connectedClients;
        public IReadOnlyList<NetworkClient> ConnectedClientsList => _connectedClientsList;
        public IReadOnlyList<ulong> ConnectedClientsIds => _connectedClientsIds;

        // Time since the host started, advanced by the frame loop.
        public NetworkTime ServerTime => new NetworkTime(IsListening ? Time.time - _startedAt : 0d);
        public NetworkTime LocalTime => ServerTime;

        private void Awake() => SetSingleton();

        private void OnEnable() => SetSingleton();

        private void OnDestroy()
        {
            if (IsListening)
                Shutdown();
            if (Singleton == this)
                Singleton = null;
        }

        public void SetSingleton() => Singleton = this;

        public void AddNetworkPrefab(GameObject prefab)
        {
            if (prefab == null)
                throw new ArgumentNullException(nameof(prefab));
            NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
        }

        public void RemoveNetworkPrefab(GameObject prefab) => NetworkConfig.Prefabs.Remove(prefab);

        // The host is server and local client at once, with client id 0; its own connection is
        // announced through OnClientConnectedCallback, as Netcode does.
        public bool StartHost()
        {
            if (IsListening)
                return false;
            SetSingleton();
            SpawnManager = new NetworkSpawnManager();
            CustomMessagingManager = new CustomMessagingManager(this);
            LocalClientId = ServerClientId;
            IsServer = true;
            IsHost = true;
            IsClient = true;
            IsListening = true;
            IsConnectedClient = true;
            ShutdownInProgress = false;
            _startedAt = Time.time;
            AddClient(ServerClientId);
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        // For the host's side of a session: records a remote player joining. Messages to it are
        // dropped, since it has no process here.
        public void StandInConnectClient(ulong clientId)
        {
            if (!IsServer || _connectedClients.ContainsKey(clientId))
                return;
            AddClient(clientId);
            OnClientConnectedCallback?.Invoke(clientId);
        }

        public void StandInDisconnectClient(ulong clientId)
        {
            if (clientId == LocalClientId || !_connectedClients.TryGetValue(clientId, out NetworkClient client))
                return;
            _connectedClients.Remove(clientId);
            _connectedClientsList.Remove(client);
            _connectedClientsIds.Remove(clientId);
            OnClientDisconnectCallback?.Invoke(clientId);
        }

        // Despawns (and destroys) what was spawned, then clears the session.
        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!IsListening)
                return;
            // The despawning and clearing all happen inside this call, so ShutdownInProgress is
            // true only while the call runs and IsListening is false as soon as it returns.
            // Netcode only marks the shutdown here and completes it later in its update loop.
            ShutdownInProgress = true;
            foreach (NetworkObject spawned in new List<NetworkObject>(SpawnManager.SpawnedObjectsList))
            {
                if (spawned != null && spawned.IsSpawned)
                    spawned.Despawn(true);
            }
            SpawnManager.SpawnedObjects.Clear();
            SpawnManager.SpawnedObjectsList.Clear();
            _connectedClients.Clear();
            _connectedClientsList.Clear();
            _connectedClientsIds.Clear();
            CustomMessagingManager = null;
            IsServer = false;
            IsHost = false;
            IsClient = false;
            IsListening = false;
            IsConnectedClient = false;
            ShutdownInProgress = false;
        }

        private void AddClient(ulong clientId)
        {
            var client = new NetworkClient { ClientId = clientId };
            _connectedClients[clientId] = client;
            _connectedClientsList.Add(client);
            _connectedClientsIds.Add(clientId);
        }
    }
}
