using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Backrooms;
using GameNetcodeStuff;
using GroanTubeScrap;
using LCSoundTool;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RealBackroomsPatch.Example;

/// <summary>
/// Does what the mod loader and the game do for the plugin, no more: starts the host's network, loads the plugins,
/// starts and ends a round, runs frames, and turns commands into the game's calls.
/// </summary>
public class Host
{
    /// <summary>
    /// Run returns this when Execute rejects a line; P is a player index from 0 to 3, N a whole
    /// number of damage, and S seconds written with a dot.
    /// </summary>
    public const string Usage =
        "usage: damage P N [enemy] | kill P [enemy] | fall P | horn P | groan P | return P | wait S | status";

    private static readonly int BiohazardDamage = Animator.StringToHash("biohazardDamage");
    /// <summary>
    /// This is static and pre-incremented in StartRound, so the first player made gets one above
    /// this value and ids keep rising across rounds in one process.
    /// </summary>
    private static ulong _lastSteamId = 76561190000000000;

    /// <summary>Starts the host's network and loads the plugins, dependencies first.</summary>
    public Host()
    {
        var game = new GameObject("GameNetworkManager");
        Object.DontDestroyOnLoad(game);
        // StartHost sets NetworkManager.Singleton and its server and host flags, which every
        // NetworkBehaviour made later reads.
        game.AddComponent<NetworkManager>().StartHost();
        game.AddComponent<GameNetworkManager>();
        var loader = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(loader);
        // The Backrooms and GroanTube plugins go on before this mod's Plugin, in the order of
        // their dependencies.
        loader.AddComponent<Backrooms.Plugin>();
        loader.AddComponent<Loader>();
        loader.AddComponent<Plugin>();
    }

    public PlayerControllerB[] Players => StartOfRound.Instance.allPlayerScripts;

    /// <summary>Starts a round of four players, player 0 this machine's, each holding an item, and runs a frame.</summary>
    public void StartRound()
    {
        new GameObject("RoundManager").AddComponent<RoundManager>();
        new GameObject("HUDManager").AddComponent<HUDManager>();
        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.propsContainer = round.transform;
        // This prefab is not spawned, so SpawnDeadBody, which links a body only to a ragdoll whose
        // NetworkObject is spawned, never picks it.
        round.ragdollGrabbableObjectPrefab = new GameObject("RagdollGrabbableObject");
        round.ragdollGrabbableObjectPrefab.AddComponent<NetworkObject>();
        round.ragdollGrabbableObjectPrefab.AddComponent<RagdollGrabbableObject>();
        round.allPlayerScripts = Enumerable.Range(0, 4).Select(i =>
        {
            var player = new GameObject($"Player{i}").AddComponent<PlayerControllerB>();
            player.playerClientId = (ulong)i;
            player.playerSteamId = ++_lastSteamId;
            player.playersManager = round;
            Hold<GrabbableObject>(player);
            return player;
        }).ToArray();
        // Grab checks GameNetworkManager's local player while Status reads StartOfRound's, so both
        // must name player 0.
        round.localPlayerController = GameNetworkManager.Instance.localPlayerController = round.allPlayerScripts[0];
        // The players are already in allPlayerScripts before this first frame, when StartOfRound's
        // Start runs and the Backrooms postfix gives each of them the BackroomsHelper that Status
        // reads.
        Engine.Frame(0.02f);
    }

    public void EndRound() => Engine.UnloadScene();

    /// <summary>Runs one command; gives the status lines that it changed, all of them for "status".</summary>
    public string Run(string line)
    {
        var before = Status();
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // An empty or blank line gives no words, matches nothing in Execute and so returns Usage.
        if (!Execute(words)) return Usage + "\n";
        // Except keeps only lines that were not there before and drops duplicates: if a command
        // takes player 1 from health 100 to 70, only the new player 1 line is printed, and a
        // command that changes nothing prints nothing.
        var after = words[0] == "status" ? Status() : Status().Except(before);
        return string.Concat(after.Select(l => l + "\n"));
    }

    private bool Execute(string[] words)
    {
        if (words is ["status"]) return true;
        // Parsed with the invariant culture so that "wait 0.5" reads the same in any locale; zero
        // or a negative number runs no frame.
        if (words is ["wait", var text] &&
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
        {
            Wait(seconds);
            return true;
        }
        if (words.Length < 2 || !int.TryParse(words[1], out var id) || id < 0 || id >= Players.Length) return false;
        var player = Players[id];
        switch (words)
        {
            // The slice takes any words after N, and at most one is allowed, as an enemy name:
            // "damage 2 30 Flowerman" first puts player 2 in a Flowerman's hold, then deals 30
            // damage.
            case ["damage", _, var number, .. var enemy] when int.TryParse(number, out var damage) && enemy.Length <= 1:
                if (enemy.Length == 1) Grab(player, enemy[0]);
                player.DamagePlayer(damage);
                return true;
            case ["kill", _, .. var enemy] when enemy.Length <= 1:
                if (enemy.Length == 1) Grab(player, enemy[0]);
                player.KillPlayer(Vector3.zero);
                return true;
            case ["fall", _]:
                // Goes through KillLocalPlayer.KillPlayer, the method the Backrooms mod prefixes,
                // rather than the player's own KillPlayer.
                new GameObject("KillLocalPlayer").AddComponent<KillLocalPlayer>().KillPlayer(player);
                return true;
            case ["horn", _]:
                Hold<NoisemakerProp>(player).ItemActivate(true);
                return true;
            case ["groan", _]:
                Hold<GroanTubeItem>(player).ItemActivate(true);
                return true;
            case ["return", _]:
                Backrooms.Backrooms.Instance.TeleportOutOfBackroomsClientRpc(id);
                return true;
            default:
                return false;
        }
    }

    /// <summary>Runs frames for this many seconds of real time.</summary>
    public static void Wait(double seconds)
    {
        var clock = Stopwatch.StartNew();
        var last = TimeSpan.Zero;
        // Each frame is given the real time measured since the previous one, so with the 15 ms
        // sleep "wait 1" runs roughly 60 frames, and the last can end a little past the limit.
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            Thread.Sleep(15);
            var now = clock.Elapsed;
            Engine.Frame((float)(now - last).TotalSeconds);
            last = now;
        }
    }

