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
        foreach (var line in new[] { "[Keys]", "StashKey = B", "DropKey = M", "InfoKey = F3", "[Stash]", "BaseSlots = 2",
                     "SlotsPerStrengthUpgrade = 1", "MaxSlots = 10", "SlotsTiny = 1", "SlotsSmall = 1", "SlotsMedium = 2", "SlotsBig = 3",
                     "[Bags (host)]", "BagsPerLevel = 2", "ExtraBagEveryLevels = 1", "MaxBagsPerLevel = 6", "Blacklist = ",
                     "[HUD]", "AlwaysShow = False", "OffsetDown = 0", "TextScale = 1", "[Sound]", "Volume = 0.8",
                     "[Language]", "Language = auto", "[Internal]", "ConfigVersion = 2",
                     "## Slots in your stash without any upgrade.", "# Acceptable value range: From 1 to 20" })
            Assert.Contains(line + "\n", cfg);
    }
}
