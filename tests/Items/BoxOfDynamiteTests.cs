/*
 * Checks that Box of Dynamite's damage and recharge stack as configured and that its descriptions
 * and Stats agree with the values used in play. Recharge shortening can be exponential (the
 * default), linear or reciprocal, is raised to a minimum, and is left at the game's 10 s for a box
 * with no stacks. Turning the fix off brings back the game's damage stacking and a recharge that
 * ignores stacks. Drop makes a holder see an enemy and runs one fixed update, which throws a
 * dynamite and restarts its recharge timer for the test to read.
 */
using ItemQualities;
using RoR2;
using RoR2.Items;
using Xunit;
using static StackFix.Tests.Host;
using static StackFix.Settings.ModSettings;

namespace StackFix.Tests.Items;

public class BoxOfDynamiteTests
{
    private static readonly ItemDef Dynamite = DLC3Content.Items.DronesDropDynamite;

    public BoxOfDynamiteTests() => Start();

    /// <summary>A holder of the boxes in combat, recharged, dropping a dynamite.</summary>
    private static DroneDynamiteBehaviour Drop(int stacks) => Drop(CharacterBody.Spawn(Dynamite, stacks).GetComponent<DroneDynamiteBehaviour>());

    /// <summary>
    /// Used directly with a box built by hand, as in the no-stack case.
    /// </summary>
    private static DroneDynamiteBehaviour Drop(DroneDynamiteBehaviour box)
    {
        // The box only throws with an enemy near, so this is set before the update.
        box.enemyNearby = true;
        box.FixedUpdate();
        return box;
    }

    [Fact]
    public void Damage_and_recharge_stack_as_configured_and_as_vanilla_when_off()
    {
        // Damage 240% +50% (set); recharge 10 s −10% exponential, at least 0.25 s (defaults).
        using (Set(BoxOfDynamiteDamageStack, 50f))
        {
            DroneDynamiteBehaviour one = Drop(1);
            Assert.Equal(2.4f, one.dynamiteDamageCoefficient, 4);
            // At one stack nothing is cut: 10 × 0.9⁰ = 10 s.
            Assert.Equal(10f, one.rechargeTimer, 4);
            DroneDynamiteBehaviour three = Drop(3);
            Assert.Equal(3.4f, three.dynamiteDamageCoefficient, 4); // 2.4 + 0.5·2
            Assert.Equal(8.1f, three.rechargeTimer, 4); // 10 × 0.9²

            const string Text = "detonate for <style=cIsDamage>240% damage <style=cStack>(+50% per stack)</style></style>";
            Assert.Contains(Text, Description(Dynamite));
            // Stats gives the damage coefficient first and the recharge second; at three stacks
            // that is 3.4 and 8.1 s.
            Assert.Equal([3.4f, 8.1f], Stats(Dynamite, 3)!.Select(v => MathF.Round(v, 4)));
            Assert.Contains(Text, QualityDescription(Dynamite, QualityTier.Rare));

            using (Set(BoxOfDynamiteFixEnabled, false))
            {
                three = Drop(3);
                Assert.Equal(4.1f, three.dynamiteDamageCoefficient, 4); // 2.4 + 0.85·2
                // The game's recharge does not change with stacks, so three boxes still wait 10 s.
                Assert.Equal(10f, three.rechargeTimer, 4);
                Assert.Null(Stats(Dynamite, 3));
            }
        }

        // The cut per stack is a percent off the recharge, written like the other items' cooldown cuts.
        Assert.Contains("Recharges after <style=cIsUtility>10</style> seconds <style=cStack>(-10% per stack, exponential)</style>.", Description(Dynamite));
    }

    [Fact]
    public void Recharge_shortens_linearly_or_reciprocally_when_chosen()
    {
        // 10 s −10% at three stacks: linear 10 × (1 − 0.1·2) = 8; reciprocal 10 / (1 + 0.1·2) = 8.3333.
        foreach (var (type, seconds) in new[] { (BoxOfDynamiteCooldownStacking.Linear, 8f), (BoxOfDynamiteCooldownStacking.Reciprocal, 8.3333f) })
        {
            // Play and Stats must agree under each stacking type.
            using (Set(BoxOfDynamiteCooldownStackType, type))
            {
                Assert.Equal(seconds, Drop(3).rechargeTimer, 4);
                Assert.Equal(seconds, Stats(Dynamite, 3)![1], 4);
            }
        }
    }

    [Fact]
    public void Recharge_stops_at_the_minimum_and_stays_vanilla_for_a_box_of_no_stacks()
    {
        // A 15% linear cut is large enough to drive the recharge below zero at eight stacks.
        using (Set(BoxOfDynamiteCooldownStack, 15f))
        using (Set(BoxOfDynamiteCooldownStackType, BoxOfDynamiteCooldownStacking.Linear))
        using (Set(BoxOfDynamiteCooldownCap, 2.5f))
        {
            // Eight stacks: 10 × (1 − 0.15·7) = −0.5 s, raised to the 2.5 s minimum.
            Assert.Equal(2.5f, Drop(8).rechargeTimer, 4);
            Assert.Equal(2.5f, Stats(Dynamite, 8)![1], 4);

            // No stacks: the game's 10 s, not 10 × (1 + 0.15) = 11.5 s.
            Assert.Equal(10f, Drop(CharacterBody.Spawn().gameObject.AddComponent<DroneDynamiteBehaviour>()).rechargeTimer, 4);
        }
    }
}