    /// <summary>The item of this kind in the player's hands, given to them first if they have none.</summary>
    public static T Hold<T>(PlayerControllerB player) where T : GrabbableObject
    {
        // OfType also matches subclasses, so the exact-type test keeps a held GroanTubeItem from
        // being returned for Hold<NoisemakerProp>, and a held noisemaker from being returned for
        // Hold<GrabbableObject>.
        var item = player.ItemSlots.OfType<T>().FirstOrDefault(held => held.GetType() == typeof(T));
        if (item != null) return item;
        item = new GameObject(typeof(T).Name).AddComponent<T>();
        item.isHeld = true;
        item.playerHeldBy = player;
        // The item goes in the first empty slot; with all four slots full, IndexOf gives -1 and
        // the assignment throws.
        player.ItemSlots[Array.IndexOf(player.ItemSlots, null)] = item;
        return item;
    }

    /// <summary>Spawns the named enemy holding the player in its animation.</summary>
    public static EnemyAI Grab(PlayerControllerB player, string enemyName)
    {
        var body = new GameObject(enemyName);
        // Only these two names get their own enemy class; any other name gets a plain EnemyAI, and
        // Status still shows that name through enemyType.
        EnemyAI enemy = enemyName switch
        {
            "Flowerman" => body.AddComponent<FlowermanAI>(),
            "MaskedPlayer" => body.AddComponent<MaskedPlayerEnemy>(),
            _ => body.AddComponent<EnemyAI>()
        };
        enemy.enemyType = new EnemyType { enemyName = enemyName };
        enemy.thisEnemyIndex = RoundManager.Instance.SpawnedEnemies.Count;
        RoundManager.Instance.SpawnedEnemies.Add(enemy);
        enemy.inSpecialAnimation = true;
        enemy.inSpecialAnimationWithPlayer = player;
        player.inAnimationWithEnemy = enemy;
        // Only a MaskedPlayerEnemy holding the local player turns on the HUD biohazard flag that
        // Status reports.
        if (enemy is MaskedPlayerEnemy && player == GameNetworkManager.Instance.localPlayerController)
            HUDManager.Instance.HUDAnimator.SetBool(BiohazardDamage, true);
        return enemy;
    }

    public List<string> Status()
    {
        var lines = Players.Select(p =>
            $"player {p.playerClientId}: health {p.health}, {(p.isPlayerDead ? "dead" : "alive")}, " +
            (p.GetComponent<BackroomsHelper>().HasBeenInTheBackrooms ? "in the Backrooms" : "not in the Backrooms") +
            (p.AllowPlayerDeath() ? "" : ", immune") +
            (p.inAnimationWithEnemy == null ? "" : $", held by {p.inAnimationWithEnemy.enemyType.enemyName}") +
            (p.deadBody == null ? "" : ", has a body") +
            $", holds [{string.Join(", ", p.ItemSlots.Where(i => i != null).Select(i => i.name))}]").ToList();
        // FindObjectsOfType also finds GroanTubeItem, a subclass of NoisemakerProp, so groan tubes
        // are listed here too.
        lines.AddRange(Object.FindObjectsOfType<NoisemakerProp>()
            .Select(n => $"{n.name}: {(n.noiseAudio.isPlaying ? "sounding" : "quiet")}"));
        lines.Add("replaced clips: " +
                  string.Join(", ", SoundTool.replacedClips.Select(c => $"{c.Key} -> {c.Value?.name}")));
        lines.Add($"music player: {(StartOfRound.Instance.localPlayerController.GetComponent<MusicPlayer>() == null ? "off" : "on")}");
        lines.AddRange(Object.FindObjectsOfType<AudioSource>().Where(s => s.isPlaying && Plugin.MusicSounds.Contains(s.clip))
            .Select(s => $"playing {s.clip.name} at volume {s.volume.ToString("0.00", CultureInfo.InvariantCulture)}"));
        lines.Add($"HUD biohazard: {(HUDManager.Instance.HUDAnimator.GetBool(BiohazardDamage) ? "on" : "off")}");
        lines.AddRange(Object.FindObjectsOfType<LightFlickerEffect>().Select(l =>
            string.Create(CultureInfo.InvariantCulture,
                $"lamp: smoothing {l.smoothing}, min intensity {l.minIntensity}, max intensity {l.maxIntensity}")));
        return lines;
    }
}
