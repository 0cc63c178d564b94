/*
 * Checks that the Warped Echo fix sets how much a hit is reduced, how many delayed hits it is
 * split into and how long the recharge takes, for each stacking type. Hit sends 100 damage into a
 * holder's health component and then updates its delayed damage. The tests read the damage kept,
 * the hit count and the recharge time. The last test pushes the settings past their limits to show
 * the floors on damage kept and recharge time.
 */
using ItemQualities;
using RoR2;
using Xunit;
using static StackFix.Tests.Host;
using static StackFix.Settings.ModSettings;

namespace StackFix.Tests.Items;

public class WarpedEchoTests
{
    private static readonly ItemDef Echo = DLC2Content.Items.DelayedDamage;

    public WarpedEchoTests() => Start();

    /// <summary>A holder of the echoes hit for 100 damage, its recharge updated.</summary>
    private static CharacterBody Hit(int stacks)
    {
        CharacterBody body = CharacterBody.Spawn(Echo, stacks);
        // A damage of 100 makes lastDamageTaken read as the percentage of damage kept.
        body.healthComponent.TakeDamageProcess(new DamageInfo { damage = 100f });
        // UpdateDelayedDamage runs after the hit so the recharge time reflects the current stacks.
        body.UpdateDelayedDamage();
        return body;
    }

    [Fact]
    public void Reduction_spread_and_recharge_stack_as_configured_and_as_vanilla_when_off()
    {
        // Reduction 5% +5% hyperbolic, recharge 15 s −2.5% exponential (defaults); spread 3 +2 (set).
        using (Set(WarpedEchoDamageSpreadStack, 2))
        {
            CharacterBody one = Hit(1);
            // One stack keeps 100 × 0.95 = 95, splits into 3 hits and recharges in 15 s.
            Assert.Equal(95f, one.healthComponent.lastDamageTaken, 3);
            Assert.Equal(3, one.healthComponent.delayedDamageHitCount);
            Assert.Equal(15f, one.delayedDamageRechargeTime, 4);
            CharacterBody three = Hit(3);
            Assert.Equal(86.3636f, three.healthComponent.lastDamageTaken, 3); // 100 × 0.95 / (1 + 0.05·2)
            Assert.Equal(7, three.healthComponent.delayedDamageHitCount); // 3 + 2·2
            Assert.Equal(14.2594f, three.delayedDamageRechargeTime, 3); // 15 × 0.975²

            Assert.Contains("by <style=cIsHealing>5%</style> <style=cStack>(+5% per stack, hyperbolic)</style> and", Description(Echo));
            Assert.Contains("into <style=cIsUtility>3 <style=cStack>(+2 per stack)</style> hits</style>", Description(Echo));
            const string Recharge = "every <style=cIsUtility>15s</style> <style=cStack>(-2.5% per stack, exponential)</style>.";
            Assert.Contains(Recharge, Description(Echo));
            // Stats gives the reduction (1 − 0.863636 rounded to 0.1364), the hit count and the
            // recharge in seconds.
            Assert.Equal([0.1364f, 7f, 14.2594f], Stats(Echo, 3)!.Select(v => MathF.Round(v, 4)));
            Assert.Contains(Recharge, QualityDescription(Echo, QualityTier.Rare));

            using (Set(WarpedEchoFixEnabled, false))
            {
                three = Hit(3);
                // The game's reduction is 10% no matter how many stacks.
                Assert.Equal(90f, three.healthComponent.lastDamageTaken, 3);
                Assert.Equal(5, three.healthComponent.delayedDamageHitCount); // 2 + 3
                // The game does not shorten the recharge with stacks.
                Assert.Equal(15f, three.delayedDamageRechargeTime, 4);
                Assert.Null(Stats(Echo, 3));
            }
        }
    }

    [Fact]
    public void Reduction_stacks_linearly_or_exponentially_when_chosen()
    {
        // 5% +5% at three stacks: linear keeps 1 − (0.05 + 0.05·2) = 0.85; exponential keeps 0.95 × 0.95² = 0.857375.
        foreach (var (type, kept) in new[] { (WarpedEchoDamageReductionStacking.Linear, 0.85f), (WarpedEchoDamageReductionStacking.Exponential, 0.857375f) })
        {
            using (Set(WarpedEchoDamageReductionStackType, type))
            {
                // Two decimal places because the expected value is itself a float product.
                Assert.Equal(100f * kept, Hit(3).healthComponent.lastDamageTaken, 2);
                // Stats index 0 holds the reduction, which is 1 minus the share kept.
                Assert.Equal(1f - kept, Stats(Echo, 3)![0], 4);
            }
        }
    }

    [Fact]
    public void Recharge_shortens_linearly_or_reciprocally_when_chosen()
    {
        // 15 s −10% at three stacks: linear 15 × (1 − 0.1·2) = 12; reciprocal 15 / (1 + 0.1·2) = 12.5.
        using (Set(WarpedEchoCooldownStack, 10f))
        {
            foreach (var (type, seconds) in new[] { (WarpedEchoCooldownStacking.Linear, 12f), (WarpedEchoCooldownStacking.Reciprocal, 12.5f) })
            {
                using (Set(WarpedEchoCooldownStackType, type))
                {
                    Assert.Equal(seconds, Hit(3).delayedDamageRechargeTime, 4);
                    // Stats index 2 holds the recharge in seconds, not a fraction.
                    Assert.Equal(seconds, Stats(Echo, 3)![2], 4);
                }
            }
        }
    }

    [Fact]
    public void Damage_kept_and_recharge_stop_at_their_limits()
    {
        using (Set(WarpedEchoDamageReductionBase, 10f))
        using (Set(WarpedEchoDamageReductionStack, 8f))
        using (Set(WarpedEchoDamageReductionStackType, WarpedEchoDamageReductionStacking.Linear))
        using (Set(WarpedEchoCooldownStack, 10f))
        using (Set(WarpedEchoCooldownStackType, WarpedEchoCooldownStacking.Linear))
        {
            // Thirteen stacks: reduction 0.1 + 0.08·12 = 1.06, kept 0; recharge 15 × (1 − 0.1·12) = −3 s, floored at 0.1 s.
            CharacterBody body = Hit(13);
            // A reduction above 1 keeps nothing, so the value does not go negative.
            Assert.Equal(0f, body.healthComponent.lastDamageTaken, 4);
            // The negative recharge time is raised to the 0.1 s floor.
            Assert.Equal(0.1f, body.delayedDamageRechargeTime, 4);
        }
    }
}
