// Stand-in for the LethalLib library, not the library itself: making a network prefab.
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        /// <summary>A new GameObject with a NetworkObject, not spawned.</summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.AddComponent<NetworkObject>();
            return prefab;
        }
    }
}
