/*
 * Checks that Bolstering Lantern's attack speed per nearby character and its character cap stack
 * by the configured base and per-stack values. It also checks that the item and quality
 * descriptions show those values and that Stats reports them. With the fix turned off, the game's
 * own stacking returns and Stats gives null. Near puts ten characters around a holder, above every
 * cap used here, so the bonus read back is the cap times the per-character speed.
 */
using ItemQualities;
using RoR2;
using StackFix.Settings;
using Xunit;
using static StackFix.Tests.Host;

namespace StackFix.Tests.Items;

public class BolsteringLanternTests
{
    private static readonly ItemDef Lantern = DLC2Content.Items.AttackSpeedPerNearbyAllyOrEnemy;

    /// <summary>
    /// xUnit builds a new instance for each test, so Start runs before every test.
    /// </summary>
    public BolsteringLanternTests() => Start();

    /// <summary>A holder of the lanterns with ten characters near: the cap counted, then its stats recalculated.</summary>
    private static AttackSpeedPerNearbyCollider Near(int stacks)
    {
        CharacterBody body = CharacterBody.Spawn(Lantern, stacks);
        var collider = body.gameObject.AddComponent<AttackSpeedPerNearbyCollider>();
        // Ten characters is more than the largest cap here (8), so the cap, not the count, decides
        // the bonus.
        collider.nearbyCharacterCount = 10;
        // The cap is counted before stats are recalculated, so the recalculated bonus already uses
        // it.
        collider.UpdateValues(stacks);
        body.RecalculateStats();
        return collider;
    }

    [Fact]
    public void Attack_speed_and_character_cap_stack_as_configured_and_as_vanilla_when_off()
    {
        // Attack speed 6% +4% (defaults); characters 4 +2 (set, as the defaults equal vanilla).
        using (Set(ModSettings.BolsteringLanternCharacterCountMaxBase, 4))
        using (Set(ModSettings.BolsteringLanternCharacterCountMaxStack, 2))
        {
            AttackSpeedPerNearbyCollider one = Near(1);
            Assert.Equal(4, one.maxCharacterCount);
            Assert.Equal(0.24f, one.body.lanternAttackSpeedBonus, 4); // 4 × 6%
            AttackSpeedPerNearbyCollider three = Near(3);
            Assert.Equal(8, three.maxCharacterCount); // 4 + 2·2
            Assert.Equal(1.12f, three.body.lanternAttackSpeedBonus, 4); // 8 × (6% + 2·4%)

            const string Text = "by <style=cIsDamage>6%</style> <style=cStack>(+4% per stack)</style> for up to <style=cIsUtility>4</style> <style=cStack>(+2 per stack)</style> enemies and allies";
            Assert.Contains(Text, Description(Lantern));
            // Three stacks: 0.14 per character (6% + 2·4%), a cap of 8, and 1.12 total (8 × 0.14).
            Assert.Equal([0.14f, 8f, 1.12f], Stats(Lantern, 3)!.Select(v => MathF.Round(v, 4)));
            Assert.Contains(Text, QualityDescription(Lantern, QualityTier.Rare));

            using (Set(ModSettings.BolsteringLanternFixEnabled, false))
            {
                three = Near(3);
                Assert.Equal(5, three.maxCharacterCount); // 2 + 3
                Assert.Equal(0.675f, three.body.lanternAttackSpeedBonus, 4); // 5 × (6.5% + 2·3.5%)
                // With the fix off, no stats are reported.
                Assert.Null(Stats(Lantern, 3));
            }
        }
    }
}
