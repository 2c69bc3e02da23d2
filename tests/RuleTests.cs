/*
 * Isolates single rules behind the teleport, each varying one setting on the fresh, all-allowed
 * round from the base class: a dead player is never teleported, negative damage has its own
 * switch, each kind of teleport rolls its own chance, and the RPCs reject ids out of range.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace RealBackroomsPatch.Tests;

/// <summary>The rules the jobs rest on: the order of the teleport's checks, the chances, the RPCs' id checks.</summary>
public class RuleTests : HostTests
{
    public RuleTests(HostFixture fixture) : base(fixture) { }

    [Fact]
    public void Requirements_ADeadPlayerStaysAndNegativeDamageFollowsItsOwnSetting()
    {
        Config.ShouldPreventDeathTeleport.Value = true;
        Run("kill 1");
        Config.ShouldPreventDeathTeleport.Value = false;
        // Player 1 died under death prevention, so the horn finds a dead player and does not
        // teleport, even though the setting is back on.
        Run("horn 1");
        Assert.False(InBackrooms(1));

        // Zero damage is not negative, so it still teleports. Only -5, under its own setting, is
        // stopped.
        Run("damage 2 0");
        Assert.True(InBackrooms(2));
        Config.ShouldPreventNegativeDamageTeleport.Value = true;
        Run("damage 3 -5");
        Assert.False(InBackrooms(3));
    }

    [Fact]
    public void Requirements_LethalHitsFollowTheDeathSettingAndNoisemakersIgnoreBoth()
    {
        Config.ShouldPreventDeathTeleport.Value = true;
        Run("damage 1 100");
        Assert.True(Player(1).isPlayerDead && !InBackrooms(1));

        Config.ShouldPreventDamageTeleport.Value = true;
        Run("horn 2");
        Assert.True(InBackrooms(2));
    }

    [Fact]
    public void Chances_EachKindOfTeleportRollsItsOwn()
    {
        // Only the non-lethal chance stays at 100, so just the damage 10 hit teleports.
        Config.TeleportLethalDamageChance.Value = 0;
        Config.TeleportAnnoyingPeopleChance.Value = 0;
        Run("damage 1 10");
        Run("damage 2 100");
        Run("horn 3");
        Assert.True(InBackrooms(1));
        Assert.True(Player(2).isPlayerDead && !InBackrooms(2));
        Assert.False(InBackrooms(3));
    }

    [Fact]
    public void Rpcs_RejectPlayerAndEnemyIdsOutOfRange()
    {
        RpcCollection.Instance.TeleportPlayerToBackroomsServerRpc(-1);
        RpcCollection.Instance.TeleportPlayerToBackroomsServerRpc(4);
        // Player 1 is valid, so this rejection comes from enemy index 0.
        RpcCollection.Instance.SpawnDeadBodyServerRpc(1, Vector3.zero, CauseOfDeath.Unknown, 0, 0);
        Assert.Equal(2, Regex.Count(Log, "Invalid player id in TeleportPlayerToBackroomsServerRpc!"));
        Assert.Contains("Invalid player or enemy id in SpawnDeadBodyServerRpc!", Log);
        Assert.True(Player(1).deadBody == null);

        RpcCollection.Instance.TeleportPlayerToBackroomsServerRpc(3);
        Assert.True(InBackrooms(3));
    }
}
