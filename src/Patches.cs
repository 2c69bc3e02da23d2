/*
 * Harmony patches that send a player to the Backrooms level instead of letting damage, a kill or a
 * noisemaker use go through, and that undo the level's effects when the player leaves. Each game
 * prefix works out the case flags and asks MeetRequirementsForBackrooms whether config, the enemy
 * blacklist and a random roll allow a teleport. If so, it calls the teleport server RPC and
 * usually skips the original method. TeleportPlayerToBackrooms ends the enemy's kill animation,
 * may drop items, grants two seconds of immunity through _ImmortalPlayers and the patched
 * AllowPlayerDeath, swaps footstep sounds and may request a body. Postfixes on the exit RPC
 * restore the sounds and can move the player onto their dead body.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Backrooms;
using GameNetcodeStuff;
using HarmonyLib;
using JetBrains.Annotations;
using LCSoundTool;
using Unity.Netcode;
using UnityEngine;
using Debug = System.Diagnostics.Debug;
using Object = UnityEngine.Object;

namespace RealBackroomsPatch;

[HarmonyPatch]
public static class Patches
{
    /// <summary>
    /// Steam ids of players who cannot die right now. DisablePlayerDeath adds an entry and its
    /// timer removes it on a thread-pool thread, and PreventPlayerDeath reads the list; all three lock it.
    /// </summary>
    private static readonly List<ulong> _ImmortalPlayers = new();

    /// <summary>
    /// Animator parameter id for the HUD's biohazardDamage flag, hashed once so EnemyFixes does not
    /// hash the name on each call.
    /// </summary>
    private static readonly int _BiohazardDamage = Animator.StringToHash("biohazardDamage");

    /// <summary>
    /// Removes the Backrooms mod's BeforeDamage prefix from DamagePlayer so that TeleportOnDamage
    /// alone decides what a hit does; Plugin.Awake calls it after this class has been patched.
    /// </summary>
    public static void UnpatchDamagePlayerMethod([NotNull] Harmony harmony)
    {
        if (Unpatch<PlayerControllerB>(harmony, "DamagePlayer", "BeforeDamage"))
            return;

        Plugin.ErrorLog("Failed to unpatch DamagePlayer!");
    }

    /// <summary>
    /// Same as UnpatchDamagePlayerMethod, for the Backrooms mod's BeforeKilling prefix on
    /// KillLocalPlayer.KillPlayer.
    /// </summary>
    public static void UnpatchKillPlayerMethod([NotNull] Harmony harmony)
    {
        if (Unpatch<KillLocalPlayer>(harmony, "KillPlayer", "BeforeKilling"))
            return;

        Plugin.ErrorLog("Failed to unpatch KillPlayer!");
    }

    [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
    [HarmonyPrefix]
    public static bool TeleportOnDamage(
        int damageNumber,
        CauseOfDeath causeOfDeath,
        Vector3 force,
        int deathAnimation,
        PlayerControllerB __instance
    )
    {
        // Damage is lethal when health would reach zero or below, e.g. health 20 and damage 25
        // gives -5. A damage of exactly 0 also counts as negative on the next line.
        var lethalDamage = __instance.health - damageNumber <= 0;
        var negativeDamage = damageNumber <= 0;

        Plugin.InfoLog("TeleportOnDamage!");

        if (!MeetRequirementsForBackrooms(__instance, lethalDamage, negativeDamage))
            return true;

        // Returning false after the RPC skips the original DamagePlayer, so the player takes no
        // damage from this hit.
        RpcCollection.Instance.TeleportPlayerToBackroomsServerRpc(
            (int)__instance.playerClientId, false, force, causeOfDeath, deathAnimation, lethalDamage, negativeDamage
        );

        return false;
    }

    [HarmonyPatch(typeof(PlayerControllerB), "KillPlayer")]
    [HarmonyPrefix]
    public static bool TeleportOnKill(
        Vector3 bodyVelocity,
        CauseOfDeath causeOfDeath,
        int deathAnimation,
        bool spawnBody,
        PlayerControllerB __instance
    )
    {
        Plugin.InfoLog("TeleportOnKill!");

        // With death teleports disabled, the original KillPlayer runs untouched.
        if (Plugin.backroomsConfig.ShouldPreventDeathTeleport.Value)
            return true;

        if (!MeetRequirementsForBackrooms(__instance))
            return true;

        RpcCollection.Instance.TeleportPlayerToBackroomsServerRpc(
            (int)__instance.playerClientId, spawnBody, bodyVelocity, causeOfDeath, deathAnimation
        );

        return false;
    }

    [HarmonyPatch(typeof(PlayerControllerB), "AllowPlayerDeath")]
    [HarmonyPrefix]
    public static bool PreventPlayerDeath(ref bool __result, PlayerControllerB __instance)
    {
        // Immunity applies only while death teleports are enabled; otherwise the original
        // AllowPlayerDeath decides.
        if (Plugin.backroomsConfig.ShouldPreventDeathTeleport.Value)
            return true;

        lock (_ImmortalPlayers)
            if (!_ImmortalPlayers.Contains(__instance.playerSteamId))
                return true;

        // Forcing false and skipping the original makes AllowPlayerDeath report the player as
        // unkillable. MeetRequirementsForBackrooms also calls AllowPlayerDeath, so it rejects the
        // player too, and a second hit inside the immunity window cannot start another teleport.
        __result = false;
        return false;
    }

    [HarmonyPatch(typeof(NoisemakerProp), "ItemActivate")]
    [HarmonyPrefix]
    public static void TeleportForAnnoyingPeople(
        PlayerControllerB ___playerHeldBy
    )
    {
        // A void prefix never skips the original, so the noisemaker still works and the teleport
        // comes on top of it. ___playerHeldBy is the prop's private field, injected by Harmony.
        if (!Plugin.backroomsConfig.ShouldTeleportAnnoyingPeople.Value)
            return;

        if (!MeetRequirementsForBackrooms(___playerHeldBy, false, false, true))
            return;

        RpcCollection.Instance.TeleportPlayerToBackroomsServerRpc(
            (int)___playerHeldBy.playerClientId, false, default, default, 0, false, false, true
        );
    }

    [HarmonyPatch(typeof(Backrooms.Backrooms), "TeleportOutOfBackroomsClientRpc")]
    [HarmonyPostfix]
    public static void RestoreVanillaSounds(
        int client
    )
    {
        // The postfix runs on every client but acts only on the one whose local player is leaving.
        if (client != (int)StartOfRound.Instance.localPlayerController.playerClientId) return;

        // Undoes the four WoodStep replacements made in TeleportPlayerToBackrooms.
        LCSoundTool.SoundTool.RestoreAudioClip("WoodStep1");
        LCSoundTool.SoundTool.RestoreAudioClip("WoodStep2");
        LCSoundTool.SoundTool.RestoreAudioClip("WoodStep3");
        LCSoundTool.SoundTool.RestoreAudioClip("WoodStep4");

        var musicPlayer = StartOfRound.Instance.localPlayerController.GetComponent<MusicPlayer>();
        // The MusicPlayer component is only stopped here, not removed.
        if (musicPlayer == null) return;
        musicPlayer.Stop();
    }

    [HarmonyPatch(typeof(Backrooms.Backrooms), "TeleportOutOfBackroomsClientRpc")]
    [HarmonyPostfix]
    public static void TeleportToAndReplaceDeadBody(
        int client,
        Backrooms.Backrooms ___Instance
    )
    {
        if (Plugin.backroomsConfig.ShouldTeleportToAndReplaceDeadBody == null)
            return;

        Debug.Assert(
            Plugin.backroomsConfig.ShouldTeleportToAndReplaceDeadBody != null,
            "Plugin.BackroomsConfig.ShouldTeleportToAndReplaceDeadBody != null"
        );

        if (!Plugin.backroomsConfig.ShouldTeleportToAndReplaceDeadBody.Value)
            return;

        var player = StartOfRound.Instance.allPlayerScripts[client];
        var deadBody = player.deadBody;

        if (deadBody == null) return;
        // deactivated is set by OnDeadBodyTriggerEnter when the body enters a KillBox.
        if (deadBody.deactivated) return;
        // A body that died from gravity inside the facility and is not in the ship room is left
        // where it is.
        if (!deadBody.grabBodyObject.isInShipRoom && deadBody.grabBodyObject.isInFactory &&
            deadBody.causeOfDeath == CauseOfDeath.Gravity) return;

        // The location flags are read before the ragdoll is moved, because they are copied onto
        // the player at the end.
        var position = deadBody.grabBodyObject.GetItemFloorPosition();
        var isInsideFactory = deadBody.grabBodyObject.isInFactory;
        var isInHangarShipRoom = deadBody.grabBodyObject.isInShipRoom;
        var isInElevator = deadBody.grabBodyObject.isInElevator;

        var ragdollPosition = deadBody.spawnPosition;
        // Moves the ragdoll 200 units below its spawn point. Vector3.down is (0, -1, 0), so a
        // spawn at (5, 10, 3) becomes (5, -190, 3).
        ragdollPosition.x += Vector3.down.x * 200f;
        ragdollPosition.y += Vector3.down.y * 200f;
        ragdollPosition.z += Vector3.down.z * 200f;

        deadBody.SetRagdollPositionSafely(ragdollPosition, true);

        // Only the host or server syncs the position and despawns the network object; other
        // clients just drop their reference.
        if (Backrooms.Backrooms.Instance.IsHost || Backrooms.Backrooms.Instance.IsServer)
        {
            player.SyncBodyPositionWithClients();
            deadBody.grabBodyObject.NetworkObject.Despawn();
        }

        // Hacky stuff
        player.deadBody = null;
        // With deadBody cleared, the player is placed where the body lay and gets the body's
        // inside, ship-room and elevator flags.
        player.TeleportPlayer(position);
        player.isInsideFactory = isInsideFactory;
        player.isInHangarShipRoom = isInHangarShipRoom;
        player.isInElevator = isInElevator;
    }

    /// <summary>
    /// Matches on name and declaring type only, so any overload with that name matches. A null
    /// method or null declaring type on either side gives false.
    /// </summary>
    private static bool CompareMethodInfoAndMethodBase(MethodInfo methodInfo, MethodBase methodBase)
    {
        if (methodInfo == null)
            return false;

        if (methodBase == null)
            return false;

        if (methodInfo.DeclaringType == null)
            return false;

        if (methodBase.DeclaringType == null)
            return false;

        var nameCheck = methodInfo.Name == methodBase.Name;
        var declaringCheck = methodInfo.DeclaringType == methodBase.DeclaringType;

        return nameCheck && declaringCheck;
    }


    private static bool Unpatch<T>(
        [NotNull] Harmony harmony,
        [NotNull] string originalMethodName,
        [NotNull] string backroomsMethodName
    )
    {
        // The target is looked up as a public method of T. The hook is looked up as a non-public
        // static method of Backrooms.Hook.
        var originalMethod = typeof(T).GetMethod(originalMethodName);
        var backroomsMethod = typeof(Backrooms.Hook).GetMethod(backroomsMethodName, BindingFlags.Static | BindingFlags.NonPublic);

        // Searches every method patched by any Harmony instance for the target, then searches that
        // method's prefixes for the Backrooms hook.
        foreach (var method in Harmony.GetAllPatchedMethods())
        {
            if (!CompareMethodInfoAndMethodBase(originalMethod, method))
                continue;

            var patchInfo = Harmony.GetPatchInfo(method);

            if (patchInfo == null)
            {
                Plugin.ErrorLog($"Failed to retrieve patch information for method: {method.Name}");
                continue;
            }


            foreach (var prefix in patchInfo.Prefixes)
            {
                var prefixMethod = prefix.GetMethod(backroomsMethod);

                if (!CompareMethodInfoAndMethodBase(backroomsMethod, prefixMethod))
                    continue;

                // Unpatching by the prefix's owner id removes every prefix that owner placed on
                // this method, not only the hook. The method returns after the first match.
                harmony.Unpatch(originalMethod, HarmonyPatchType.Prefix, prefix.owner);
                Plugin.InfoLog($"Unpatched {originalMethodName} method!");

                return true;
            }
        }

        // Reached when the target is not patched or no prefix matches; the caller then logs a
        // second error.
        Plugin.ErrorLog($"Target method not found: {originalMethodName}");
        return false;
    }

    private static void DisablePlayerDeath(
        int secondsFor,
        PlayerControllerB player
    )
    {
        // A player added twice has two entries and each timer removes one, so immunity lasts until
        // the last timer fires.
        lock (_ImmortalPlayers) _ImmortalPlayers.Add(player.playerSteamId);

        Timer timer = null;

        // The timer is due after secondsFor * 1000 ms (2 gives 2000) and has an infinite period,
        // so it fires once, on a thread-pool thread. The null-conditional covers the callback
        // running before timer is assigned, and the timer is disposed after its single run.
        timer = new Timer(_ =>
        {
            lock (_ImmortalPlayers) _ImmortalPlayers.Remove(player.playerSteamId);
            timer?.Dispose();
        }, null, secondsFor * 1000, Timeout.Infinite);
    }

    [UsedImplicitly]
    internal static void SpawnDeadBody(
        PlayerControllerB player,
        Vector3 bodyVelocity,
        CauseOfDeath causeOfDeath,
        int deathAnimation,
        EnemyAI enemyAI,
        bool isServer = true
    )
    {
        // A temporary transform at the player's last position and body rotation, used only as the
        // spawn point. The millisecond timestamp keeps the name distinct between calls.
        var name = $"PositionObject-{player.playerClientId}-{SystemClock.ToUnixTimeMilliseconds(SystemClock.now)}";
        var spawnDeadBodyPositionObject = new GameObject(name);
        var positionTransform = spawnDeadBodyPositionObject.transform;
        positionTransform.position = player.oldPlayerPosition;
        positionTransform.rotation = player.thisPlayerBody.rotation;

        // On the server, the grabbable ragdoll is instantiated, spawned on the network and bound
        // to the player through bodyID. With isServer false, this step is skipped.
        if (isServer)
        {
            var ragdollGrabbableObject = Object.Instantiate(
                StartOfRound.Instance.ragdollGrabbableObjectPrefab,
                player.playersManager.propsContainer
            );
            ragdollGrabbableObject.GetComponent<NetworkObject>().Spawn();
            ragdollGrabbableObject.GetComponent<RagdollGrabbableObject>().bodyID.Value = (int)player.playerClientId;
        }

        player.SpawnDeadBody(
            (int)player.playerClientId, bodyVelocity, (int)causeOfDeath, player, deathAnimation,
            positionTransform
        );
        // The helper object is destroyed once the body has been spawned at its transform.
        Object.Destroy(spawnDeadBodyPositionObject);

        // Relies on the SpawnDeadBody call above having set player.deadBody.
        player.deadBody.canBeGrabbedBackByPlayers = true;

        if (isServer)
            player.SyncBodyPositionWithClients();

        if (enemyAI == null)
            return;

        // Only a FlowermanAI is linked to the player here and told to finish its kill animation.
        if (enemyAI is not FlowermanAI flowermanAI)
            return;

        flowermanAI.inSpecialAnimationWithPlayer = player;
        flowermanAI.FinishKillAnimation(true);
    }

    private static void EnemyFixes(
        EnemyAI enemyAI
    )
    {
        // A null enemyAI matches no case and does nothing. Each case ends the enemy's kill
        // animation and clears its hold on the player before the teleport.
        switch (enemyAI)
        {
            case FlowermanAI flowermanAI:
                flowermanAI.FinishKillAnimation();
                flowermanAI.inSpecialAnimation = false;
                break;
            case MaskedPlayerEnemy maskedPlayerEnemy:
            {
                // When the masked enemy is holding the local player, the HUD biohazard flag is
                // cleared and HideHUD is switched on and then off.
                if (maskedPlayerEnemy.inSpecialAnimationWithPlayer == GameNetworkManager.Instance.localPlayerController)
                {
                    HUDManager.Instance.HUDAnimator.SetBool(_BiohazardDamage, false);
                    HUDManager.Instance.HideHUD(true);
                    HUDManager.Instance.HideHUD(false);
                }

                maskedPlayerEnemy.FinishKillAnimation(false);
                maskedPlayerEnemy.inSpecialAnimationWithPlayer = null;
                break;
            }
        }
    }

    /// <summary>
    /// Runs its checks in order and stops at the first failure: the player exists; is alive,
    /// killable and has not been in the Backrooms; passes the negative-damage, death-or-damage and
    /// annoying rules; is not held by a blacklisted enemy; and wins a random roll.
    /// </summary>
    private static bool MeetRequirementsForBackrooms(PlayerControllerB player, bool lethalDamage = true,
        bool negativeDamage = false, bool annoying = false)
    {
        // Checks if player exists
        if (player == null)
            return false;

        Plugin.InfoLog("Player exists!");

        // Checks if player is alive or can be killed
        // Checks if player is already in backrooms
        if (player.isPlayerDead || !player.AllowPlayerDeath() ||
            player.GetComponent<BackroomsHelper>().HasBeenInTheBackrooms)
            return false;

        Plugin.InfoLog("Passed checks!");

        // Checks if negative damage is allowed
        if (negativeDamage && Plugin.backroomsConfig.ShouldPreventNegativeDamageTeleport.Value)
            return false;

        Plugin.InfoLog("Negative damage check passed!");
        Plugin.InfoLog("Prevent Death Teleport: " + Plugin.backroomsConfig.ShouldPreventDeathTeleport.Value);
        Plugin.InfoLog("Prevent Damage Teleport: " + Plugin.backroomsConfig.ShouldPreventDamageTeleport.Value);

        // Checks if lethal/damage is allowed
        if ((lethalDamage && Plugin.backroomsConfig.ShouldPreventDeathTeleport.Value ||
             !lethalDamage && Plugin.backroomsConfig.ShouldPreventDamageTeleport.Value) && !annoying)
            return false;

        // Annoying cases skip the death-or-damage rule above and obey ShouldTeleportAnnoyingPeople
        // instead.
        if (!Plugin.backroomsConfig.ShouldTeleportAnnoyingPeople.Value && annoying)
            return false;

        Plugin.InfoLog("Lethal or not and Annoying check passed!");

        // Checks if killed by blacklist boy
        var killedByEnemy = player.inAnimationWithEnemy;

        // The blacklist is a comma-separated config string, lowercased and stripped of spaces,
        // e.g. "Flowerman, Masked" becomes ["flowerman", "masked"]. It is compared with the
        // lowercased name of the enemy holding the player.
        var enemyBlacklist = Plugin.backroomsConfig.PreventBackroomsTeleportEnemies.Value
            .ToLower()
            .Replace(" ", "")
            .Split(",")
            .ToList();

        if (killedByEnemy != null)
            if (enemyBlacklist.Contains(killedByEnemy.enemyType.enemyName.ToLower()))
                return false;

        // The chance is chosen in order: the annoying case first, then lethal, then non-lethal.
        Plugin.InfoLog("AI check passed!");

        // Checks if random chance lets player teleport
        var teleportChance = (annoying
            ? Plugin.backroomsConfig.TeleportAnnoyingPeopleChance
            : lethalDamage
                ? Plugin.backroomsConfig.TeleportLethalDamageChance
                : Plugin.backroomsConfig.TeleportNonLethalDamageChance).Value;

        Plugin.InfoLog($"Teleport chance: {teleportChance}!");

        // The int overload of Random.Range excludes the maximum, so rolls are 1 to 100. A chance of
        // 100 always passes and 0 never does.
        var rolledChance = UnityEngine.Random.Range(1, 101);

        Plugin.InfoLog($"Rolled chance: {rolledChance}!");

        // With a chance of 30, rolls 1 to 30 pass and 31 to 100 fail, a 30 percent rate.
        if (rolledChance > teleportChance)
            return false;

        Plugin.InfoLog("Chance check passed!");

        return true;
    }


    [UsedImplicitly]
    internal static void TeleportPlayerToBackrooms(
        PlayerControllerB player,
        bool spawnBody = false,
        Vector3 bodyVelocity = default,
        CauseOfDeath causeOfDeath = default,
        int deathAnimation = 0,
        bool lethalDamage = true,
        bool annoying = false
    )
    {
        Plugin.InfoLog("Teleport To Backrooms method!");

        var enemyAI = player.inAnimationWithEnemy;
        // The enemy index is captured before EnemyFixes so the later body request can still name
        // the enemy; -1 means there is none.
        var enemyAIIndex = enemyAI == null ? -1 : enemyAI.thisEnemyIndex;

        EnemyFixes(enemyAI);

        Plugin.InfoLog("Enemy Fixes passed!");

        if (ShouldDropItems(lethalDamage, annoying))
            player.DropAllHeldItemsAndSync();

        // Two seconds of immunity cover the teleport, during which PreventPlayerDeath blocks kills
        // and new teleports.
        DisablePlayerDeath(2, player);

        Plugin.InfoLog("Sending player to backrooms!");

        Backrooms.Backrooms.Instance.TeleportToBackroomsServerRpc((int)player.playerClientId);


        // Sound and music changes apply only on the client whose local player is being teleported.
        // WoodStep i takes CarpetSounds[i - 1].
        if (player.playerClientId == StartOfRound.Instance.localPlayerController.playerClientId)
        {
            for (var i = 1; i <= Plugin.CARPET_SOUNDS_SIZE; i++)
            {
                SoundTool.ReplaceAudioClip($"WoodStep{i}", Plugin.CarpetSounds[i - 1]);
            }

            // RestoreVanillaSounds stops this component when the player leaves.
            player.gameObject.AddComponent<MusicPlayer>();
        }

        if (Plugin.backroomsConfig.ShouldSpawnDeadBody == null) return;

        Debug.Assert(Plugin.backroomsConfig.ShouldSpawnDeadBody != null,
            "Plugin.BackroomsConfig.ShouldSpawnDeadBody != null");

        // A body is requested only when the caller set spawnBody and the config allows it.
        if (!Plugin.backroomsConfig.ShouldSpawnDeadBody.Value || !spawnBody) return;

        Plugin.InfoLog("Spawning body!");
        RpcCollection.Instance.SpawnDeadBodyServerRpc(
            (int)player.playerClientId, bodyVelocity, causeOfDeath, deathAnimation, enemyAIIndex
        );
    }

    /// <summary>
    /// Maps the drop mode to the case: DropAllOnAnnoyingAndDeath drops on either, DropAllOnDeath
    /// only on lethal, DropAllOnAnnoying only on annoying, DropAll always, and any other mode
    /// never.
    /// </summary>
    private static bool ShouldDropItems(bool lethalDamage, bool annoying)
    {
        switch (Plugin.backroomsConfig.DropHeldItemsMode.Value)
        {
            case DropHeldItemsMode.DropAllOnAnnoyingAndDeath:
                if (annoying || lethalDamage) return true;
                break;
            case DropHeldItemsMode.DropAllOnDeath:
                if (lethalDamage) return true;
                break;
            case DropHeldItemsMode.DropAllOnAnnoying:
                if (annoying) return true;
                break;
            case DropHeldItemsMode.DropAll:
                return true;
        }

        return false;
    }

    [HarmonyPatch(typeof(KillBox), "OnTriggerEnter")]
    [HarmonyPrefix]
    public static void OnDeadBodyTriggerEnter(Collider other)
    {
        // Marks any dead body that touches a KillBox as deactivated, which makes
        // TeleportToAndReplaceDeadBody leave it alone; the original trigger handler still runs.
        var deadBody = other.gameObject.GetComponent<DeadBodyInfo>();

        if (deadBody == null) return;

        deadBody.deactivated = true;
    }
}
