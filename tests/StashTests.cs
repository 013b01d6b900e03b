/*
 * Checks the stash rules through key presses: B puts the held valuable in, M turns the whole stash
 * into one money bag, and a new level or death empties it. Capacity is counted in slots, 2 by
 * default, and each valuable costs slots by its volume type. Money bags per player are counted per
 * level and can grow with completed levels. Game.Said drains the collected sound and focus
 * messages, so it is also called to discard output before the step under check.
 */
using System.Linq;
using StashAndDash;
using UnityEngine;
using Xunit;
using Type = ValuableVolume.Type;

public class StashTests
{
    [Fact]
    public void StashKeyPutsTheHeldValuableInTheStash()
    {
        Game.Start();
        Game.Level();
        var vase = Game.Valuable("Vase", Type.Small, 1200);
        Game.Said();
        Game.Store(vase);
        string said = Game.Said();
        Assert.Contains("[sound] stash_store", said);
        Assert.Contains("[focus] STASHED: Vase  +$1,200", said);
        var entry = Assert.Single(Stash.Items);
        Assert.Equal(("Vase", 1200, 1), (entry.Name, entry.Value, entry.Cost));
        // A Unity object compares false once destroyed, so this shows the Vase was removed from
        // the level.
        Assert.False(vase);
        Assert.Equal("STASH 1/2   $1,200   BAGS 2", Game.HudText);
    }

    [Fact]
    public void StashKeyRefusalsSayWhyAndKeepTheValuable()
    {
        // SlotsTiny = 0 makes Tiny items never fit, and the blacklist refuses the Scream Doll by
        // name.
        Game.Start("[Stash]\nSlotsTiny = 0\n[Bags (host)]\nBlacklist = Scream Doll\n");
        void Refused(string message)
        {
            string said = Game.Said();
            Assert.Contains("[sound] stash_deny", said);
            Assert.Contains("[focus] " + message + "\n", said);
        }
        Game.Press(KeyCode.B);
        Refused("The stash only works in a level");
        Game.Level();
        Game.Press(KeyCode.B);
        Refused("Hold a valuable to stash it");
        PhysGrabber.instance.grabbed = true;
        // A grabbed object with no ValuableObject is the "only valuables" case.
        PhysGrabber.instance.grabbedPhysGrabObject = new GameObject("Crate", typeof(PhysGrabObject)).GetComponent<PhysGrabObject>();
        Game.Press(KeyCode.B);
        Refused("Only valuables go in the stash");

        var bag = Object.Instantiate(AssetManager.instance.surplusValuableSmall, Vector3.zero, Quaternion.identity).GetComponent<ValuableObject>();
        // Each case must be refused with its reason: a money bag can't be restashed, Tiny, Wide
        // and Tall fail on size, the Big piano needs 3 slots with 2 free, and the vase at z 8.5 is
        // out of reach.
        foreach (var (valuable, message) in new[]
                 {
                     (bag, "Already a money bag: carry it to extraction"),
                     (Game.Valuable("Scream Doll"), "This one stays out of the stash"),
                     (Game.Valuable("Ring", Type.Tiny), "Too bulky for the stash"),
                     (Game.Valuable("Sofa", Type.Wide), "Too bulky for the stash"),
                     (Game.Valuable("Lamp", Type.Tall), "Too bulky for the stash"),
                     (Game.Valuable("Piano", Type.Big), "Stash full: 3 slots needed, 2 free"),
                     (Game.Valuable("Far Vase", Type.Small, z: 8.5f), "Too far away"),
                 })
        {
            Game.Store(valuable);
            Refused(message);
            // A frame passes before the check so that a valuable destroyed late would be caught.
            Game.Frames();
            Assert.True(valuable);
        }
        Assert.Empty(Stash.Items);
    }

    [Fact]
    public void CapacityIsBaseSlotsPlusStrengthUpgradesUpToMaxSlots()
    {
        Game.Start("[Stash]\nSlotsPerStrengthUpgrade = 2\nMaxSlots = 7\n");
        Game.Level();
        var clock = Game.Valuable("Clock", Type.Big);
        Game.Store(clock);
        Assert.Contains("Stash full: 3 slots needed, 2 free", Game.Said());
        var strength = StatsManager.instance.playerUpgradeStrength;
        // Strength is read per steamID; one upgrade gives 2 + 1 × 2 = 4 slots, enough for the
        // 3-slot clock.
        strength[PlayerAvatar.instance.steamID] = 1;
        Game.Store(clock);
        Assert.Contains("STASHED: Clock", Game.Said());
        Assert.Equal(4, Stash.Capacity());
        // Three upgrades would give 2 + 6 = 8, capped by MaxSlots at 7.
        strength[PlayerAvatar.instance.steamID] = 3;
        Assert.Equal(7, Stash.Capacity());
        // A negative upgrade count falls back to the base 2 rather than below it.
        strength[PlayerAvatar.instance.steamID] = -2;
        Assert.Equal(2, Stash.Capacity());
        // The clock still holds 3 slots against a capacity of 2, yet Free reports 0, not -1.
        Assert.Equal(0, Stash.Free);
    }

