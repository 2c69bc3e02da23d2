// Stand-in for the LCSoundTool mod, not the mod itself: the table of the game's clips now replaced, by name.
using System.Collections.Generic;
using UnityEngine;

namespace LCSoundTool
{
    public static class SoundTool
    {
        public static readonly Dictionary<string, AudioClip> replacedClips = new();

        public static void ReplaceAudioClip(string originalName, AudioClip newClip) => replacedClips[originalName] = newClip;

        public static void RestoreAudioClip(string name) => replacedClips.Remove(name);
    }
}
