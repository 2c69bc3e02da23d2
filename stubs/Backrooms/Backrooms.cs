// Stand-in for the Backrooms mod (Neekhaulas.Backrooms), not the mod itself: its plugin, its own Harmony prefixes that
// send a hit or killed player to the Backrooms, and what it makes when a round starts (the Backrooms, a helper on every
// player, a flickering lamp). The Backrooms here are only a place far below the map.
using System.Runtime.CompilerServices;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace Backrooms
{
    [BepInPlugin("Neekhaulas.Backrooms", "Backrooms", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("Neekhaulas.Backrooms").PatchAll(typeof(Hook));
    }

    [HarmonyPatch]
    public static class Hook
    {
        [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
        [HarmonyPrefix]
        private static bool BeforeDamage(PlayerControllerB __instance)
        {
            Backrooms.Instance.TeleportToBackroomsServerRpc((int)__instance.playerClientId);
            return false;
        }

        [HarmonyPatch(typeof(KillLocalPlayer), "KillPlayer")]
        [HarmonyPrefix]
        private static bool BeforeKilling(PlayerControllerB playerWhoTriggered)
        {
            Backrooms.Instance.TeleportToBackroomsServerRpc((int)playerWhoTriggered.playerClientId);
            return false;
        }

        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPostfix]
        private static void AfterStart(StartOfRound __instance)
        {
            new GameObject("Backrooms").AddComponent<Backrooms>();
            foreach (var player in __instance.allPlayerScripts) player.gameObject.AddComponent<BackroomsHelper>();
            new GameObject("BackroomsLamp").AddComponent<LightFlickerEffect>();
        }
    }

    public class Backrooms : NetworkBehaviour
    {
        public static Backrooms Instance;

        private static readonly Vector3 Position = new(0f, -1000f, 0f);

        private void Awake() => Instance = this;

        public void TeleportToBackroomsServerRpc(int playerId) => Move(playerId, Position, true);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TeleportOutOfBackroomsClientRpc(int client) => Move(client, Vector3.zero, false);

        private static void Move(int playerId, Vector3 position, bool inBackrooms)
        {
            var player = StartOfRound.Instance.allPlayerScripts[playerId];
            player.TeleportPlayer(position);
            player.GetComponent<BackroomsHelper>().HasBeenInTheBackrooms = inBackrooms;
        }
    }

    public class BackroomsHelper : MonoBehaviour
    {
        public bool HasBeenInTheBackrooms;
    }

    /// <summary>A player that falls in dies of Gravity.</summary>
    public class KillBox : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerEnter(Collider other) =>
            other.GetComponent<PlayerControllerB>()?.KillPlayer(Vector3.zero, true, CauseOfDeath.Gravity);
    }
}

/// <summary>Flickers an intensity between min and max, the mean of the last smoothing random values.</summary>
public class LightFlickerEffect : MonoBehaviour
{
    public int smoothing = 5;
    public float minIntensity;
    public float maxIntensity = 1f;
    public float intensity;

    private readonly System.Collections.Generic.Queue<float> _values = new();
    private readonly System.Random _random = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => _values.Clear();

    private void Update()
    {
        while (_values.Count >= smoothing) _values.Dequeue();
        _values.Enqueue(minIntensity + (float)_random.NextDouble() * (maxIntensity - minIntensity));
        intensity = System.Linq.Enumerable.Average(_values);
    }
}
