// Stand-in for the GroanTube mod (Kittenji.GroanTubeScrap), not the mod itself: its plugin and its noisemaker item.
using System.Runtime.CompilerServices;
using BepInEx;

namespace GroanTubeScrap
{
    [BepInPlugin("Kittenji.GroanTubeScrap", "GroanTubeScrap", "1.0.0")]
    public class Loader : BaseUnityPlugin { }

    public class GroanTubeItem : NoisemakerProp
    {
        /// <summary>Groans; the noisemaker's own activation does not run.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ItemActivate(bool used, bool buttonDown = true) => noiseAudio.Play();
    }
}
