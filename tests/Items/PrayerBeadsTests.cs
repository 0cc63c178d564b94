/*
 * Checks that the Prayer Beads fix changes the share of bonus stats the beads store as configured,
 * and that the game's own share returns when the fix is off. StoredStats recalculates a holder's
 * stats and reads the applied bead value. It also checks that both the plain and the quality
 * descriptions show the configured figures.
 */
using ItemQualities;
using RoR2;
using StackFix.Settings;
using Xunit;
using static StackFix.Tests.Host;

namespace StackFix.Tests.Items;

public class PrayerBeadsTests
{
    private static readonly ItemDef Beads = DLC2Content.Items.ExtraStatsOnLevelUp;

    public PrayerBeadsTests() => Start();

    private static float StoredStats(int stacks)
    {
        CharacterBody body = CharacterBody.Spawn(Beads, stacks);
        body.RecalculateStats();
        // The value is read after RecalculateStats, which is where the tests expect it to be set.
        return body.appliedBeadStats;
    }

    [Fact]
    public void Stored_stats_stack_as_configured_and_as_vanilla_when_off()
    {
        // Defaults: 10% +10%: 0.1 at 1, 0.1 + 0.1 × 4 = 0.5 at 5; none without the item.
        Assert.Equal(0.1f, StoredStats(1), 4);
        Assert.Equal(0.5f, StoredStats(5), 4);
        // Without the item nothing is stored.
        Assert.Equal(0f, StoredStats(0), 4);
        Assert.Contains("storing <style=cIsUtility>10%</style> <style=cStack>(+10% per stack)</style> bonus stats", Description(Beads));
        // Single also checks that Stats gives exactly one value.
        Assert.Equal(0.5f, Stats(Beads, 5)!.Single(), 4);
        Assert.Contains("<style=cIsUtility>10%</style> <style=cStack>(+10% per stack)</style>", QualityDescription(Beads, QualityTier.Rare));
        // The Rare quality text must not keep the 20% figure.
        Assert.DoesNotContain("20%", QualityDescription(Beads, QualityTier.Rare));

        using (Set(ModSettings.PrayerBeadsFixEnabled, false))
        {
            // Vanilla 20% +5%: 0.2 at 1, 0.2 + 0.05 × 4 = 0.4 at 5.
            Assert.Equal(0.2f, StoredStats(1), 4);
            Assert.Equal(0.4f, StoredStats(5), 4);
            Assert.Null(Stats(Beads, 5));
        }
    }
}
