/*
 * Checks that BepInEx's chainloader loads the plugin into a fresh game and that its settings come
 * out right: defaults written, old bag settings moved once, stored values clamped, and the
 * blacklist parsed and re-read. Game.Start writes any given text as the config file before the
 * chainloader runs, and each test then reads both the plugin's entries and the file on disk.
 */
using System.IO;
using StashAndDash;
using Xunit;

public class LoadTests
{
    [Fact]
    public void BepInExLoadsThePluginAndWritesEverySetting()
    {
        Game.Start();
        Assert.Contains("[Info   : Stash & Dash] Stash & Dash 1.0.1 loaded", Game.Said());
        string cfg = File.ReadAllText(Game.ConfigFile);
        // Each line is matched with its newline, so "Blacklist = " proves an empty default; the
        // last two check that descriptions and ranges are written.
        foreach (var line in new[] { "[Keys]", "StashKey = B", "DropKey = M", "InfoKey = F3", "[Stash]", "BaseSlots = 2",
                     "SlotsPerStrengthUpgrade = 1", "MaxSlots = 10", "SlotsTiny = 1", "SlotsSmall = 1", "SlotsMedium = 2", "SlotsBig = 3",
                     "[Bags (host)]", "BagsPerLevel = 2", "ExtraBagEveryLevels = 1", "MaxBagsPerLevel = 6", "Blacklist = ",
                     "[HUD]", "AlwaysShow = False", "OffsetDown = 0", "TextScale = 1", "[Sound]", "Volume = 0.8",
                     "[Language]", "Language = auto", "[Internal]", "ConfigVersion = 2",
                     "## Slots in your stash without any upgrade.", "# Acceptable value range: From 1 to 20" })
            Assert.Contains(line + "\n", cfg);
    }

    [Fact]
    public void OldSettingsGetTheNewBagDefaultsOnce()
    {
        // A version 1 file holding 3 and 2 ends with 2 and 1, one holding 4 and 3 keeps them, and
        // a version 2 file keeps 3 and 2.
        foreach (var (config, bags, every) in new[]
                 {
                     ("[Internal]\nConfigVersion = 1\n[Bags (host)]\nBagsPerLevel = 3\nExtraBagEveryLevels = 2\n", 2, 1),
                     ("[Internal]\nConfigVersion = 1\n[Bags (host)]\nBagsPerLevel = 4\nExtraBagEveryLevels = 3\n", 4, 3),
                     ("[Internal]\nConfigVersion = 2\n[Bags (host)]\nBagsPerLevel = 3\nExtraBagEveryLevels = 2\n", 3, 2),
                 })
        {
            Game.Start(config);
            Assert.Equal((bags, every), (Plugin.CfgStartBags.Value, Plugin.CfgBagEvery.Value));
            string cfg = File.ReadAllText(Game.ConfigFile);
            Assert.Contains($"BagsPerLevel = {bags}\n", cfg);
            Assert.Contains("ConfigVersion = 2\n", cfg);
        }
    }

    [Fact]
    public void StoredValuesOutOfRangeAreClamped()
    {
        Game.Start("[Stash]\nBaseSlots = 50\nMaxSlots = 0\n[Sound]\nVolume = 2\n");
        // 50 comes down to 20, the top of the range, 0 goes up to 1, and volume 2 becomes 1.
        Assert.Equal((20, 1, 1f), (Plugin.CfgBaseSlots.Value, Plugin.CfgMaxSlots.Value, Plugin.CfgVolume.Value));
        Assert.Contains("BaseSlots = 20\n", File.ReadAllText(Game.ConfigFile));
    }

    [Fact]
    public void BlacklistIsCleanedAndFollowsChangesAtRuntime()
    {
        // The checks expect a clone name to match the bare name, case and spaces to be ignored,
        // and the empty entries to add nothing.
        Game.Start("[Bags (host)]\nBlacklist = Valuable Music Box(Clone); scream doll ,,\n");
        Assert.True(Plugin.Blacklisted("Music Box"));
        Assert.True(Plugin.Blacklisted("SCREAM DOLL"));
        Assert.False(Plugin.Blacklisted("Vase"));
        File.WriteAllText(Game.ConfigFile, File.ReadAllText(Game.ConfigFile).Replace("scream doll ,,", "Vase"));
        // Re-reads the edited file through the loaded plugin's own config, with no restart.
        BepInEx.Bootstrap.Chainloader.PluginInfos[Plugin.GUID].Instance.Config.Reload();
        Assert.True(Plugin.Blacklisted("vase"));
        Assert.False(Plugin.Blacklisted("Scream Doll"));
    }
}
