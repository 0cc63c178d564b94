/*
 * Checks Breaching Fin's launch count, damage bonus per launch and cooldown against the configured
 * stacking, along with the descriptions and Stats. Launches hits a fresh character once for 100
 * damage and reads how many launches the hit allows. Damage applies the bonus for a character
 * already launched twice. The cooldown can shorten exponentially (the default), linearly or
 * reciprocally, never goes below 5 s, and stays at the game's 15 s with no fins. Turning the fix
 * off brings back the game's launch stacking, a flat damage bonus and a flat cooldown.
 */
using ItemQualities;
using RoR2;
using Xunit;
using static StackFix.Tests.Host;
using static StackFix.Settings.ModSettings;

namespace StackFix.Tests.Items;

public class BreachingFinTests
{
    private static readonly ItemDef Fin = DLC2Content.Items.KnockBackHitEnemies;

    public BreachingFinTests() => Start();

    /// <summary>How often a holder of the fins may launch the character it hits.</summary>
    private static int Launches(int stacks)
    {
        // The victim carries no items, so only the attacker's fins matter.
        HealthComponent victim = CharacterBody.Spawn().healthComponent;
        victim.TakeDamageProcess(new DamageInfo { damage = 100f, attacker = CharacterBody.Spawn(Fin, stacks) });
        // The hit itself sets how many launches the victim allows.
        return victim.maxJuggles;
    }

    /// <summary>A hit of 100 damage on a character launched twice.</summary>
    private static float Damage(CharacterBody? attacker)
    {
        var hit = new DamageInfo { damage = 100f, attacker = attacker };
        // The attacker is passed again as the holder whose fins set the bonus, and 2 is the number
        // of launches already taken.
        KnockbackFinUtil.ModifyDamageInfo(hit, attacker, 2);
        return hit.damage;
    }

    [Fact]
    public void Launches_damage_and_cooldown_stack_as_configured_and_as_vanilla_when_off()
    {
        // Defaults: launches 1 +1; damage 10% +2% per launch; cooldown 15 s −1% exponential, at least 5 s.
        Assert.Equal(1, Launches(1));
        Assert.Equal(3, Launches(3));
        Assert.Equal(120f, Damage(CharacterBody.Spawn(Fin, 1)), 4); // 100 × (1 + 0.1·2)
        Assert.Equal(128f, Damage(CharacterBody.Spawn(Fin, 3)), 4); // 100 × (1 + (0.1 + 0.02·2)·2)
        // One fin gives no cut: 15 × 0.99⁰ = 15 s.
        Assert.Equal(15f, KnockbackFinUtil.GetCooldown(1), 4);
        Assert.Equal(14.7015f, KnockbackFinUtil.GetCooldown(3), 4); // 15 × 0.99²

        const string Text = "up to <style=cIsUtility>1 times</style> <style=cStack>(+1 per stack)</style>. Launched enemies take increased damage by <style=cIsDamage>10%</style> <style=cStack>(+2% per stack)</style> from all sources per launch. Recharges after <style=cIsUtility>15s</style> <style=cStack>(-1% per stack, exponential)</style>.";
        Assert.Contains(Text, Description(Fin));
        // Stats gives launches, damage per launch and cooldown; at three fins that is 3, 0.14 (10%
        // + 2·2%) and 14.7015 s.
        Assert.Equal([3f, 0.14f, 14.7015f], Stats(Fin, 3)!.Select(v => MathF.Round(v, 4)));
        Assert.Contains(Text, QualityDescription(Fin, QualityTier.Rare));

        using (Set(BreachingFinFixEnabled, false))
        {
            Assert.Equal(4, Launches(3)); // 2 + 1·2
            // The game's bonus per launch does not grow with stacks, so three fins hit like one:
            // 100 × (1 + 0.1·2).
            Assert.Equal(120f, Damage(CharacterBody.Spawn(Fin, 3)), 4);
            // The game's cooldown ignores stacks.
            Assert.Equal(15f, KnockbackFinUtil.GetCooldown(3), 4);
            Assert.Null(Stats(Fin, 3));
        }
    }

    [Fact]
    public void Cooldown_shortens_linearly_or_reciprocally_when_chosen()
    {
        // 15 s −10% at three stacks: linear 15 × (1 − 0.1·2) = 12; reciprocal 15 / (1 + 0.1·2) = 12.5.
        using (Set(BreachingFinCooldownStack, 10f))
        {
            // Each stacking type must give the same cooldown in play and in Stats.
            foreach (var (type, seconds) in new[] { (BreachingFinCooldownStacking.Linear, 12f), (BreachingFinCooldownStacking.Reciprocal, 12.5f) })
            {
                using (Set(BreachingFinCooldownStackType, type))
                {
                    Assert.Equal(seconds, KnockbackFinUtil.GetCooldown(3), 4);
                    // Index 2 is the cooldown.
                    Assert.Equal(seconds, Stats(Fin, 3)![2], 4);
                }
            }
        }
    }

    [Fact]
    public void Cooldown_stops_at_the_minimum_and_stays_vanilla_for_no_fins()
    {
        // A 10% linear cut is enough to pass the 5 s minimum at ten fins.
        using (Set(BreachingFinCooldownStack, 10f))
        using (Set(BreachingFinCooldownStackType, BreachingFinCooldownStacking.Linear))
        {
            // Ten fins: 15 × (1 − 0.1·9) = 1.5 s, raised to the 5 s minimum.
            Assert.Equal(5f, KnockbackFinUtil.GetCooldown(10), 4);
            // Stats is raised to the same minimum as play.
            Assert.Equal(5f, Stats(Fin, 10)![2], 4);
            // No fins: the game's 15 s, not 15 × (1 + 0.1) = 16.5 s.
            Assert.Equal(15f, KnockbackFinUtil.GetCooldown(0), 4);
        }
    }
}
