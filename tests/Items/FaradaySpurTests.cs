/*
 * Checks that the Faraday Spur fix reshapes the item's charge bonuses, discharge damage, discharge
 * radius, tag and chest table as the settings say, and that turning the fix off gives back the
 * game's own values. Charged builds a holder at full charge and reads the stats and discharge
 * values that recalculation leaves on it. InTable looks the item up in a named drop table. Each
 * Set scope is disposed before the assertions that follow it, and those assertions expect the
 * values from before the scope.
 */
using ItemQualities;
using RoR2;
using RoR2.Items;
using StackFix.Settings;
using Xunit;
using static StackFix.Tests.Host;

namespace StackFix.Tests.Items;

public class FaradaySpurTests
{
    private static readonly ItemDef Spur = DLC3Content.Items.JumpDamageStrike;

    /// <summary>
    /// xUnit builds a new instance for every test, so Start runs before each one.
    /// </summary>
    public FaradaySpurTests() => Start();

    /// <summary>A body holding the spurs at full charge, its stats recalculated and a discharge set off.</summary>
    private static JumpDamageStrikeBodyBehavior Charged(int stacks)
    {
        // The behaviour comes from the spawned body, so the body must hold at least one spur for
        // GetComponent to find it.
        var spur = CharacterBody.Spawn(Spur, stacks).GetComponent<JumpDamageStrikeBodyBehavior>();
        // Charge is set before RecalculateStats because the tests expect the bonuses at full
        // charge.
        spur.charge = 100f;
        spur.body.RecalculateStats();
        // DischargeEffects runs last, after the stats are recalculated, and its discharge
        // coefficient is what the tests read.
        spur.DischargeEffects();
        return spur;
    }

    [Fact]
    public void Charge_bonuses_and_discharge_stack_as_configured_and_as_vanilla_when_off()
    {
        // Defaults: movement 70% +30%, jump height 80% +40%, discharge 360% +0% per stack.
        Assert.Equal(0.7f, Charged(1).body.moveSpeedBonusFromCharge, 4);
        JumpDamageStrikeBodyBehavior three = Charged(3);
        // The movement bonus grows by 0.3 for each spur after the first: 0.7 + 0.3 × 2 = 1.3.
        Assert.Equal(1.3f, three.body.moveSpeedBonusFromCharge, 4);
        // The jump bonus grows by 0.4 for each spur after the first: 0.8 + 0.4 × 2 = 1.6.
        Assert.Equal(1.6f, three.body.jumpPowerBonusFromCharge, 4);
        // The discharge stack bonus is +0%, so three spurs keep the single-spur 360%.
        Assert.Equal(3.6f, three.dischargeDamageCoefficient, 4);
        Assert.Contains("<style=cIsUtility>+70% <style=cStack>(+30% per stack)</style> movement speed</style>", Description(Spur));
        // Stats gives movement, jump, discharge and radius in that order, with 47.3 as the
        // three-spur radius. Each value is rounded to four places so float error cannot fail the
        // comparison.
        Assert.Equal([1.3f, 1.6f, 3.6f, 47.3f], Stats(Spur, 3)!.Select(v => MathF.Round(v, 4)));
        // At the Rare tier the quality text carries the same movement wording as the plain
        // description.
        Assert.Contains("<style=cIsUtility>+70% <style=cStack>(+30% per stack)</style> movement speed</style>", QualityDescription(Spur, QualityTier.Rare));

        using (Set(ModSettings.FaradaySpurFixEnabled, false))
        {
            three = Charged(3);
            // With the fix off the same three spurs give the game's own values, and Stats returns
            // null.
            Assert.Equal(1.6f, three.body.moveSpeedBonusFromCharge, 4);
            Assert.Equal(2f, three.body.jumpPowerBonusFromCharge, 4);
            Assert.Equal(9.6f, three.dischargeDamageCoefficient, 4);
            Assert.Null(Stats(Spur, 3));
        }
    }

