/*
 * Serves as the BepInEx entry point. Awake binds every setting to a static ConfigEntry field that
 * the other classes read, updates older bag values once, and builds the blacklist. It then creates
 * a hidden, persistent object carrying the StashNet and StashRunner components. The Cfg fields are
 * null until Awake has run, so nothing may read them earlier. The blacklist is held as a set of
 * cleaned, lowercase names, and the same Clean is applied to valuable names before lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace StashAndDash;

[BepInPlugin(GUID, NAME, VERSION)]
public class Plugin : BaseUnityPlugin
{
    public const string GUID = "Norletia.StashAndDash";
    public const string NAME = "Stash & Dash";
    public const string VERSION = "1.0.1";

    internal static ManualLogSource Log;

    internal static ConfigEntry<KeyCode> CfgStoreKey, CfgDropKey, CfgInfoKey;
    internal static ConfigEntry<int> CfgBaseSlots, CfgSlotsPerStrength, CfgMaxSlots;
    internal static ConfigEntry<int> CfgCostTiny, CfgCostSmall, CfgCostMedium, CfgCostBig;
    internal static ConfigEntry<int> CfgStartBags, CfgBagEvery, CfgMaxBags;
    internal static ConfigEntry<string> CfgBlacklist;
    internal static ConfigEntry<bool> CfgHudAlways;
    internal static ConfigEntry<int> CfgHudOffset;
    internal static ConfigEntry<float> CfgHudScale;
    internal static ConfigEntry<float> CfgVolume;
    internal static ConfigEntry<string> CfgLanguage;

    private void Awake()
    {
        Log = Logger;

        CfgStoreKey = Config.Bind("Keys", "StashKey", KeyCode.B, "Puts the valuable you are holding into your stash.");
        CfgDropKey = Config.Bind("Keys", "DropKey", KeyCode.M, "Drops everything in your stash as one money bag, in front of you.");
        CfgInfoKey = Config.Bind("Keys", "InfoKey", KeyCode.F3, "Shows the help and your stash details for a few seconds.");

        // AcceptableValueRange makes BepInEx clamp stored values into range, so BaseSlots always
        // reads 1 to 20.
        CfgBaseSlots = Config.Bind("Stash", "BaseSlots", 2,
            new ConfigDescription("Slots in your stash without any upgrade.", new AcceptableValueRange<int>(1, 20)));
        CfgSlotsPerStrength = Config.Bind("Stash", "SlotsPerStrengthUpgrade", 1,
            new ConfigDescription("Extra slots for each Strength upgrade you bought.", new AcceptableValueRange<int>(0, 5)));
        CfgMaxSlots = Config.Bind("Stash", "MaxSlots", 10,
            new ConfigDescription("The stash never grows past this.", new AcceptableValueRange<int>(1, 40)));
        CfgCostTiny = Config.Bind("Stash", "SlotsTiny", 1,
            new ConfigDescription("Slots used by a tiny valuable. 0 = it can't be stashed.", new AcceptableValueRange<int>(0, 10)));
        CfgCostSmall = Config.Bind("Stash", "SlotsSmall", 1,
            new ConfigDescription("Slots used by a small valuable. 0 = it can't be stashed.", new AcceptableValueRange<int>(0, 10)));
        CfgCostMedium = Config.Bind("Stash", "SlotsMedium", 2,
            new ConfigDescription("Slots used by a medium valuable. 0 = it can't be stashed.", new AcceptableValueRange<int>(0, 10)));
        CfgCostBig = Config.Bind("Stash", "SlotsBig", 3,
            new ConfigDescription("Slots used by a big valuable. 0 = it can't be stashed. Wide and tall valuables never fit.", new AcceptableValueRange<int>(0, 10)));

        CfgStartBags = Config.Bind("Bags (host)", "BagsPerLevel", 2,
            new ConfigDescription("Money bags each player may drop per level at the start of a run. The host's value is used.", new AcceptableValueRange<int>(1, 20)));
        CfgBagEvery = Config.Bind("Bags (host)", "ExtraBagEveryLevels", 1,
            new ConfigDescription("One more bag per level every this many completed levels. 0 = never.", new AcceptableValueRange<int>(0, 10)));
        CfgMaxBags = Config.Bind("Bags (host)", "MaxBagsPerLevel", 6,
            new ConfigDescription("Bags per level never go past this.", new AcceptableValueRange<int>(1, 20)));
        CfgBlacklist = Config.Bind("Bags (host)", "Blacklist", "",
            "Valuables that can't be stashed, separated by commas, by name as the game spells it without \"Valuable\" (e.g. Music Box, Scream Doll, Wizard Time Glass). The host's list is used.");

        CfgHudAlways = Config.Bind("HUD", "AlwaysShow", false,
            "Always show the stash line. Off: only while your stash holds something or you hold a valuable.");
        CfgHudOffset = Config.Bind("HUD", "OffsetDown", 0,
            new ConfigDescription("Moves the stash line down by this many pixels.", new AcceptableValueRange<int>(0, 400)));
        CfgHudScale = Config.Bind("HUD", "TextScale", 1f,
            new ConfigDescription("Size of the stash line (1 = normal).", new AcceptableValueRange<float>(0.5f, 3f)));
        CfgVolume = Config.Bind("Sound", "Volume", 0.8f,
            new ConfigDescription("Volume of the stash sounds.", new AcceptableValueRange<float>(0f, 1f)));
        CfgLanguage = Config.Bind("Language", "Language", "auto",
            "auto, en or fr. auto follows your system language.");

        // Older settings get the newer bag defaults once.
        var ver = Config.Bind("Internal", "ConfigVersion", 1, "Don't change: used to update old settings.");
        // ConfigVersion defaults to 1, so this also runs once on a fresh file; only the exact
        // values 3 and 2 are replaced, any other choice is kept, and writing 2 stops it from
        // running again.
        if (ver.Value < 2)
        {
            if (CfgStartBags.Value == 3) CfgStartBags.Value = 2;
            if (CfgBagEvery.Value == 2) CfgBagEvery.Value = 1;
            ver.Value = 2;
        }

        ParseBlacklist();
        // Rebuilds the set whenever the setting changes at runtime, with no restart needed.
        CfgBlacklist.SettingChanged += (_, _) => ParseBlacklist();

        // Both components share one hidden object that is kept across scene loads.
        var go = new GameObject("StashAndDash");
        go.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(go);
        go.AddComponent<StashNet>();
        go.AddComponent<StashRunner>();

        Log.LogInfo($"{NAME} {VERSION} loaded");
    }

    /// <summary>
    /// ParseBlacklist replaces this set as a whole rather than editing it, so readers never see a
    /// half-built set.
    /// </summary>
    private static HashSet<string> blacklist = new();

    private static void ParseBlacklist()
    {
        // Splits on commas or semicolons, cleans and lowercases each name, and drops names that
        // are empty after cleaning: "Valuable Music Box(Clone); scream doll" gives "music box" and
        // "scream doll".
        blacklist = new HashSet<string>(CfgBlacklist.Value
            .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(n => Clean(n).ToLowerInvariant()).Where(n => n.Length > 0));
    }

    /// <summary>
    /// Expects a name already passed through Clean; lowercasing both sides makes the match
    /// case-insensitive.
    /// </summary>
    internal static bool Blacklisted(string cleanName) => blacklist.Contains(cleanName.ToLowerInvariant());

    internal static string Clean(string n)
    {
        // Null becomes empty, and "(Clone)" is removed wherever it appears.
        n = (n ?? "").Replace("(Clone)", "").Trim();
        // The prefix is removed only with its trailing space, in any case; 9 is its length, so
        // "valuable Scream Doll(Clone)" gives "Scream Doll".
        if (n.StartsWith("Valuable ", StringComparison.OrdinalIgnoreCase)) n = n.Substring(9);
        return n.Trim();
    }
}
