// Stand-in for Netcode for GameObjects (Unity.Netcode): network objects, behaviours and references.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public partial class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }

        /// <summary>Spawned while the spawn manager maps this object's id to this very object.</summary>
        public bool IsSpawned
        {
            get
            {
                NetworkSpawnManager spawns = NetworkManager.Singleton != null ? NetworkManager.Singleton.SpawnManager : null;
                return spawns != null && spawns.SpawnedObjects.TryGetValue(NetworkObjectId, out NetworkObject o) && ReferenceEquals(o, this);
            }
        }

        public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;

        private List<NetworkBehaviour> Behaviours()
        {
            var own = new List<NetworkBehaviour>();
            foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
                if (behaviour.NetworkObject == this) own.Add(behaviour);
            return own;
        }

        public void Spawn(bool destroyWithScene = false) => SpawnWithOwnership(NetworkManager.ServerClientId, destroyWithScene);

        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false)
        {
            NetworkManager manager = NetworkManager.Singleton;
            // These checks throw InvalidOperationException, whereas Netcode throws
            // NotListeningException, NotServerException and SpawnStateException.
            if (manager == null || !manager.IsListening) throw new InvalidOperationException("NetworkManager is not listening, start a server or host before spawning objects");
            if (!manager.IsServer) throw new InvalidOperationException("Only server can spawn NetworkObjects");
            if (IsSpawned) throw new InvalidOperationException("Object is already spawned");
            NetworkObjectId = manager.SpawnManager.NextNetworkObjectId++;
            OwnerClientId = clientId;
            manager.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            foreach (NetworkBehaviour behaviour in Behaviours()) behaviour.OnNetworkSpawn();
        }

        public void Despawn(bool destroy = true)
        {
            // Despawning an object that is not spawned only prints a line and returns here,
            // whereas Netcode throws a SpawnStateException.
            if (!IsSpawned)
            {
                Console.WriteLine("[Netcode] Despawn: object is not spawned!");
                return;
            }
            foreach (NetworkBehaviour behaviour in Behaviours()) behaviour.OnNetworkDespawn();
            NetworkManager.Singleton.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            if (destroy) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Only the registry entry is dropped, so behaviours get no OnNetworkDespawn. Netcode
            // despawns a spawned object destroyed on the server and runs those callbacks.
            if (IsSpawned) NetworkManager.Singleton.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
        }
    }

    public abstract partial class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>(true);
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
    }

    /// <summary>Refers to a spawned NetworkObject by its id.</summary>
    public partial struct NetworkObjectReference
    {
        public ulong NetworkObjectId { get; }

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned) throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
            NetworkObjectId = networkObject.NetworkObjectId;
        }

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkManager ??= NetworkManager.Singleton;
            networkObject = null;
            if (networkManager == null || networkManager.SpawnManager == null) return false;
            return networkManager.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject) && networkObject != null;
        }
    }
}
