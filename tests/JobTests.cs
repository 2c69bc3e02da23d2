/*
 * Drives each feature of the plugin through the shared host's text commands and direct RPC calls,
 * then checks the players, sounds, settings file and log that result. Every test starts from a
 * fresh round with all teleports allowed and every chance at 100, set by the base class, and
 * changes settings only partway through to show the prevented case. The plugin's static state
 * (clip lists, replaced clips, Harmony patches) lives for the whole run, so a test that changes it
 * puts it back in a finally block. Waits are in frame time, which is what the stubbed AudioSource
 * uses to report isPlaying.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Backrooms;
using GameNetcodeStuff;
using GroanTubeScrap;
using HarmonyLib;
using LCSoundTool;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace RealBackroomsPatch.Tests;

/// <summary>One test a job of ../shared/jobs.md, through the plugin as the example's host joins it.</summary>
public class JobTests : HostTests
{
    public JobTests(HostFixture fixture) : base(fixture) { }

    /// <summary>
    /// A source counts as music when its clip is one of the plugin's loaded music clips, whether or
    /// not it is currently playing.
    /// </summary>
    private static AudioSource[] Music() =>
        Object.FindObjectsOfType<AudioSource>().Where(s => Plugin.MusicSounds.Contains(s.clip)).ToArray();

    private static AudioSource[] PlayingMusic() => Music().Where(s => s.isPlaying).ToArray();

    /// <summary>
    /// Carpet steps mean that each WoodStep1 to WoodStep4 is replaced by the carpet clip at the
    /// same position, index i - 1. A missing replacement gives null, which fails the check.
    /// </summary>
    private static bool StepsAreCarpet() => Enumerable.Range(1, 4)
        .All(i => SoundTool.replacedClips.GetValueOrDefault($"WoodStep{i}") == Plugin.CarpetSounds[i - 1]);

    [Fact]
    public void Load_WarnsWritesSettingsUnpatchesAndLoadsSounds()
    {
        var log = Fixture.LoadLog;
        Assert.Contains("[Warning: RealBackroomsPatch] This Mod is my very first Mod and is still work in progress.", log);
        Assert.Contains("Unpatched DamagePlayer method!", log);
        Assert.Contains("Unpatched KillPlayer method!", log);
        // EndsWith, rather than Contains, shows that the loaded message is the last thing logged
        // while the plugins loaded.
        Assert.EndsWith("Plugin RealBackroomsPatch is loaded!", log.TrimEnd());
        var text = File.ReadAllText(Fixture.ConfigFile);
        Assert.All(new[] { "[Teleport]", "[Chances]", "[Extra]", "[Light Flickering]" }, s => Assert.Contains(s, text));
        // Counts setting lines as those that are not # comments and contain " = ". Twelve of them
        // means every setting was written out, not only the two the fixture supplied.
        Assert.Equal(12, text.Split('\n').Count(line => !line.StartsWith('#') && line.Contains(" = ")));
        Assert.Equal(new[] { "CarpetStep1", "CarpetStep2", "CarpetStep3", "CarpetStep4" }, Plugin.CarpetSounds.Select(c => c.name));
        Assert.Equal(new[] { "Music1" }, Plugin.MusicSounds.Select(c => c.name));
        var tube = Harmony.GetPatchInfo(typeof(GroanTubeItem).GetMethod("ItemActivate"));
        Assert.Contains(tube.Prefixes, p => p.owner == "ZaldaNix.RealBackroomsPatch");
    }

    [Fact]
    public void Load_GoesOnPastASoundThatFailsToLoad()
    {
        // The sound files are looked up next to the plugin's assembly. One carpet step is hidden
        // and a text file posing as music is added, so that both a missing file and a file that is
        // not a WAV occur during a single reload.
        var sounds = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!, "sounds");
        var step = Path.Combine(sounds, "CarpetSound", "CarpetStep2.wav");
        var bad = Path.Combine(sounds, "Music", "music0.wav");
        var (carpet, music) = (Plugin.CarpetSounds.ToArray(), Plugin.MusicSounds.ToList());
        File.Move(step, step + ".off");
        File.WriteAllText(bad, "not a wav");
        try
        {
            var load = (IEnumerator)AccessTools.Method(typeof(Plugin), "LoadAudioClips").Invoke(null, null)!;
            while (load.MoveNext()) { }
            // Slot 1 stays null for the missing CarpetStep2, while slot 3 still holds CarpetStep4,
            // which shows that loading continued past the failure.
            Assert.True(Plugin.CarpetSounds[1] == null && Plugin.CarpetSounds[3].name == "CarpetStep4");
            // The reload appends to a list that already holds Music1. Ending with two Music1
            // entries and nothing for music0.wav shows that the unreadable file was skipped.
            Assert.Equal(new[] { "Music1", "Music1" }, Plugin.MusicSounds.Select(c => c.name));
        }
        finally
        {
            // Restores the files and both static lists, because every later test in the run shares
            // them.
            File.Move(step + ".off", step);
            File.Delete(bad);
            carpet.CopyTo(Plugin.CarpetSounds, 0);
            Plugin.MusicSounds.Clear();
            Plugin.MusicSounds.AddRange(music);
        }
    }

    [Fact]
    public void Settings_FileValuesAreUsedClampedCleanedAndPrintedWhenARoundStarts()
    {
        // The fixture's file said true, so this line in the load log shows the file value was read
        // rather than the default.
        Assert.Contains("ShouldPreventDeathTeleport: True", Fixture.LoadLog);
        var text = File.ReadAllText(Fixture.ConfigFile);
        Assert.Contains("Prevent death teleport = true", text);
        // The fixture wrote 99, so reading back 50 shows the value was clamped when the file was
        // saved. The unknown "Old key" line is dropped.
        Assert.Contains("Smoothing = 50", text);
        Assert.DoesNotContain("Old key", text);
        // Log holds only what this test's round logged, so this proves the settings are printed
        // again when a round starts.
        Assert.Contains("Printing Config:", Log);
    }

    [Fact]
    public void NetworkHandler_IsSpawnedWhenARoundStartsAndDestroyedWhenItEnds()
    {
        var handler = RpcCollection.Instance;
        Assert.True(handler != null && handler.NetworkObject.IsSpawned);
        Host.EndRound();
        // Once destroyed, the stub removes the object from its table, so finding no object under
        // the old id shows EndRound destroyed the handler.
        Assert.Null(Object.FindObjectFromInstanceID(handler.GetInstanceID()));
        Host.StartRound();
        // Uses the engine's equality, which compares references, so a new instance must have been
        // spawned for the new round.
        Assert.True(RpcCollection.Instance != null && RpcCollection.Instance != handler);
    }

    [Fact]
    public void Damage_TeleportsTheLocalPlayerOntoCarpetOrJustHurtsWhenPrevented()
    {
        Run("damage 0 10");
        // Health stays at 100, while the prevented hit below lowers it to 90, which shows the
        // teleport replaced the damage instead of following it.
        Assert.Equal(100, Player(0).health);
        Assert.True(InBackrooms(0));
        Assert.True(StepsAreCarpet());
        Assert.True(Player(0).GetComponent<MusicPlayer>() != null);

        Config.ShouldPreventDamageTeleport.Value = true;
        Run("damage 1 10");
        Assert.Equal(90, Player(1).health);
        Assert.False(InBackrooms(1));
    }

    [Fact]
    public void Kill_TeleportsInsteadOfDyingUnlessPrevented()
    {
        Run("kill 0");
        // Kill and fall reach death by two different commands, and both are checked, with and
        // without the death setting.
        Run("fall 1");
        Assert.True(!Player(0).isPlayerDead && InBackrooms(0));
        Assert.True(!Player(1).isPlayerDead && InBackrooms(1));

        Config.ShouldPreventDeathTeleport.Value = true;
        Run("kill 2");
        Run("fall 3");
        Assert.True(Player(2).isPlayerDead && !InBackrooms(2));
        Assert.True(Player(3).isPlayerDead && !InBackrooms(3));
    }

    [Fact]
    public void Immunity_LastsTwoSecondsAfterATeleport()
    {
        // The teleport starts the immunity. A kill 1.5 s later is blocked, and one at 2.3 s goes
        // through, which places the end of the two-second window between the two.
        Run("damage 1 10");
        Run("wait 1.5");
        Run("kill 1");
        Assert.False(Player(1).isPlayerDead);
        Run("wait 0.8");
        Run("kill 1");
        Assert.True(Player(1).isPlayerDead);
    }

    [Fact]
    public void Annoying_NoisemakersTeleportTheirHolderAndStillSound()
    {
        Run("horn 1");
        Run("groan 2");
        Assert.True(InBackrooms(1) && InBackrooms(2));
        // The holder is teleported, yet the noisemaker's own sound still plays.
        Assert.True(Example.Host.Hold<NoisemakerProp>(Player(1)).noiseAudio.isPlaying);
        Assert.True(Example.Host.Hold<GroanTubeItem>(Player(2)).noiseAudio.isPlaying);

        Config.ShouldTeleportAnnoyingPeople.Value = false;
        Run("horn 3");
        Assert.False(InBackrooms(3));
        Assert.True(Example.Host.Hold<NoisemakerProp>(Player(3)).noiseAudio.isPlaying);

        // No player holds this tube, so activating it only logs the message.
        new GameObject("GroanTube").AddComponent<GroanTubeItem>().ItemActivate(true);
        Assert.Contains("Groan Tube not held!", Log);
    }

    [Fact]
    public void Enemies_OnTheBlacklistStopTheTeleportOthersLetGoFirst()
    {
        Run("damage 1 10 Flowerman");
        Assert.False(InBackrooms(1));

        // Matching ignores case and spaces, because " JES ter" blocks a Jester. Flowerman and
        // MaskedPlayer are now off the list and are checked below.
        Config.PreventBackroomsTeleportEnemies.Value = " JES ter";
        Run("damage 2 10 Jester");
        Assert.False(InBackrooms(2));

        Run("damage 3 10 Flowerman");
        Run("damage 0 10 MaskedPlayer");
        Assert.True(InBackrooms(3) && InBackrooms(0));
        // Skip(2) leaves out the first two spawned enemies, so only those from the later, allowed
        // hits must have let go of their player.
        Assert.All(RoundManager.Instance.SpawnedEnemies.Skip(2),
            enemy => Assert.True(!enemy.inSpecialAnimation && enemy.inSpecialAnimationWithPlayer == null));
        Assert.True(Player(3).inAnimationWithEnemy == null && Player(0).inAnimationWithEnemy == null);
        // The biohazard HUD effect must also be switched off.
        Assert.False(HUDManager.Instance.HUDAnimator.GetBool(Animator.StringToHash("biohazardDamage")));
    }

    /// <summary>
    /// Each row gives a mode, the command that teleports player 1, and whether all item slots end
    /// up empty. On 100 health, damage 100 is lethal and damage 10 is not. For example,
    /// DropAllOnDeath with horn drops nothing, because a noisemaker is not a death.
    /// </summary>
    [Theory]
    [InlineData(DropHeldItemsMode.DropNothing, "kill 1", false)]
    [InlineData(DropHeldItemsMode.DropAll, "damage 1 10", true)]
    [InlineData(DropHeldItemsMode.DropAllOnDeath, "kill 1", true)]
    [InlineData(DropHeldItemsMode.DropAllOnDeath, "horn 1", false)]
    [InlineData(DropHeldItemsMode.DropAllOnAnnoying, "horn 1", true)]
    [InlineData(DropHeldItemsMode.DropAllOnAnnoying, "damage 1 100", false)]
    [InlineData(DropHeldItemsMode.DropAllOnAnnoyingAndDeath, "horn 1", true)]
    [InlineData(DropHeldItemsMode.DropAllOnAnnoyingAndDeath, "damage 1 100", true)]
    [InlineData(DropHeldItemsMode.DropAllOnAnnoyingAndDeath, "damage 1 10", false)]
    public void DroppedItems_FollowTheMode(DropHeldItemsMode mode, string command, bool dropped)
    {
        Config.DropHeldItemsMode.Value = mode;
        Run(command);
        Assert.True(InBackrooms(1));
        Assert.Equal(dropped, Player(1).ItemSlots.All(item => item == null));
    }

    [Fact]
    public void Return_RestoresStepsAndFadesTheMusicOfTheLocalPlayerOnly()
    {
        Run("damage 0 10");
        Run("damage 1 10");
        // Returning player 1, who is not the local player, leaves the carpet steps in place. Only
        // player 0's return restores them.
        Run("return 1");
        Assert.True(StepsAreCarpet());

        Run("wait 1.5");
        // Exactly one music source plays even though two players are in the backrooms.
        var music = Assert.Single(PlayingMusic());
        Run("return 0");
        Assert.Empty(SoundTool.replacedClips);
        Run("wait 0.5");
        // Volume starts at 0.5, so a value between 0.4 and 0.49 half a second after the return
        // shows a gradual fade, not a jump.
        Assert.InRange(music.volume, 0.4f, 0.49f);
        Run("wait 3");
        Assert.True(Player(0).GetComponent<MusicPlayer>() == null);
        Assert.Empty(Music());
    }

    [Fact]
    public void Music_PlaysOneClipAtATimeASecondApart()
    {
        Run("damage 0 10");
        Run("wait 0.5");
        // No music plays at 0.5 s, and one clip plays by 1.5 s, so the first clip starts within
        // that span, at volume 0.5.
        Assert.Empty(PlayingMusic());
        Run("wait 1");
        var first = Assert.Single(PlayingMusic());
        Assert.Equal(0.5f, first.volume);
        // Three seconds later nothing plays, and a second clip starts within the following second.
        Run("wait 3");
        Assert.Empty(PlayingMusic());
        Run("wait 1");
        Assert.Single(PlayingMusic());
    }

    [Fact]
    public void LightFlicker_TheLampTakesTheSettingsAfterItsStart()
    {
        var lamp = Assert.Single(Object.FindObjectsOfType<LightFlickerEffect>());
        // Smoothing is 50, the clamped value of the file's 99, which shows the lamp took the
        // settings after its own Start.
        Assert.Equal((50, 0.2f, 1.5f), (lamp.smoothing, lamp.minIntensity, lamp.maxIntensity));
    }

    [Fact]
    public void DeadBodyRpc_GivesAGrabbableBodyThatAFlowermanCarries()
    {
        // Player 2 is grabbed by a Flowerman, whose enemy index goes into the second call.
        var flowerman = (FlowermanAI)Example.Host.Grab(Player(2), "Flowerman");
        RpcCollection.Instance.SpawnDeadBodyServerRpc(1, Vector3.zero, CauseOfDeath.Gravity, 0, -1);
        RpcCollection.Instance.SpawnDeadBodyServerRpc(2, Vector3.zero, CauseOfDeath.Unknown, 0, flowerman.thisEnemyIndex);
        // Player id 4 is outside the four players (0 to 3), so this call is only logged.
        RpcCollection.Instance.SpawnDeadBodyServerRpc(4, Vector3.zero, CauseOfDeath.Unknown, 0, -1);

        var body = Player(1).deadBody;
        Assert.True(body.canBeGrabbedBackByPlayers);
        Assert.Equal(CauseOfDeath.Gravity, body.causeOfDeath);
        Assert.Equal(1, ((RagdollGrabbableObject)body.grabBodyObject).bodyID.Value);
        // Player 2's body was spawned with the Flowerman's index, so that Flowerman carries it.
        Assert.True(flowerman.bodyBeingCarried == Player(2).deadBody && Player(2).deadBody != null);
        Assert.Contains("Invalid player or enemy id in SpawnDeadBodyServerRpc!", Log);
    }

    [Fact]
    public void KillBox_DeactivatesADeadBodyThatEntersIt()
    {
        var body = new GameObject("PlayerRagdoll").AddComponent<DeadBodyInfo>();
        // The Collider is added to the body's own object, so the kill box sees the dead body
        // entering.
        new GameObject("KillBox").AddComponent<KillBox>().OnTriggerEnter(body.gameObject.AddComponent<Collider>());
        Assert.True(body.deactivated);
    }
}
