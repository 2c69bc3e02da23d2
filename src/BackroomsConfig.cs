/*
 * Binds every setting of the patch to a BepInEx config file and exposes the resulting entries to
 * other code through Plugin.backroomsConfig. The constructor binds all entries first, then
 * discards orphaned file entries and saves, and finally logs the teleport and chance values.
 * Binding has to come first. BepInEx gives an entry its saved value only while that key is still
 * held as orphaned when Bind runs, so clearing orphans earlier would reset the bound settings to
 * their defaults. The settings fall into the sections Teleport, Chances, Extra and Light
 * Flickering.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace RealBackroomsPatch;

public class BackroomsConfig
{
    private readonly ConfigFile _configFile;

    public ConfigEntry<DropHeldItemsMode> DropHeldItemsMode { get; private set; }

    public ConfigEntry<bool> ShouldPreventDamageTeleport { get; private set; }

    public ConfigEntry<bool> ShouldPreventDeathTeleport { get; private set; }

    public ConfigEntry<bool> ShouldPreventNegativeDamageTeleport { get; private set; }

    public ConfigEntry<bool> ShouldTeleportAnnoyingPeople { get; private set; }

    public ConfigEntry<int> TeleportAnnoyingPeopleChance { get; private set; }

    public ConfigEntry<int> TeleportLethalDamageChance { get; private set; }

    public ConfigEntry<int> TeleportNonLethalDamageChance { get; private set; }

    public ConfigEntry<string> PreventBackroomsTeleportEnemies { get; private set; }

    public ConfigEntry<int> LightFlickerSmoothing { get; private set; }

    public ConfigEntry<float> LightFlickerMinIntensity { get; private set; }

    public ConfigEntry<float> LightFlickerMaxIntensity { get; private set; }

    /// <summary>
    /// HandleConfig never binds this entry, so it stays null and readers must check for null before
    /// using Value.
    /// </summary>
    [CanBeNull]
    public ConfigEntry<bool> ShouldSpawnDeadBody { get; private set; } = null;

    /// <summary>
    /// Also never bound here, so it is left null.
    /// </summary>
    [CanBeNull]
    public ConfigEntry<bool> ShouldTeleportToAndReplaceDeadBody { get; private set; } = null;

    public BackroomsConfig(string guid, ConfigFile configFile)
    {
        _configFile = configFile;

        HandleConfig();
        // This runs after binding, so only keys that no Bind call claimed are still orphaned and
        // get dropped from the file.
        RemoveOrphans();

        // Only the teleport and chance settings are printed; the light flicker values are not
        // logged.
        Plugin.InfoLog("Printing Config:");
        Plugin.InfoLog(string.Format("DropHeldItemsMode: {0}", DropHeldItemsMode.Value));
        Plugin.InfoLog(string.Format("ShouldPreventDamageTeleport: {0}", ShouldPreventDamageTeleport.Value));
        Plugin.InfoLog(string.Format("ShouldPreventDeathTeleport: {0}", ShouldPreventDeathTeleport.Value));
        Plugin.InfoLog(string.Format("ShouldPreventNegativeDamageTeleport: {0}", ShouldPreventNegativeDamageTeleport.Value));
        Plugin.InfoLog(string.Format("ShouldTeleportAnnoyingPeople: {0}", ShouldTeleportAnnoyingPeople.Value));
        Plugin.InfoLog(string.Format("TeleportAnnoyingPeopleChance: {0}", TeleportAnnoyingPeopleChance.Value));
        Plugin.InfoLog(string.Format("TeleportLethalDamageChance: {0}", TeleportLethalDamageChance.Value));
        Plugin.InfoLog(string.Format("TeleportNonLethalDamageChance: {0}", TeleportNonLethalDamageChance.Value));
        Plugin.InfoLog("PreventBackroomsTeleportEnemies: " + PreventBackroomsTeleportEnemies.Value);
    }

    /// <summary>
    /// Each Bind call takes the stored value for its section and key if the file has one, and
    /// otherwise starts from the given default.
    /// </summary>
    private void HandleConfig()
    {
        Plugin.InfoLog("Handling Config!");

        ShouldPreventDamageTeleport = _configFile.Bind("Teleport", "Prevent damage teleport", true,
            "If true, will prevent the backrooms mod from teleporting players that received damage");
        ShouldPreventDeathTeleport = _configFile.Bind("Teleport", "Prevent death teleport", false,
            "If true, will prevent the backrooms mod from teleporting players that received deadly damage");
        ShouldPreventNegativeDamageTeleport = _configFile.Bind("Teleport", "Prevent negative damage teleport", false,
            "If true, will prevent the backrooms mod from teleporting players that received negative damage (Aka healing)");
        DropHeldItemsMode = _configFile.Bind("Teleport", "Drop held items on teleport",
            RealBackroomsPatch.DropHeldItemsMode.DropNothing,
            "When do you want items to be dropped when teleported into the backrooms?");
        // This is stored as one comma-separated string of internal enemy names, and nothing here
        // splits or checks it.
        PreventBackroomsTeleportEnemies = _configFile.Bind("Teleport", "Prevent backrooms when attacked by enemies",
            "Flowerman, MaskedPlayer",
            "A list of enemies that will not allow you to spawn in the backrooms, if attacked by them (Needs internal name. Example: Flowerman, Jester, ...)");

        // Both chance entries are plain integers with no acceptable range, so any int read from
        // the file is accepted as it is.
        TeleportLethalDamageChance = _configFile.Bind("Chances", "Teleport lethal damage chance", 1,
            "The chance that a person will get teleported into the backrooms with lethal damage (Requires \"Prevent death teleport\" set to \"false\")");
        TeleportNonLethalDamageChance = _configFile.Bind("Chances", "Teleport non-lethal damage chance", 3,
            "The chance that a person will get teleported into the backrooms with non-lethal damage (Requires \"Prevent damage teleport\" set to \"false\")");

        ShouldTeleportAnnoyingPeople = _configFile.Bind("Extra", "Teleport annoying people", false,
            "If true, will teleport annoying people (e.g. People using horns)");
        TeleportAnnoyingPeopleChance = _configFile.Bind("Extra", "Teleport annoying people chance", 10,
            "The chance that annoying people can get teleported");

        // AcceptableValueRange makes BepInEx clamp the value, so a stored Smoothing of 80 becomes
        // 50 and a stored 0 becomes 1.
        LightFlickerSmoothing = _configFile.Bind("Light Flickering", "Smoothing", 25,
            new ConfigDescription("How much to smooth out the randomness; lower values = sparks, higher = lantern",
                new AcceptableValueRange<int>(1, 50), Array.Empty<object>()));
        // The minimum and maximum intensity are each clamped to the range 0 to 2 on their own.
        LightFlickerMinIntensity = _configFile.Bind("Light Flickering", "Min intensity", 0.2f,
            new ConfigDescription("Minimum random light intensity",
                new AcceptableValueRange<float>(0f, 2f), Array.Empty<object>()));
        LightFlickerMaxIntensity = _configFile.Bind("Light Flickering", "Max intensity", 1.5f,
            new ConfigDescription("Maximum random light intensity",
                new AcceptableValueRange<float>(0f, 2f), Array.Empty<object>()));

        Plugin.InfoLog("Handled Config!");
    }

    /// <summary>
    /// Uses reflection to reach the non-public OrphanedEntries property of ConfigFile, which holds
    /// keys read from the file that no Bind call claimed. It empties that property and saves, so
    /// those keys disappear from the file on disk.
    /// </summary>
    private void RemoveOrphans()
    {
        var orphanedEntriesProperty = _configFile.GetType().GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.NonPublic);
        // If the property is not found, the method returns without clearing or saving anything.
        if (orphanedEntriesProperty == null) return;

        // The cast expects exactly this dictionary type; a value of any other type would throw
        // InvalidCastException.
        var orphanedEntries = (Dictionary<ConfigDefinition, string>) orphanedEntriesProperty.GetValue(_configFile, null);
        orphanedEntries.Clear();
        _configFile.Save();
    }
}
