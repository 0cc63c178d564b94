/*
 * Checks that Chronic Expansion's damage per multi-kill buff and its maximum buff count stack by
 * the configured base and per-stack values. It also checks the item and rare quality descriptions,
 * which must show those values and, for quality, a rare-quality section. Stats must match. With
 * the fix off, the game's per-buff damage and larger maximum return and Stats gives null. Damage
 * is asked for four buffs, which is below every maximum used.
 */
using ItemQualities;
using RoR2;
using StackFix.Settings;
using Xunit;
using static StackFix.Tests.Host;

namespace StackFix.Tests.Items;

public class ChronicExpansionTests
{
    private static readonly ItemDef Expansion = DLC2Content.Items.IncreaseDamageOnMultiKill;

    public ChronicExpansionTests() => Start();

    [Fact]
    public void Damage_per_kill_and_max_combo_stack_as_configured_and_as_vanilla_when_off()
    {
        // Defaults: damage 3% +1.5% per kill buff, max combo 10 +2.
        CharacterBody one = CharacterBody.Spawn(Expansion, 1);
        Assert.Equal(0.12f, one.GetIncreasedDamageFromMultiKillBuffsForCharacter(4), 4); // 4 × 3%
        // One stack gives the base maximum of 10 buffs.
        Assert.Equal(10f, one.GetMaxIncreasedDamageMultiKillBuffsForCharacter(), 4);
        CharacterBody three = CharacterBody.Spawn(Expansion, 3);
        Assert.Equal(0.24f, three.GetIncreasedDamageFromMultiKillBuffsForCharacter(4), 4); // 4 × (3% + 2·1.5%)
        Assert.Equal(14f, three.GetMaxIncreasedDamageMultiKillBuffsForCharacter(), 4); // 10 + 2·2

        const string Text = "by <style=cIsDamage>3%</style> <style=cStack>(+1.5% per stack)</style>, up to <style=cIsUtility>10</style> <style=cStack>(+2 per stack)</style>, for";
        Assert.Contains(Text, Description(Expansion));
        // Stats gives damage per buff 0.06 (3% + 2·1.5%), the largest total 0.84 and the maximum
        // of 14 buffs.
        Assert.Equal([0.06f, 0.84f, 14f], Stats(Expansion, 3)!.Select(v => MathF.Round(v, 4))); // 6% × 14
        string quality = QualityDescription(Expansion, QualityTier.Rare);
        Assert.Contains(Text, quality);
        // The quality description keeps the item text and adds its own rare-quality section.
        Assert.Contains("Rare quality:", quality);

        using (Set(ModSettings.ChronicExpansionFixEnabled, false))
        {
            Assert.Equal(0.22f, three.GetIncreasedDamageFromMultiKillBuffsForCharacter(4), 4); // 4 × (3.5% + 2·1%)
            Assert.Equal(20f, three.GetMaxIncreasedDamageMultiKillBuffsForCharacter(), 4); // 10 + 5·2
            Assert.Null(Stats(Expansion, 3));
        }
    }
}
