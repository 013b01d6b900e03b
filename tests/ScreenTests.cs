/*
 * Drives the game through the Game and GameStart helpers and checks what the player sees and
 * hears: the HUD line and its layout, the F3 help panel, the reminder near extraction, the four
 * sound tones and their volume, and the message language. Each fact starts a fresh game,
 * optionally with config text, then enters a level before anything in the stash can appear. Frames
 * are advanced between actions so the per-frame HUD and timers can update before assertions read
 * them.
 */
using System.Globalization;
using System.IO;
using StashAndDash;
using UnityEngine;
using Xunit;

public class ScreenTests
{
    [Fact]
    public void HudShowsTheStashAndAPreviewUnderTheEnergyCounter()
    {
        Game.Start();
        Game.Level();
        Assert.Null(Game.HudText);
        // Holding a valuable adds a second HUD line previewing what the stash key would do; the
        // first line reads 0/2 slots and 2 bags with the default config.
        GameStart.Grab(Game.Valuable("Vase"));
        Game.Frames(4);
        Assert.Equal("STASH 0/2   $0   BAGS 2\n[B] stash Vase: $1,200, 1 slot(s)", Game.HudText);
        // With default settings the HUD sits at x 40, y -156 under the energy counter, at a font
        // size of 20.16.
        Assert.Equal((40f, -156f), (Game.Hud.rectTransform.anchoredPosition.x, Game.Hud.rectTransform.anchoredPosition.y));
        Assert.Equal(20.16f, Game.Hud.fontSize, 3);
        GameStart.Grab(Game.Valuable("Sofa", ValuableVolume.Type.Wide));
        Game.Frames(4);
        // A Wide valuable gets the refusal reason in the preview instead of a price and slot
        // count.
        Assert.EndsWith("\nSofa: Too bulky for the stash", Game.HudText);
        // A dead player hides the HUD again, even though the stash line had been shown.
        PlayerAvatar.instance.deadSet = true;
        Game.Frames(4);
        Assert.Null(Game.HudText);
    }

    [Fact]
    public void HudSettingsAndTheHealthCounterWhenThereIsNoEnergyCounter()
    {
        // AlwaysShow keeps the HUD up with nothing held, but only once a level is loaded; the
        // first assert shows it stays hidden before that.
        Game.Start("[HUD]\nAlwaysShow = true\nTextScale = 2\nOffsetDown = 30\n");
        Assert.Null(Game.HudText);
        Game.Level();
        Game.Frames(4);
        Assert.Equal("STASH 0/2   $0   BAGS 2", Game.HudText);
        // TextScale 2 doubles the default 20.16 to 40.32.
        Assert.Equal(40.32f, Game.Hud.fontSize, 3);
        // OffsetDown 30 moves the default y of -156 down to -186.
        Assert.Equal(-186f, Game.Hud.rectTransform.anchoredPosition.y);
        Object.Destroy(EnergyUI.instance.gameObject);
        Game.Frames(4);
        // Without the energy counter the HUD anchors under the health counter instead, 60 higher
        // at -126 with the same 30 offset.
        Assert.Equal(-126f, Game.Hud.rectTransform.anchoredPosition.y);
    }

    [Fact]
    public void InfoKeyShowsTheHelpAndTheItemsForNineSeconds()
    {
        Game.Start();
        Game.Level();
        Game.Store(Game.Valuable("Vase"));
        // F3 replaces the HUD line with a help panel listing slot costs, capacity rules, bags left
        // and every stashed item with its value and cost.
        Game.Press(KeyCode.F3);
        Assert.Contains("Slots: tiny 1, small 1, medium 2, big 3 (0 = never).", Game.HudText);
        Assert.Contains("Your stash: 2 slots (2 + 1 per Strength upgrade, max 10). Bags this level: 2 left.", Game.HudText);
        Assert.EndsWith("In the stash:\n - Vase  $1,200  (1)", Game.HudText);
        // After 176 frames the panel is still up; 8 frames later the normal line returns, showing
        // the stored Vase.
        Game.Frames(176);
        Assert.Contains("STASH & DASH", Game.HudText);
        Game.Frames(8);
        Assert.Equal("STASH 1/2   $1,200   BAGS 2", Game.HudText);
    }

