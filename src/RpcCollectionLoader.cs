/*
 * Keeps one RpcCollection network object alive across scene loads. When StartOfRound wakes or is
 * enabled, the loader builds a network prefab carrying an RpcCollection if none is live. On a host
 * or server it also instantiates and spawns one copy, and stored instance ids reveal objects Unity
 * has already destroyed. When StartOfRound is destroyed, both objects are torn down and the ids
 * reset to -1, so the next Awake rebuilds them. The file also holds a Unix-time helper in
 * milliseconds and a guard for syncing config.
 */
using HarmonyLib;
using LethalLib.Modules;
using System;
using Unity.Netcode;
using UnityEngine;

namespace RealBackroomsPatch {
    [HarmonyPatch]
    public class RpcCollectionLoader {
        /// <summary>
        /// Template object carrying the RpcCollection component; its instance id lets a destroyed
        /// object be told apart from a live one.
        /// </summary>
        private static GameObject? _networkPrefab = null;
        /// <summary>
        /// -1 means no prefab is recorded.
        /// </summary>
        private static int _networkPrefabInstanceId = -1;
        /// <summary>
        /// The spawned copy; it is only set on a host or server, with -1 as its id while none
        /// exists.
        /// </summary>
        private static NetworkObject? _networkHandlerHost = null;
        private static int _networkHandlerHostInstanceId = -1;

        // Before the game quits, destroy the GameObject forcefully.
        // Takes care of quick restarts that the game sometimes skips, due to, I dunno?
        [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), "OnDestroy")]
        public static void AfterDestroy() {
            // The component is destroyed before its GameObject, and both fields are reset so the
            // Awake check rebuilds the prefab.
            if (_networkPrefab != null) {
                RpcCollection? rpcCollection = _networkPrefab.GetComponent<RpcCollection>();
                if (rpcCollection != null) {
                    UnityEngine.Object.Destroy(rpcCollection);
                }
                UnityEngine.Object.Destroy(_networkPrefab);
                _networkPrefab = null;
                _networkPrefabInstanceId = -1;
            }
            // The spawned copy is destroyed as a whole GameObject. Only hosts and servers ever
            // hold one, so on a client only the prefab is cleared.
            if (_networkHandlerHost != null) {
                UnityEngine.Object.Destroy(_networkHandlerHost.gameObject);
                _networkHandlerHost = null;
                _networkHandlerHostInstanceId = -1;
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), "Awake")]
        public static void SpawnNetworkHandlerOnAwake() {
            // Rebuilds when the field is null or its stored id no longer finds an object, such as
            // after AfterDestroy has run.
            if (_networkPrefab == null || UnityEngine.Object.FindObjectFromInstanceID(_networkPrefabInstanceId) == null) {
                _networkPrefab = NetworkPrefabs.CreateNetworkPrefab("RpcCollectionHandler");
                _networkPrefab.AddComponent<RpcCollection>();
                _networkPrefabInstanceId = _networkPrefab.GetInstanceID();
                // DontDestroyOnLoad keeps the prefab through scene changes.
                UnityEngine.Object.DontDestroyOnLoad(_networkPrefab);
            }

            // Only a host or server instantiates and spawns the handler; on a client this method
            // just builds the prefab.
            if (NetworkManager.Singleton.IsHost || NetworkManager.Singleton.IsServer) {
                // Network Object already exists
                if (_networkHandlerHost != null && UnityEngine.Object.FindObjectFromInstanceID(_networkHandlerHostInstanceId) != null) {
                    return;
                }
                _networkHandlerHost = UnityEngine.Object.Instantiate(_networkPrefab, Vector3.zero, Quaternion.identity).GetComponent<NetworkObject>();
                // destroyWithScene: false, together with DontDestroyOnLoad below, lets the handler
                // outlive the scene that spawned it.
                _networkHandlerHost.Spawn(destroyWithScene: false);
                UnityEngine.Object.DontDestroyOnLoad(_networkHandlerHost);
                _networkHandlerHostInstanceId = _networkHandlerHost.GetInstanceID();
            }
        }

        // OnEnable patches for late instantiation of GameObjects
        [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), "OnEnable")]
        public static void SpawnNetworkHandlerOnEnable() {
            // instanceID is required, since UnityEngine.Object will instantiate fake objects, during an OnDestroy
            if (_networkPrefab == null || UnityEngine.Object.FindObjectFromInstanceID(_networkPrefabInstanceId) == null) {
                // Same steps as SpawnNetworkHandlerOnAwake. Whichever of the two runs first
                // creates the objects, and the other finds them alive and skips the work.
                _networkPrefab = NetworkPrefabs.CreateNetworkPrefab("RpcCollectionHandler");
                _networkPrefab.AddComponent<RpcCollection>();
                _networkPrefabInstanceId = _networkPrefab.GetInstanceID();
                UnityEngine.Object.DontDestroyOnLoad(_networkPrefab);
            }

            if (NetworkManager.Singleton.IsHost || NetworkManager.Singleton.IsServer) {
                // Network Object already exists
                if (_networkHandlerHost != null && UnityEngine.Object.FindObjectFromInstanceID(_networkHandlerHostInstanceId) != null) {
                    return;
                }
                _networkHandlerHost = UnityEngine.Object.Instantiate(_networkPrefab, Vector3.zero, Quaternion.identity).GetComponent<NetworkObject>();
                _networkHandlerHost.Spawn(destroyWithScene: false);
                UnityEngine.Object.DontDestroyOnLoad(_networkHandlerHost);
                _networkHandlerHostInstanceId = _networkHandlerHost.GetInstanceID();
            }
        }
    }

    public static class UnixTime {
        public static long GetCurrentTime() {
            // Milliseconds since the Unix epoch in UTC, with the fraction dropped by the cast to
            // long.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
        }
    }

    public static class StartOfRoundPatch {
        public static void SyncBackroomsConfig() {
            // A missing config is logged as an error and ends the call before the host check.
            if (Plugin.backroomsConfig == null) {
                Plugin.ErrorLog("Config not found, please report this!");
                return;
            }
            // A host logs that it is skipping and returns here.
            if (RoundManager.Instance.IsHost) {
                Plugin.InfoLog("Skipping sync request, since we're the host!");
                return;
            }
        }
    }
}
