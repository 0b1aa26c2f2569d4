// Stand-in for Unity Netcode (not the real networking library): the manager with its listening state and prefab list,
// network objects that get an id when spawned and tell their behaviours, network variables and lists.
// No transport: everything runs on the one local host.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public partial class NetworkManager
    {
        public static NetworkManager Singleton { get; set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public bool IsListening { get; set; }
        public ulong LocalClientId { get; set; }

        private ulong _nextNetworkObjectId = 1;

        internal ulong TakeNetworkObjectId() => _nextNetworkObjectId++;

        private void Awake()
        {
            if (Singleton == null) Singleton = this;
        }

        private void OnDestroy()
        {
            if (ReferenceEquals(Singleton, this)) Singleton = null;
        }

        /// <summary>
        /// Only IsListening is cleared here; in Unity Netcode, Shutdown also ends the network
        /// session and despawns the objects it has spawned.
        /// </summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            IsListening = false;
        }
    }

    public partial class NetworkConfig
    {
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
    }

    public partial class NetworkPrefabs
    {
        public Il2CppSystem.Collections.Generic.List<NetworkPrefab> m_Prefabs = new Il2CppSystem.Collections.Generic.List<NetworkPrefab>();
    }

    public partial class NetworkPrefab
    {
        public GameObject Prefab;
        public GameObject OverridingTargetPrefab;

        public uint SourcePrefabGlobalObjectIdHash => HashOf(Prefab);
        public uint TargetPrefabGlobalObjectIdHash => HashOf(OverridingTargetPrefab != null ? OverridingTargetPrefab : Prefab);

        private static uint HashOf(GameObject prefab)
        {
            NetworkObject networkObject = prefab != null ? prefab.GetComponent<NetworkObject>() : null;
            return networkObject != null ? networkObject.GlobalObjectIdHash : 0u;
        }
    }

    public partial class NetworkObject
    {
        public uint GlobalObjectIdHash;
        public uint PrefabGlobalObjectIdHash { get; set; }
        // Runtime state, not serialized: a copy made by Instantiate starts unspawned where the engine honours that.
        [field: NonSerialized] public ulong NetworkObjectId { get; set; }
        [field: NonSerialized] public ulong OwnerClientId { get; set; }
        [field: NonSerialized] public bool IsSpawned { get; set; }
        [field: NonSerialized] public bool IsPlayerObject { get; set; }
        [field: NonSerialized] public NetworkManager NetworkManagerOwner { get; set; }

        public NetworkManager NetworkManager => NetworkManagerOwner != null ? NetworkManagerOwner : NetworkManager.Singleton;
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;

        /// <summary>
        /// destroyWithScene is ignored here, and nothing checks that this peer is a listening
        /// server; Unity Netcode throws when a client tries to spawn an object.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) => SpawnWithOwnership(NetworkManager != null ? NetworkManager.LocalClientId : 0UL);

        public void SpawnWithOwnership(ulong clientId)
        {
            if (IsSpawned) return;
            NetworkManagerOwner = NetworkManager;
            NetworkObjectId = NetworkManagerOwner != null ? NetworkManagerOwner.TakeNetworkObjectId() : 0UL;
            OwnerClientId = clientId;
            IsSpawned = true;
            InvokeBehaviourNetworkSpawn();
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            InvokeBehaviourNetworkDespawn();
            IsSpawned = false;
            if (destroy) Destroy(gameObject);
        }

        private NetworkBehaviour[] ChildBehaviours() => gameObject.GetComponentsInChildren<NetworkBehaviour>(true);

        private void SpawnBehaviours()
        {
            NetworkManager manager = NetworkManager;
            foreach (NetworkBehaviour behaviour in ChildBehaviours())
            {
                if (behaviour.GetComponentInParent<NetworkObject>(true) != this) continue;
                behaviour.m_NetworkObject = this;
                behaviour.m_NetworkManager = manager;
                behaviour.IsSpawned = true;
                behaviour.OwnerClientId = OwnerClientId;
                behaviour.IsOwner = IsOwner;
                behaviour.IsLocalPlayer = IsPlayerObject && IsOwner;
                behaviour.OnNetworkSpawn();
            }
        }

        private void DespawnBehaviours()
        {
            foreach (NetworkBehaviour behaviour in ChildBehaviours())
            {
                if (behaviour.m_NetworkObject != this) continue;
                behaviour.OnNetworkDespawn();
                behaviour.IsSpawned = false;
            }
        }
    }

    public partial class NetworkBehaviour
    {
        [NonSerialized] public NetworkObject m_NetworkObject;
        [NonSerialized] public NetworkManager m_NetworkManager;

        [field: NonSerialized] public bool IsSpawned { get; set; }
        [field: NonSerialized] public bool IsOwner { get; set; }
        [field: NonSerialized] public bool IsLocalPlayer { get; set; }
        [field: NonSerialized] public ulong OwnerClientId { get; set; }

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
    }

    public partial class NetworkVariable<T>
    {
        public T m_InternalValue;

        public NetworkVariable(T value = default) { m_InternalValue = value; }

        public T Value
        {
            get => m_InternalValue;
            // A plain assignment here; Unity Netcode's setter also checks write permission, marks
            // the variable dirty for sending and raises OnValueChanged when the value changes.
            set => m_InternalValue = value;
        }
    }

    public partial class NetworkList<T>
    {
        private readonly List<T> _items = new List<T>();

        public int Count => _items.Count;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }
    }
}
