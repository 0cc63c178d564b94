/*
 * Checks that the Luminous Shot fix sets the charge count, strike damage and Secondary cooldown
 * cut as configured, and that the game's own numbers return when the fix is off. Holder
 * recalculates a body's stats and adds one primary-damage stack, then the tests read its charge
 * cap and cooldown scale. StrikeDamage sends a hit from a holder through a fresh event manager and
 * reads back the lightning strike coefficient it stored. The second test runs all three cooldown
 * stacking types and then the floor on the factor.
 */
using ItemQualities;
using RoR2;
using StackFix.Settings;
using UnityEngine;
using Xunit;
using static StackFix.Tests.Host;

namespace StackFix.Tests.Items;

public class LuminousShotTests
{
    private static readonly ItemDef Shot = DLC2Content.Items.IncreasePrimaryDamage;

    public LuminousShotTests() => Start();

    /// <summary>A body holding the item after its stats are recalculated and its Secondary skill used once.</summary>
    private static CharacterBody Holder(int stacks)
    {
        CharacterBody body = CharacterBody.Spawn(Shot, stacks);
        body.RecalculateStats();
        body.AddIncreasePrimaryDamageStack();
        return body;
    }

    private static float StrikeDamage(int stacks)
    {
        // Each call gets a fresh manager, so no coefficient from an earlier hit can be read.
        var events = new GameObject("Events").AddComponent<GlobalEventManager>();
        events.ProcessHitEnemy(new DamageInfo { attacker = CharacterBody.Spawn(Shot, stacks) }, new GameObject("Victim"));
        return events.lightningStrikeDamageCoefficient;
    }

    [Fact]
    public void Charges_damage_and_cooldown_stack_as_configured_and_as_vanilla_when_off()
    {
        // Defaults: charges 3 +1, damage 140% +60%, cooldown cut 10% reciprocal +0%.
        Assert.Equal(3, Holder(1).increasePrimaryDamageMaxStacks);
        CharacterBody three = Holder(3);
        Assert.Equal(5, three.increasePrimaryDamageMaxStacks);
        // With a +0% stack bonus the reciprocal form keeps the 10% cut: 0.9 / (1 + 0 × 2) = 0.9.
        Assert.Equal(0.9f, three.secondaryCooldownScale, 4);
        // Strike damage: 1.4 + 0.6 × 2 = 2.6.
        Assert.Equal(2.6f, StrikeDamage(3), 4);
        // A body without the item gets no cut at all: its scale stays 1.
        Assert.Equal(1f, Holder(0).secondaryCooldownScale, 4);
        Assert.Contains("<style=cIsDamage>140% TOTAL damage</style> <style=cStack>(+60% per stack)</style>", Description(Shot));
        Assert.Contains("<style=cIsUtility>Reduces Secondary skill cooldown by 10%</style>.", Description(Shot));
        // Stats reports the cooldown reduction as the cut, 0.1, and not the 0.9 factor that is
        // applied.
        Assert.Equal([5f, 2.6f, 0.1f, 1f], Stats(Shot, 3)!.Select(v => MathF.Round(v, 4)));
        Assert.Contains("<style=cIsUtility>3 charges</style> <style=cStack>(+1 per stack)</style>", QualityDescription(Shot, QualityTier.Rare));

        using (Set(ModSettings.LuminousShotFixEnabled, false))
        {
            // Vanilla: 4 + n charges, 175% +50%, cooldown × 0.8.
            three = Holder(3);
            // Three stacks under the game's rule: 4 + 3 = 7 charges.
            Assert.Equal(7, three.increasePrimaryDamageMaxStacks);
            Assert.Equal(0.8f, three.secondaryCooldownScale, 4);
            // Strike damage under the game's rule: 1.75 + 0.5 × 2 = 2.75.
            Assert.Equal(2.75f, StrikeDamage(3), 4);
            Assert.Null(Stats(Shot, 3));
        }
    }

    [Fact]
    public void Each_cooldown_stacking_type_gives_its_factor_floored_at_a_tenth()
    {
        using (Set(ModSettings.LuminousShotCooldownReductionBase, 20f))
        using (Set(ModSettings.LuminousShotCooldownReductionStack, 5f))
        {
            // At 3 stacks: linear 1 − (0.2 + 0.05 × 2) = 0.7; reciprocal 0.8 / (1 + 0.05 × 2) = 0.72727;
            // exponential 0.8 × 0.95² = 0.722.
            foreach ((ModSettings.LuminousShotCooldownReductionStacking type, float factor) in new[]
            {
                (ModSettings.LuminousShotCooldownReductionStacking.Linear, 0.7f),
                (ModSettings.LuminousShotCooldownReductionStacking.Reciprocal, 0.72727f),
                (ModSettings.LuminousShotCooldownReductionStacking.Exponential, 0.722f),
            })
            {
                // Only the stacking type changes between rounds, and base and stack stay at 20%
                // and 5%.
                using (Set(ModSettings.LuminousShotCooldownReductionStackType, type))
                {
                    Assert.Equal(factor, Holder(3).secondaryCooldownScale, 4);
                    // Stats index 2 holds the reduction, so it is compared against 1 minus the
                    // factor.
                    Assert.Equal(1f - factor, Stats(Shot, 3)![2], 4);
                }
            }

            // This scope nests inside the outer one, so the 5% stack setting still applies here.
            using (Set(ModSettings.LuminousShotCooldownReductionStackType, ModSettings.LuminousShotCooldownReductionStacking.Linear))
            using (Set(ModSettings.LuminousShotCooldownReductionBase, 30f))
            {
                // 1 − (0.3 + 0.05 × 14) = 0 at 15 stacks, floored to 0.1: a 90% reduction.
                Assert.Equal(0.1f, Holder(15).secondaryCooldownScale, 4);
            }
        }
    }
}
