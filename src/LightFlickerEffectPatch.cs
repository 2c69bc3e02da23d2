/*
 * After each LightFlickerEffect starts, replaces its smoothing, minimum intensity and maximum
 * intensity with the configured values.
 */
using HarmonyLib;

namespace RealBackroomsPatch;

[HarmonyPatch(typeof(LightFlickerEffect))]
public static class LightFlickerEffectPatch
{
    [HarmonyPatch("Start")]
    [HarmonyPostfix]
    private static void StartPostfix(LightFlickerEffect __instance)
    {
        __instance.smoothing = Plugin.backroomsConfig.LightFlickerSmoothing.Value;
        __instance.minIntensity = Plugin.backroomsConfig.LightFlickerMinIntensity.Value;
        __instance.maxIntensity = Plugin.backroomsConfig.LightFlickerMaxIntensity.Value;
    }
}