    [Fact]
    public void DropKeyTurnsTheStashIntoOneMoneyBagInFrontOfThePlayer()
    {
        Game.Start();
        Game.Level();
        Game.Store(Game.Valuable("Vase", Type.Small, 1200));
        Game.Store(Game.Valuable("Cup", Type.Small, 4200));
        Game.Said();
        Game.Press(KeyCode.M);
        string said = Game.Said();
        Assert.Contains("[sound] stash_drop", said);
        // The bag holds the sum of the stash, 1,200 + 4,200 = 5,400.
        Assert.Contains("[focus] MONEY BAG: $5,400", said);
        var bag = Assert.Single(Game.Valuables);
        // 5,400 is at least 5,000 and under 10,000, so the Medium surplus prefab is used.
        Assert.Equal("Surplus Valuable Medium(Clone)", bag.name);
        Assert.Equal(5400f, bag.dollarValueCurrent);
        // The bag appears one unit ahead of the player on z, and dropping uses up one of the 2
        // bags.
        Assert.Equal(1f, bag.transform.position.z, 3);
        Assert.Empty(Stash.Items);
        Assert.Equal(1, StashNet.BagsLeft);
    }

    [Fact]
    public void BagSizeGoesByTheStashValue()
    {
        // Four bags per level let all three drops below succeed.
        Game.Start("[Bags (host)]\nBagsPerLevel = 4\n");
        Game.Level();
        // The size thresholds are 5,000 for Medium and 10,000 for Big, so 4,999 is still Small.
        foreach (var (value, size) in new[] { (4999, "Small"), (5000, "Medium"), (10000, "Big") })
        {
            Game.Store(Game.Valuable("Gem", Type.Small, value));
            Game.Press(KeyCode.M);
            Assert.Equal($"Surplus Valuable {size}(Clone)", Game.Valuables.Last().name);
        }
    }

    [Fact]
    public void DropKeyRefusesAnEmptyStashAndWhenNoBagIsLeft()
    {
        Game.Start("[Bags (host)]\nBagsPerLevel = 1\n");
        Game.Level();
        // Refusing an empty stash doesn't use a bag, so the single bag is still there for the
        // Vase.
        Game.Press(KeyCode.M);
        Assert.Contains("[focus] Your stash is empty", Game.Said());
        Game.Store(Game.Valuable("Vase"));
        Game.Press(KeyCode.M);
        Game.Store(Game.Valuable("Cup"));
        Game.Said();
        Game.Press(KeyCode.M);
        Assert.Contains("[focus] No money bags left this level", Game.Said());
        // The Cup stays in the stash after the refused drop.
        Assert.Single(Stash.Items);
    }

    [Fact]
    public void BagsPerLevelGrowEveryFewCompletedLevelsUpToTheMax()
    {
        // Each case is config text and the expected bags for 0, 1, 2 … completed levels: with 2
        // base and one extra every 2 levels, levels 2 and 3 reach the max of 3; 0 disables growth;
        // a base of 5 is cut to the max of 3.
        foreach (var (config, bags) in new[]
                 {
                     ("BagsPerLevel = 2\nExtraBagEveryLevels = 2\nMaxBagsPerLevel = 3", new[] { 2, 2, 3, 3 }),
                     ("ExtraBagEveryLevels = 0", new[] { 2, 2, 2 }),
                     ("BagsPerLevel = 5\nMaxBagsPerLevel = 3", new[] { 3, 3 }),
                 })
        {
            // Game.Start resets the game for each case, so the completed count restarts at 0.
            Game.Start("[Internal]\nConfigVersion = 2\n[Bags (host)]\n" + config + "\n");
            for (int completed = 0; completed < bags.Length; completed++)
            {
                Game.Level();
                Assert.Contains($"Host: {bags[completed]} money bags per player this level ({completed} levels completed).", Game.Said());
                Assert.Equal(bags[completed], StashNet.BagsLeft);
            }
        }
    }

    [Fact]
    public void ANewLevelLosesAStashThatWasNotDropped()
    {
        Game.Start();
        Game.Level();
        Game.Store(Game.Valuable("Vase"));
        Game.Press(KeyCode.M);
        Game.Store(Game.Valuable("Gem", Type.Small, 300));
        // Starting another level throws away the undropped 300 and says so.
        Game.Level();
        Assert.Contains("Level over with $300 still stashed: lost.", Game.Said());
        Assert.Empty(Stash.Items);
        // The count is refilled for the new level, 3 after one completed level with the defaults,
        // instead of keeping the 1 left.
        Assert.Equal(3, StashNet.BagsLeft);
    }

    [Fact]
    public void DyingSpillsTheStashAboveTheLastLivingPositionWithoutUsingABag()
    {
        Game.Start();
        Game.Level();
        PlayerAvatar.instance.transform.position = new Vector3(3f, 2f, 0f);
        Game.Store(Game.Valuable("Vase"));
        Game.Said();
        PlayerAvatar.instance.deadSet = true;
        Game.Frames();
        Assert.Contains("[focus] Your stash spilled: a $1,200 bag where you fell", Game.Said());
        var spilled = Assert.Single(Game.Valuables).transform.position;
        // The spilled bag lands 0.8 above the position where the player was standing when they
        // died.
        Assert.Equal((3f, 2.8f, 0f), (spilled.x, (float)System.Math.Round(spilled.y, 3), spilled.z));
        Assert.Empty(Stash.Items);
        // Spilling on death leaves both bags for the level.
        Assert.Equal(2, StashNet.BagsLeft);
    }
}
