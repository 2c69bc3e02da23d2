/*
 * Adds a Harmony postfix to StartOfRound.Start that logs the teleport and chance settings again
 * each time that method finishes. It reads them through the shared Plugin.backroomsConfig
 * instance, so that instance must already exist when a round starts.
 */
using HarmonyLib;

namespace RealBackroomsPatch;

[HarmonyPatch(typeof(StartOfRound))]
public class DebugPatch
{
    [HarmonyPatch("Start")]
    [HarmonyPostfix]
    public static void PrintConfigOnStart()
    {
        Plugin.InfoLog("Printing Config:");
        Plugin.InfoLog(string.Format("DropHeldItemsMode: {0}", Plugin.backroomsConfig.DropHeldItemsMode.Value));
        Plugin.InfoLog(string.Format("ShouldPreventDamageTeleport: {0}", Plugin.backroomsConfig.ShouldPreventDamageTeleport.Value));
        Plugin.InfoLog(string.Format("ShouldPreventDeathTeleport: {0}", Plugin.backroomsConfig.ShouldPreventDeathTeleport.Value));
        Plugin.InfoLog(string.Format("ShouldPreventNegativeDamageTeleport: {0}", Plugin.backroomsConfig.ShouldPreventNegativeDamageTeleport.Value));
        Plugin.InfoLog(string.Format("ShouldTeleportAnnoyingPeople: {0}", Plugin.backroomsConfig.ShouldTeleportAnnoyingPeople.Value));
        Plugin.InfoLog(string.Format("TeleportAnnoyingPeopleChance: {0}", Plugin.backroomsConfig.TeleportAnnoyingPeopleChance.Value));
        Plugin.InfoLog(string.Format("TeleportLethalDamageChance: {0}", Plugin.backroomsConfig.TeleportLethalDamageChance.Value));
        Plugin.InfoLog(string.Format("TeleportNonLethalDamageChance: {0}", Plugin.backroomsConfig.TeleportNonLethalDamageChance.Value));
        // This uses a format placeholder where the constructor concatenates, which gives the same
        // text for this string value.
        Plugin.InfoLog(string.Format("PreventBackroomsTeleportEnemies: {0}", Plugin.backroomsConfig.PreventBackroomsTeleportEnemies.Value));
    }
}
