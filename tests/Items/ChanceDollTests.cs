/*
 * Checks Chance Doll's jackpot chance on a shrine success, which by default stacks hyperbolically,
 * can be switched to linear stacking, and reverts to the game's 40% +10% when the fix is off.
 * JackpotChance builds a shrine, adds a stack from a body holding the dolls, and reads the percent
 * chance the game last rolled. The descriptions and Stats are checked against the same numbers.
 */
using ItemQualities;
using RoR2;
using StackFix.Settings;
using UnityEngine;
using Xunit;
using static StackFix.Tests.Host;

namespace StackFix.Tests.Items;

public class ChanceDollTests
{
    private static readonly ItemDef Doll = DLC2Content.Items.ExtraShrineItem;

    public ChanceDollTests() => Start();

    /// <summary>The jackpot chance in percent that a shrine success by a holder of the dolls rolls.</summary>
    private static float JackpotChance(int stacks)
    {
        // Reset first, so a shrine that never rolls leaves NaN and fails the comparison instead of
        // passing on a value from an earlier roll.
        Util.lastPercentChance = float.NaN;
        // A fresh shrine for each call, with the holder's game object as the one activating it.
        new GameObject("Shrine").AddComponent<ShrineChanceBehavior>().AddShrineStack(CharacterBody.Spawn(Doll, stacks).gameObject);
        return Util.lastPercentChance;
    }

    [Fact]
    public void Jackpot_chance_stacks_as_configured_and_as_vanilla_when_off()
    {
        // Defaults: 25% +25% hyperbolic: 100 × (1 − 0.75 / (1 + 0.25 × (n − 1))): 25, then 1 − 0.75/1.5 = 50 at 3.
        Assert.Equal(25f, JackpotChance(1), 3);
        Assert.Equal(50f, JackpotChance(3), 3);
        // Stats gives the chance as a fraction, so 50% reads 0.5.
        Assert.Equal(0.5f, Stats(Doll, 3)!.Single(), 4);

        using (Set(ModSettings.ChanceDollFixEnabled, false))
        {
            // Vanilla 40% +10%: 40, then 60 at 3.
            Assert.Equal(40f, JackpotChance(1), 3);
            Assert.Equal(60f, JackpotChance(3), 3);
            Assert.Null(Stats(Doll, 3));
        }

        // The item description and the rare quality description must show the same hyperbolic
        // wording.
        Assert.Contains("<style=cIsUtility>25%</style> <style=cStack>(+25% per stack, hyperbolic)</style> chance to get higher rarity items", Description(Doll));
        Assert.Contains("<style=cIsUtility>25%</style> <style=cStack>(+25% per stack, hyperbolic)</style> chance to get higher rarity items", QualityDescription(Doll, QualityTier.Rare));
    }

    [Fact]
    public void Linear_stacking_adds_the_chance_per_stack_and_reads_as_vanilla_stacking()
    {
        // Switching to linear is meant to read as the game's own stacking, so the description has
        // no "hyperbolic" label.
        using (Set(ModSettings.ChanceDollChanceStackType, ModSettings.ChanceDollChanceStacking.Linear))
        using (Set(ModSettings.ChanceDollChanceBase, 30f))
        using (Set(ModSettings.ChanceDollChanceStack, 10f))
        {
            // 30 + 10 × 2 = 50 at 3; 30 + 10 × 4 = 70 at 5.
            Assert.Equal(50f, JackpotChance(3), 3);
            Assert.Equal(70f, JackpotChance(5), 3);
            // Five stacks: 70% as the fraction 0.7.
            Assert.Equal(0.7f, Stats(Doll, 5)!.Single(), 4);
            Assert.Contains("<style=cIsUtility>30%</style> <style=cStack>(+10% per stack)</style> chance", Description(Doll));
        }
    }
}
