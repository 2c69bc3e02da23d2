using System;
using System.IO;
using System.Threading;
using BepInEx;
using GameNetcodeStuff;
using RealBackroomsPatch.Example;
using Xunit;

namespace RealBackroomsPatch.Tests;

/// <summary>
/// Loads the plugins once for the whole run, as the example's host does, over a settings file written first: Harmony's
/// patches and the RPC table are process-wide. Everything the plugin logs is kept.
/// </summary>
public sealed class HostFixture
{
    public readonly StringWriter Log = new();
    public readonly string ConfigFile;
    public readonly string LoadLog;
    public readonly Host Host;

    public HostFixture()
    {
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "RealBackroomsPatch.Tests", Guid.NewGuid().ToString());
        ConfigFile = Path.Combine(Paths.ConfigPath, "ZaldaNix.RealBackroomsPatch.cfg");
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(ConfigFile,
            "[Teleport]\nPrevent death teleport = true\nOld key = 1\n[Light Flickering]\nSmoothing = 99\n");
        Console.SetOut(Log);
        // The host's frames block a pool thread while they wait; the immunity's timer must not queue behind it.
        ThreadPool.SetMinThreads(16, 16);
        Host = new Host();
        LoadLog = Log.ToString();
    }
}

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture> { }

/// <summary>A new round for each test, from settings where every teleport is allowed and every chance passes.</summary>
[Collection("host")]
public abstract class HostTests : IDisposable
{
    protected readonly HostFixture Fixture;
    private readonly int _logStart;

    protected HostTests(HostFixture fixture)
    {
        Fixture = fixture;
        Config.ShouldPreventDamageTeleport.Value = false;
        Config.ShouldPreventDeathTeleport.Value = false;
        Config.ShouldPreventNegativeDamageTeleport.Value = false;
        Config.ShouldTeleportAnnoyingPeople.Value = true;
        Config.TeleportLethalDamageChance.Value = 100;
        Config.TeleportNonLethalDamageChance.Value = 100;
        Config.TeleportAnnoyingPeopleChance.Value = 100;
        Config.DropHeldItemsMode.Value = DropHeldItemsMode.DropNothing;
        Config.PreventBackroomsTeleportEnemies.Value = "Flowerman, MaskedPlayer";
        _logStart = fixture.Log.GetStringBuilder().Length;
        Host.StartRound();
    }

    protected Host Host => Fixture.Host;

    protected static BackroomsConfig Config => Plugin.backroomsConfig;

    /// <summary>What was logged since this test's round started.</summary>
    protected string Log => Fixture.Log.ToString()[_logStart..];

    protected PlayerControllerB Player(int id) => Host.Players[id];

    protected bool InBackrooms(int id) => Player(id).GetComponent<Backrooms.BackroomsHelper>().HasBeenInTheBackrooms;

    protected void Run(string line) => Assert.DoesNotContain(Host.Usage, Host.Run(line));

    public void Dispose() => Host.EndRound();
}
