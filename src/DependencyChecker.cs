/*
 * Reports whether BepInEx loaded a plugin whose GUID matches the GroanTubeScrap mod.
 */
using System.Linq;
using BepInEx.Bootstrap;

namespace RealBackroomsPatch;

public static class DependencyChecker
{
    public static bool IsGroanTubeModInstalled() {
        return Chainloader.PluginInfos.Values.Any(metadata => metadata.Metadata.GUID.Equals("Kittenji.GroanTubeScrap"));
    }
}
