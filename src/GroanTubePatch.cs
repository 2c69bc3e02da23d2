/*
 * Hooks the groan tube's activation so that whoever holds it is passed to the annoying-people
 * teleport logic.
 */
using System.Linq;
using System.Reflection;
using GroanTubeScrap;
using HarmonyLib;

namespace RealBackroomsPatch;

[HarmonyPatch]
public class GroanTubePatch
{
    /// <summary>
    /// Searches Loader's assembly for the first type whose name contains GroanTubeItem, then that
    /// type's first method containing ItemActivate. It returns null when no type matches.
    /// </summary>
    public static MethodBase TargetMethod()
    {
        var type = AccessTools.GetTypesFromAssembly(typeof(Loader).Assembly)
            .FirstOrDefault(assemblyType => assemblyType.Name.Contains("GroanTubeItem"));
        return type == null ? null : AccessTools.FirstMethod(type, method => method.Name.Contains("ItemActivate"));
    }

    public static void Prefix(NoisemakerProp __instance)
    {
        if (!__instance.isHeld) {
            Plugin.WarningLog("Groan Tube not held!");
            return;
        }
        Patches.TeleportForAnnoyingPeople(__instance.playerHeldBy);
    }
}
