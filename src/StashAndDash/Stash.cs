/*
 * Holds the local player's stash as a static list of entries and works out its total worth, slot
 * use and capacity from the settings and the player's Strength upgrades. Used adds
 * StashNet.PendingSlots, so slots reserved by unfinished requests already count as taken. Refusal
 * runs its checks in order and returns the Lang key of the first one that fails.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace StashAndDash;

// One valuable put in the stash: its item name, worth and slot cost.
internal class Entry
{
    public string Name;
    public int Value;
    public int Cost;
}

internal static class Stash
{
    internal static readonly List<Entry> Items = new();

    internal static int Total => Items.Sum(e => e.Value);
    internal static int Used => Items.Sum(e => e.Cost) + StashNet.PendingSlots;
    /// <summary>
    /// Never drops below 0, even when capacity falls under the slots already used.
    /// </summary>
    internal static int Free => Mathf.Max(0, Capacity() - Used);

    // Strength upgrades of the local player, from the stats record.
    internal static int Strength()
    {
        try
        {
            var stats = StatsManager.instance;
            var ply = PlayerAvatar.instance;
            if (!stats || !ply || stats.playerUpgradeStrength == null) return 0;
            string id = SemiFunc.PlayerGetSteamID(ply);
            // No Steam ID or no record gives 0, and a negative count is treated as 0.
            return id != null && stats.playerUpgradeStrength.TryGetValue(id, out int n) ? Mathf.Max(0, n) : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// For example, base 2 with 3 upgrades at 1 each and max 10 gives 5; 20 upgrades would give 22,
    /// clamped to 10.
    /// </summary>
    internal static int Capacity()
        => Mathf.Clamp(Plugin.CfgBaseSlots.Value + Strength() * Plugin.CfgSlotsPerStrength.Value,
            1, Plugin.CfgMaxSlots.Value);

    internal static int Cost(ValuableVolume.Type t) => t switch
    {
        ValuableVolume.Type.Tiny => Plugin.CfgCostTiny.Value,
        ValuableVolume.Type.Small => Plugin.CfgCostSmall.Value,
        ValuableVolume.Type.Medium => Plugin.CfgCostMedium.Value,
        ValuableVolume.Type.Big => Plugin.CfgCostBig.Value,
        _ => 0,
    };

    // A money bag is a valuable too: it is recognised by its prefab name.
    internal static bool IsBag(ValuableObject vo)
    {
        var a = AssetManager.instance;
        if (!vo || !a) return false;
        string nm = vo.gameObject.name;
        // This is a prefix match, so spawned copies whose names carry a suffix such as "(Clone)"
        // still count.
        foreach (var p in new[] { a.surplusValuableSmall, a.surplusValuableMedium, a.surplusValuableBig })
            if (p && nm.StartsWith(p.name)) return true;
        return false;
    }

    // Why this valuable can't be stashed, or null when it can.
    internal static string Refusal(ValuableObject vo, out int cost)
    {
        cost = 0;
        if (!vo) return "notvaluable";
        if (!SemiFunc.RunIsLevel()) return "notlevel";
        if (IsBag(vo)) return "isbag";
        if (Plugin.Blacklisted(Plugin.Clean(vo.name))) return "blacklisted";
        // Cost is set only from this step on, so after "full" it holds the slots needed; a type
        // set to cost 0, or any other type, is refused as "toobig".
        cost = Cost(vo.volumeType);
        if (cost <= 0) return "toobig";
        if (cost > Free) return "full";
        return null;
    }

    internal static void Clear() => Items.Clear();
}
