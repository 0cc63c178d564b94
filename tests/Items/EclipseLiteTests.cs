/*
 * Checks that Eclipse Lite's barrier, a percent of maximum health per second of a skill's base
 * cooldown, stacks hyperbolically by default and linearly when chosen, and reverts to the game's
 * stacking when the fix is off. Barrier gives a holder with 100 maximum health a skill of 10 s
 * base cooldown coming off cooldown, then reads the barrier it gained, so the barrier is 1000
 * times the fraction per second. The descriptions and Stats are checked against the same fraction.
 */
using ItemQualities;
using RoR2;
using StackFix.Settings;
using Xunit;
using static StackFix.Tests.Host;

namespace StackFix.Tests.Items;

public class EclipseLiteTests
{
    private static readonly ItemDef Eclipse = DLC3Content.Items.BarrierOnCooldown;

    public EclipseLiteTests() => Start();

    /// <summary>The barrier a body of 100 health holding the item gains when a skill of 10 s base cooldown comes off cooldown.</summary>
    private static float Barrier(int stacks)
    {
        CharacterBody body = CharacterBody.Spawn(Eclipse, stacks);
        // A 10 s cooldown multiplies the per-second fraction by 10.
        body.OnSkillCooldown(10f);
        return body.healthComponent.barrier;
    }

    [Fact]
    public void Barrier_stacks_as_configured_and_as_vanilla_when_off()
    {
        // Defaults: 0.5% +0.5% of max health per second, hyperbolic.
        Assert.Equal(5f, Barrier(1), 3); // 100 × 0.005 × 10
        Assert.Equal(14.85149f, Barrier(3), 3); // 1 − (1 − 0.005) / (1 + 0.005·2) = 0.01485149, × 1000

        const string Text = "for <style=cIsHealing>0.5%</style> <style=cStack>(+0.5% per stack, hyperbolic)</style> of your maximum health";
        Assert.Contains(Text, Description(Eclipse));
        // Stats gives the fraction per second, not the barrier amount.
        Assert.Equal(0.01485149f, Stats(Eclipse, 3)!.Single(), 6);
        Assert.Contains(Text, QualityDescription(Eclipse, QualityTier.Rare));

        using (Set(ModSettings.EclipseLiteFixEnabled, false))
        {
            // The game's values are 1% +0.25% per stack, stacked linearly.
            Assert.Equal(15f, Barrier(3), 3); // 100 × (0.01 + 0.0025·2) × 10
            Assert.Null(Stats(Eclipse, 3));
        }
    }

    [Fact]
    public void Linear_stacking_adds_the_per_stack_barrier_in_full()
    {
        using (Set(ModSettings.EclipseLiteBarrierBase, 1f))
        using (Set(ModSettings.EclipseLiteBarrierStack, 1f))
        using (Set(ModSettings.EclipseLiteBarrierStackType, ModSettings.EclipseLiteBarrierStacking.Linear))
        {
            Assert.Equal(30f, Barrier(3), 3); // 100 × (0.01 + 0.01·2) × 10
            // Three stacks: 1% + 2·1% = 3% per second, shown as 0.03.
            Assert.Equal(0.03f, Stats(Eclipse, 3)!.Single(), 6);
            Assert.Contains("for <style=cIsHealing>1%</style> <style=cStack>(+1% per stack)</style> of", Description(Eclipse));
        }
    }
}
