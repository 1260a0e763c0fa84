// Stand-in for Unity.Netcode (NetworkObject, NetworkBehaviour, NetworkObjectReference, RPC attributes): spawning on the host.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkObject : MonoBehaviour
    {
        private static ulong _nextNetworkObjectId = 1;

        // Non-public and serialised as in Netcode; the project sets it by reflection to give a
        // runtime prefab a stable hash.
        [SerializeField]
        internal uint GlobalObjectIdHash;

        public bool AutoObjectParentSync = true;
        public bool DontDestroyWithOwner;
        public bool SceneMigrationSynchronization = true;
        public bool SpawnWithObservers = true;
        public bool SynchronizeTransform = true;

        // Run-time spawn state is kept outside the component's fields, so an Instantiate copy
        // (which copies every field of a built-in component) starts unspawned, as in Unity.
        private sealed class SpawnState
        {
            internal ulong NetworkObjectId;
            internal bool IsSpawned;
            internal ulong OwnerClientId;
            internal NetworkManager SpawnedBy;
        }

        private static readonly ConditionalWeakTable<NetworkObject, SpawnState> s_States = new ConditionalWeakTable<NetworkObject, SpawnState>();

        private SpawnState State => s_States.GetValue(this, _ => new SpawnState());

        public ulong NetworkObjectId => State.NetworkObjectId;
        public bool IsSpawned => State.IsSpawned;
        public ulong OwnerClientId => State.OwnerClientId;
        public uint PrefabIdHash => GlobalObjectIdHash;
        public NetworkManager NetworkManager => State.SpawnedBy != null ? State.SpawnedBy : NetworkManager.Singleton;

        public bool IsOwner
        {
            get
            {
                NetworkManager manager = NetworkManager;
                return manager != null && manager.IsListening && State.OwnerClientId == manager.LocalClientId;
            }
        }

        public bool IsOwnedByServer => State.OwnerClientId == NetworkManager.ServerClientId;

        /// <summary>
        /// The destroyWithScene argument is ignored in this stub, here and in SpawnWithOwnership.
        /// In Netcode it decides whether the spawned object is destroyed when its scene unloads.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) => SpawnInternal(NetworkManager.ServerClientId);

        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false) => SpawnInternal(clientId);

        private void SpawnInternal(ulong ownerClientId)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening)
                throw new InvalidOperationException("NetworkManager is not listening, start a server or host before spawning objects");
            if (!manager.IsServer)
                throw new InvalidOperationException("Only server can spawn NetworkObjects");
            SpawnState state = State;
            if (state.IsSpawned)
                throw new InvalidOperationException("Object is already spawned");
            state.NetworkObjectId = _nextNetworkObjectId++;
            state.OwnerClientId = ownerClientId;
            state.SpawnedBy = manager;
            state.IsSpawned = true;
            manager.SpawnManager.SpawnedObjects[state.NetworkObjectId] = this;
            manager.SpawnManager.SpawnedObjectsList.Add(this);
            foreach (NetworkBehaviour behaviour in OwnBehaviours())
                behaviour.OnNetworkSpawn();
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned)
                throw new InvalidOperationException("Object is not spawned");
            NetworkManager manager = NetworkManager;
            if (manager != null && manager.IsListening && !manager.IsServer)
                throw new InvalidOperationException("Only server can despawn objects");
            Unregister();
            foreach (NetworkBehaviour behaviour in OwnBehaviours())
                behaviour.OnNetworkDespawn();
            if (destroy)
                Destroy(gameObject);
        }

        public void ChangeOwnership(ulong newOwnerClientId)
        {
            if (!IsSpawned)
                throw new InvalidOperationException("Object is not spawned");
            // No server check is made and no ownership callbacks run; the owner id is simply
            // replaced. Netcode allows only the server to change ownership, throwing otherwise,
            // and notifies the old and new owners' behaviours.
            State.OwnerClientId = newOwnerClientId;
        }

        public void RemoveOwnership() => ChangeOwnership(NetworkManager.ServerClientId);

        // As in Netcode: both objects must be spawned, and the parent must carry a NetworkObject.
        public bool TrySetParent(Transform parent, bool worldPositionStays = true)
        {
            NetworkObject parentObject = null;
            if (parent != null)
            {
                parentObject = parent.GetComponent<NetworkObject>();
                if (parentObject == null)
                    return false;
            }
            return TrySetParent(parentObject, worldPositionStays);
        }

        public bool TrySetParent(NetworkObject parent, bool worldPositionStays = true)
        {
            NetworkManager manager = NetworkManager;
            if (!IsSpawned || manager == null || !manager.IsServer)
                return false;
            if (parent != null && !parent.IsSpawned)
                return false;
            transform.SetParent(parent != null ? parent.transform : null, worldPositionStays);
            return true;
        }

        private void OnDestroy()
        {
            if (IsSpawned)
                Unregister();
        }

        private void Unregister()
        {
            SpawnState state = State;
            state.IsSpawned = false;
            NetworkSpawnManager spawnManager = state.SpawnedBy != null ? state.SpawnedBy.SpawnManager : null;
            if (spawnManager != null)
            {
                if (spawnManager.SpawnedObjects.TryGetValue(state.NetworkObjectId, out NetworkObject listed) && ReferenceEquals(listed, this))
                    spawnManager.SpawnedObjects.Remove(state.NetworkObjectId);
                spawnManager.SpawnedObjectsList.Remove(this);
            }
        }

        // The behaviours that belong to this object: those below it whose nearest NetworkObject is this one.
        private List<NetworkBehaviour> OwnBehaviours()
        {
            var result = new List<NetworkBehaviour>();
            foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
            {
                if (behaviour != null && behaviour.NetworkObject == this)
                    result.Add(behaviour);
            }
            return result;
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();

        public NetworkManager NetworkManager
        {
            get
            {
                NetworkObject networkObject = NetworkObject;
                return networkObject != null ? networkObject.NetworkManager : NetworkManager.Singleton;
            }
        }

        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsOwnedByServer => NetworkObject != null && NetworkObject.IsOwnedByServer;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;

        public virtual void OnNetworkSpawn()
        {
        }

        public virtual void OnNetworkDespawn()
        {
        }
    }

    public struct NetworkObjectReference : IEquatable<NetworkObjectReference>
    {
        private ulong _networkObjectId;

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null)
                throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned)
                throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
            _networkObjectId = networkObject.NetworkObjectId;
        }

        /// <summary>
        /// A GameObject without a NetworkObject reaches the other constructor as null and throws
        /// ArgumentNullException. Netcode throws ArgumentException for that case, with its own
        /// message. A catch of ArgumentException still takes both.
        /// </summary>
        public NetworkObjectReference(GameObject gameObject)
            : this(gameObject != null ? gameObject.GetComponent<NetworkObject>() : null)
        {
        }

        public ulong NetworkObjectId => _networkObjectId;

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkManager = networkManager != null ? networkManager : NetworkManager.Singleton;
            networkObject = null;
            if (networkManager == null || networkManager.SpawnManager == null)
                return false;
            networkManager.SpawnManager.SpawnedObjects.TryGetValue(_networkObjectId, out networkObject);
            return networkObject != null;
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
        public static implicit operator NetworkObject(NetworkObjectReference reference) => reference.TryGet(out NetworkObject found) ? found : null;
        public static implicit operator NetworkObjectReference(GameObject gameObject) => new NetworkObjectReference(gameObject);
        public static implicit operator GameObject(NetworkObjectReference reference) => reference.TryGet(out NetworkObject found) ? found.gameObject : null;

        public bool Equals(NetworkObjectReference other) => _networkObjectId == other._networkObjectId;
        public override bool Equals(object obj) => obj is NetworkObjectReference other && Equals(other);
        public override int GetHashCode() => _networkObjectId.GetHashCode();
    }

    public enum RpcDelivery
    {
        Reliable,
        Unreliable,
    }

    public abstract class RpcAttribute : Attribute
    {
        public RpcDelivery Delivery = RpcDelivery.Reliable;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : RpcAttribute
    {
        public bool RequireOwnership = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : RpcAttribute
    {
    }

    public struct ServerRpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct ServerRpcParams
    {
        public ServerRpcReceiveParams Receive;
    }

    public struct ClientRpcSendParams
    {
        public IReadOnlyList<ulong> TargetClientIds;
    }

    public struct ClientRpcParams
    {
        public ClientRpcSendParams Send;
    }
}
