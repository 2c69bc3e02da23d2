/*
 * Plugin entry point: it loads config, applies this assembly's Harmony patches, removes two of the
 * Backrooms mod's prefixes and loads the carpet-step and music clips. Awake sets the static
 * instance first, because every log helper reads it. The Backrooms prefixes are removed only after
 * this plugin's own patches are in place. Clips go into the static CarpetSounds and MusicSounds
 * collections, which Patches reads later.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using Debug = System.Diagnostics.Debug;

namespace RealBackroomsPatch;

[BepInPlugin("ZaldaNix.RealBackroomsPatch", "RealBackroomsPatch", "1.1.0")]
[BepInDependency("Neekhaulas.Backrooms")]
[BepInDependency("evaisa.lethallib")]
[BepInDependency("Kittenji.GroanTubeScrap", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// One clip for each of the game's WoodStep1..4 sounds, which Patches replaces and restores.
    /// </summary>
    public const int CARPET_SOUNDS_SIZE = 4;

    private static Plugin _instance;

    public static BackroomsConfig backroomsConfig;

    /// <summary>
    /// Slots 0 to 3 hold CarpetStep1 to CarpetStep4. A slot stays null if its file fails to load,
    /// so the indices stay aligned.
    /// </summary>
    public static readonly AudioClip[] CarpetSounds = new AudioClip[CARPET_SOUNDS_SIZE];
    /// <summary>
    /// Holds every music clip that loaded, and stays empty if none are found.
    /// </summary>
    public static readonly List<AudioClip> MusicSounds = new();

    private void Awake()
    {
        _instance = this;

        WarningLog("This Mod is my very first Mod and is still work in progress.");

        backroomsConfig = new BackroomsConfig("ZaldaNix.RealBackroomsPatch", Config);

        Harmony harmony = new("ZaldaNix.RealBackroomsPatch");

        InfoLog("Creating patches!");

        harmony.PatchAll(typeof(Patches));
        harmony.PatchAll(typeof(LightFlickerEffectPatch));
        harmony.PatchAll(typeof(DebugPatch));
        harmony.PatchAll(typeof(RpcCollectionLoader));

        // GroanTubePatch is applied only when the optional groan tube mod is detected.
        if (DependencyChecker.IsGroanTubeModInstalled())
            harmony.PatchAll(typeof(GroanTubePatch));

        InfoLog("Unpatching Backrooms Mod!");

        Patches.UnpatchDamagePlayerMethod(harmony);
        Patches.UnpatchKillPlayerMethod(harmony);

        // Every non-public method in this assembly marked with RuntimeInitializeOnLoadMethod is
        // invoked here, with no target and no arguments.
        var types = Assembly.GetExecutingAssembly().GetTypes();

        foreach (var type in types)
        {
            var methods = type.GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            foreach (var method in methods)
            {
                var attributes = method.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false);
                if (attributes.Length > 0) method.Invoke(null, null);
            }
        }

        // LoadAudioClips has no yield before its end, so StartCoroutine runs all the loading to
        // completion inside Awake.
        StartCoroutine(LoadAudioClips());

        Logger.LogInfo("Plugin RealBackroomsPatch is loaded!");
    }

    internal static void DebugLog(string msg)
    {
        _instance.Logger.LogDebug(msg);
    }

    internal static void InfoLog(string msg)
    {
        _instance.Logger.LogInfo(msg);
    }

    internal static void WarningLog(string msg)
    {
        _instance.Logger.LogWarning(msg);
    }

    internal static void ErrorLog(string msg)
    {
        _instance.Logger.LogError(msg);
    }

    private static System.Collections.IEnumerator LoadAudioClips()
    {
        var assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        InfoLog("Loading Carpet Step Sounds...");

        Debug.Assert(assemblyDirectory != null, nameof(assemblyDirectory) + " != null");

        // Each folder has a fallback when missing: sounds falls back to the assembly folder, and
        // so do CarpetSound and Music, not to sounds.
        var audioPath = Path.Combine(assemblyDirectory, "sounds");
        audioPath = Directory.Exists(audioPath)
            ? audioPath
            : assemblyDirectory;

        var carpetAudioPath = Path.Combine(audioPath, "CarpetSound");
        carpetAudioPath = Directory.Exists(carpetAudioPath)
            ? carpetAudioPath
            : assemblyDirectory;

        for (var i = 1; i <= CARPET_SOUNDS_SIZE; i++)
        {
            var carpetAudioClip =
                LoadAudioClipFromFile(new System.Uri(Path.Combine(carpetAudioPath, $"CarpetStep{i}.wav")),
                    $"CarpetStep{i}");
            CarpetSounds[i - 1] = carpetAudioClip;
            if (carpetAudioClip == null) continue;

            InfoLog($"Loaded clip '{carpetAudioClip.name}'!");
        }

        InfoLog("Loading Music...");

        var musicAudioPath = Path.Combine(audioPath, "Music");
        musicAudioPath = Directory.Exists(musicAudioPath)
            ? musicAudioPath
            : assemblyDirectory;

        foreach (var file in Directory.EnumerateFiles(musicAudioPath))
        {
            var fileName = Path.GetFileName(file);

            // Only files whose names start with "music" and end with ".wav", in any case, are
            // loaded. Slicing off four characters drops the extension, e.g. Music1.wav becomes
            // Music1.
            if (!fileName.ToLower().EndsWith(".wav")) continue;
            if (!fileName.ToLower().StartsWith("music")) continue;

            var musicAudioClip = LoadAudioClipFromFile(new System.Uri(file), fileName[..^4]);
            if (musicAudioClip == null) continue;
            MusicSounds.Add(musicAudioClip);
            InfoLog($"Loaded clip '{musicAudioClip.name}'!");
        }

        yield break;
    }

    private static AudioClip LoadAudioClipFromFile(System.Uri filePath, string name)
    {
        // Blocks the calling thread, polling every 100 ms until the request finishes. A failed
        // load is logged and returns null; a loaded clip gets the name passed in.
        using var www = UnityWebRequestMultimedia.GetAudioClip(filePath, AudioType.WAV);

        var operation = www.SendWebRequest();
        while (!operation.isDone) System.Threading.Thread.Sleep(100);

        if (www.result != UnityWebRequest.Result.Success)
        {
            ErrorLog("Failed to load AudioClip: " + www.error);
            return null;
        }

        var audioClip = DownloadHandlerAudioClip.GetContent(www);
        audioClip.name = name;
        return audioClip;
    }
}