    [Fact]
    public void ReminderRingsNearAnActiveExtractionPointThenWaits25Seconds()
    {
        Game.Start();
        Game.Level();
        // The extraction point sits at z 5, so the player at z -4.5 is 9.5 away and hears nothing,
        // while at z -3, 8 away, the reminder fires.
        GameStart.Extraction(new Vector3(0f, 0f, 5f));
        Game.Frames(20);
        Game.Store(Game.Valuable("Vase"));
        PlayerAvatar.instance.transform.position = new Vector3(0f, 0f, -4.5f);
        Game.Frames(20);
        Assert.DoesNotContain("stash_remind", Game.Said());
        PlayerAvatar.instance.transform.position = new Vector3(0f, 0f, -3f);
        Game.Frames(20);
        string said = Game.Said();
        Assert.Contains("[sound] stash_remind", said);
        // The reminder only rings with a non-empty stash and names its total value.
        Assert.Contains("[focus] Your stash holds $1,200: drop it here [M]", said);
        // Said drains the log, so 470 more frames with no ring show the wait; 40 frames after that
        // it rings again.
        Game.Frames(470);
        Assert.DoesNotContain("stash_remind", Game.Said());
        Game.Frames(40);
        Assert.Contains("stash_remind", Game.Said());
    }

    [Fact]
    public void FourTonesPlayAtTheVolumeAndVolumeZeroOnlySilencesThem()
    {
        Game.Start("[Sound]\nVolume = 0.5\n");
        Game.Level();
        GameStart.Extraction(Vector3.zero);
        // Pressing M on an empty stash plays the deny tone; with the stash filled, being near
        // extraction plays the reminder and the second M plays the drop tone.
        Game.Press(KeyCode.M);
        Game.Store(Game.Valuable("Vase"));
        Game.Frames(10);
        Game.Press(KeyCode.M);
        string said = Game.Said();
        foreach (var tone in new[] { "stash_deny (0.30 s)", "stash_store (0.42 s)", "stash_remind (0.90 s)", "stash_drop (0.55 s)" })
            Assert.Contains($"[sound] {tone} at volume 0.50", said);
        // Rewriting the file and reloading the config changes the volume without a restart; at 0
        // the focus message still shows but no tone is played.
        File.WriteAllText(Game.ConfigFile, File.ReadAllText(Game.ConfigFile).Replace("Volume = 0.5", "Volume = 0"));
        BepInEx.Bootstrap.Chainloader.PluginInfos[Plugin.GUID].Instance.Config.Reload();
        Game.Press(KeyCode.M);
        said = Game.Said();
        Assert.Contains("[focus] Your stash is empty", said);
        Assert.DoesNotContain("[sound]", said);
    }

    [Fact]
    public void MessagesFollowTheLanguageSetting()
    {
        Game.Start("[Language]\nLanguage = fr\n");
        Game.Press(KeyCode.B);
        Assert.Contains("[focus] La planque ne marche que dans un niveau", Game.Said());
    }

    [Fact]
    public void LanguageChoiceSystemLanguageAndFallbacks()
    {
        Game.Start();
        // Each case is setting, UI culture, expected French: the setting is trimmed and
        // case-insensitive, "francais" counts as French, an explicit "en" beats a French culture,
        // and "auto" or null follow CurrentUICulture.
        foreach (var (setting, culture, french) in new[]
                 {
                     (" FR ", "en-US", true), ("francais", "en-US", true), ("en", "fr-FR", false),
                     ("auto", "fr-FR", true), ("auto", "en-US", false), (null, "fr-FR", true),
                 })
        {
            Plugin.CfgLanguage.Value = setting;
            CultureInfo.CurrentUICulture = new CultureInfo(culture);
            Assert.Equal(french ? "Ta planque est vide" : "Your stash is empty", Lang.M("empty"));
        }
        // An unknown key comes back as the key itself.
        Assert.Equal("xyz", Lang.M("xyz"));
        // Money uses comma thousand separators whatever the culture.
        Assert.Equal("1,234,567", Lang.Money(1234567));
    }
}