    [Fact]
    public void Category_swaps_the_tag_and_moves_the_item_between_chest_tables()
    {
        // Single throws if no table or several tables share the name, so a renamed table fails the
        // test instead of reading false.
        static bool InTable(string name) => PickupDropTable.instances.Single(t => t.name == name).items.Contains(Spur);

        // Default Utility: tagged and dropped as a utility item.
        Assert.Equal([ItemTag.Utility], Spur.tags);
        // Under the default the item sits in exactly one of the two chest tables.
        Assert.True(InTable("dtChestUtility"));
        Assert.False(InTable("dtChestDamage"));

        // Changing the category changes the tag and the table membership together while the scope
        // is open.
        using (Set(ModSettings.FaradaySpurSelectedCategory, ModSettings.FaradaySpurCategory.Damage))
        {
            Assert.Equal([ItemTag.Damage], Spur.tags);
            Assert.True(InTable("dtChestDamage"));
            Assert.False(InTable("dtChestUtility"));
        }

        using (Set(ModSettings.FaradaySpurFixEnabled, false))
        {
            // Vanilla Damage whatever the setting.
            Assert.Equal([ItemTag.Damage], Spur.tags);
            Assert.True(InTable("dtChestDamage"));
            Assert.False(InTable("dtChestUtility"));
        }

        // Leaving the fix-off scope restores the Utility tag and table.
        Assert.Equal([ItemTag.Utility], Spur.tags);
        Assert.True(InTable("dtChestUtility"));

        using (Set(ModSettings.Enabled, false))
        {
            // Enable Mod off during the run: the vanilla Damage tag and table again.
            Assert.Equal([ItemTag.Damage], Spur.tags);
            Assert.True(InTable("dtChestDamage"));
            Assert.False(InTable("dtChestUtility"));
        }

        // Turning Enable Mod back on puts the item in the utility table again.
        Assert.True(InTable("dtChestUtility"));
    }

    [Fact]
    public void Discharge_radius_grows_from_the_written_start_size_and_is_vanilla_when_off()
    {
        // Radius = start + charge / 100 × (27.3 + stackDistance × (stack − 1)), start = base − 32.3 + 5.
        // Defaults: start 5; full charge 32.3 at one spur, 47.3 at three.
        Assert.Equal(5f, JumpDamageStrikeBodyBehavior.auraRadiusStartSize, 4);
        // One spur at full charge: 5 + 27.3 = 32.3.
        Assert.Equal(32.3f, Charged(1).GetRadius(), 4);
        // Three spurs: 5 + 27.3 + 7.5 × 2 = 47.3, so the default stack distance is 7.5.
        Assert.Equal(47.3f, Charged(3).GetRadius(), 4);

        // A base of 40 moves the start to 40 − 32.3 + 5 = 12.7, and three spurs then reach 12.7 +
        // 27.3 + 5 × 2 = 50.
        using (Set(ModSettings.FaradaySpurDistanceBase, 40f))
        using (Set(ModSettings.FaradaySpurDistanceStack, 5f))
        {
            // Start 12.7; full charge 40 at one spur, 50 at three.
            Assert.Equal(40f, Charged(1).GetRadius(), 4);
            JumpDamageStrikeBodyBehavior three = Charged(3);
            Assert.Equal(50f, three.GetRadius(), 4);
            // At zero charge only the start size is left, so the radius equals the start of 12.7.
            three.charge = 0f;
            Assert.Equal(12.7f, three.GetRadius(), 4);

            // The distance settings are still set, but turning the fix off puts the shared static
            // start size back to 5.
            using (Set(ModSettings.FaradaySpurFixEnabled, false))
            {
                // Vanilla start 5; full charge, three spurs: 5 + 27.3 + 15 = 47.3.
                Assert.Equal(5f, JumpDamageStrikeBodyBehavior.auraRadiusStartSize, 4);
                Assert.Equal(47.3f, Charged(3).GetRadius(), 4);
            }

            // Leaving the inner scope writes 12.7 into the static again, so each apply rewrites it
            // from the current settings.
            Assert.Equal(12.7f, JumpDamageStrikeBodyBehavior.auraRadiusStartSize, 4);
        }

        // Once every scope is closed the start size is back to its default of 5.
        Assert.Equal(5f, JumpDamageStrikeBodyBehavior.auraRadiusStartSize, 4);
    }
}
