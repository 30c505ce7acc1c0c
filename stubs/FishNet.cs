// Stand-in for FishNet (networking): connections, network objects, the manager, prefab collections.
using System;
using System.Collections.Generic;

using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Object;

using UnityEngine;

namespace FishNet
{
    public static class InstanceFinder
    {
        /// <summary>Null until a NetworkManager wakes.</summary>
        public static NetworkManager NetworkManager { get; internal set; }
    }
}

namespace FishNet.Connection
{
    public class NetworkConnection(int clientId, bool isLocalClient)
    {
        /// <summary>Stand-in only: the owner of an object nobody owns.</summary>
        public static readonly NetworkConnection Empty = new(-1, false);

        public int ClientId { get; } = clientId;
        public bool IsLocalClient { get; } = isLocalClient;
    }
}

namespace FishNet.Object
{
    public class NetworkObject : MonoBehaviour
    {
        public ushort SpawnableCollectionId { get; internal set; }
        public int PrefabId { get; internal set; }
        public NetworkConnection Owner { get; private set; } = NetworkConnection.Empty;

        /// <summary>Stand-in only.</summary>
        public void GiveOwnership(NetworkConnection c) => Owner = c ?? NetworkConnection.Empty;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>The NetworkObject on this GameObject or the nearest parent.</summary>
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();

        public NetworkConnection Owner => NetworkObject is var n && n != null ? n.Owner : NetworkConnection.Empty;

        /// <summary>
        /// Empty in this stub, and it runs only where code calls it, as Server.StartClient does.
        /// FishNet raises it itself when the object starts on a client.
        /// </summary>
        public virtual void OnStartClient() { }
    }
}

namespace FishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        private readonly Dictionary<ushort, PrefabObjects> collections = new();

        private void Awake() => InstanceFinder.NetworkManager = this;

        private void OnDestroy()
        {
            if (ReferenceEquals(InstanceFinder.NetworkManager, this)) InstanceFinder.NetworkManager = null;
        }

        public T GetPrefabObjects<T>(ushort spawnableCollectionId, bool createIfMissing) where T : PrefabObjects
        {
            if (!collections.TryGetValue(spawnableCollectionId, out var p) && createIfMissing)
            {
                p = Activator.CreateInstance<T>();
                p.CollectionId = spawnableCollectionId;
                collections[spawnableCollectionId] = p;
            }
            return p as T;
        }
    }
}

namespace FishNet.Managing.Object
{
    public abstract class PrefabObjects
    {
        public ushort CollectionId { get; internal set; }
        public abstract void AddObject(NetworkObject networkObject, bool checkForDuplicates = false, bool initializeAdded = true);
    }

    public class SinglePrefabObjects : PrefabObjects
    {
        private readonly List<NetworkObject> prefabs = new();

        /// <summary>initializeAdded stamps the collection id and its index (prefab id) on the object.</summary>
        public override void AddObject(NetworkObject networkObject, bool checkForDuplicates = false, bool initializeAdded = true)
        {
            if (checkForDuplicates && prefabs.Contains(networkObject)) return;
            if (initializeAdded)
            {
                networkObject.SpawnableCollectionId = CollectionId;
                networkObject.PrefabId = prefabs.Count;
            }
            prefabs.Add(networkObject);
        }

        public NetworkObject GetObject(bool asServer, int id) => prefabs[id];
    }
}
