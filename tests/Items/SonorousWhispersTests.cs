/*
 * Checks that the Sonorous Whispers fix changes the drop chance rolled when a holder kills an
 * elite, for linear and hyperbolic stacking, and that the game's chance returns when the fix is
 * off. EliteDropChance marks a fresh body as elite and sends its death through a new event manager
 * with the holder as attacker. It then returns the last percent chance that Util rolled.
 */
using ItemQualities;
using RoR2;
using StackFix.Settings;
using UnityEngine;
using Xunit;
using static StackFix.Tests.Host;

namespace StackFix.Tests.Items;

public class SonorousWhispersTests
{
    private static readonly ItemDef Whispers = DLC2Content.Items.ItemDropChanceOnKill;

    public SonorousWhispersTests() => Start();

    /// <summary>The drop chance in percent rolled when a holder of the item kills an elite.</summary>
    private static float EliteDropChance(int stacks)
    {
        // Resetting to NaN means that a kill which never rolls returns NaN and fails the
        // assertion, instead of handing back an earlier chance.
        Util.lastPercentChance = float.NaN;
        CharacterBody elite = CharacterBody.Spawn();
        // Only an elite victim is expected to cause the roll.
        elite.isElite = true;
        new GameObject("Events").AddComponent<GlobalEventManager>()
            .OnCharacterDeath(new DamageReport { attackerBody = CharacterBody.Spawn(Whispers, stacks), victimBody = elite });
        return Util.lastPercentChance;
    }

    [Fact]
    public void Elite_drop_chance_stacks_as_configured_and_as_vanilla_when_off()
    {
        // Defaults: 0% +2.5% linear: 0 at 1, 2.5 × 2 = 5 at 3.
        Assert.Equal(0f, EliteDropChance(1), 3);
        Assert.Equal(5f, EliteDropChance(3), 3);
        Assert.Contains("<style=cIsUtility>0%</style> chance of dropping an item <style=cStack>(+2.5% per stack)</style>.", Description(Whispers));
        // The second Stats value is the chance as a fraction, 0.05 at three stacks.
        Assert.Equal([1f, 0.05f], Stats(Whispers, 3)!.Select(v => MathF.Round(v, 4)));
        Assert.Contains("<style=cIsUtility>0%</style> chance of dropping an item <style=cStack>(+2.5% per stack)</style>.", QualityDescription(Whispers, QualityTier.Rare));

        using (Set(ModSettings.SonorousWhispersFixEnabled, false))
        {
            // Vanilla 4 + 1 × n: 5 at 1, 7 at 3.
            Assert.Equal(5f, EliteDropChance(1), 3);
            // The game's rule at three stacks: 4 + 3 = 7.
            Assert.Equal(7f, EliteDropChance(3), 3);
            Assert.Null(Stats(Whispers, 3));
        }
    }

    [Fact]
    public void Hyperbolic_stacking_approaches_certainty_and_is_named()
    {
        using (Set(ModSettings.SonorousWhispersChanceStackType, ModSettings.SonorousWhispersChanceStacking.Hyperbolic))
        using (Set(ModSettings.SonorousWhispersChanceBase, 5f))
        using (Set(ModSettings.SonorousWhispersChanceStack, 5f))
        {
            // 100 × (1 − 0.95 / (1 + 0.05 × 2)) = 13.636 at 3; 1 − 0.95 / 1.45 = 34.483 at 10.
            Assert.Equal(13.64f, EliteDropChance(3), 2);
            Assert.Equal(34.48f, EliteDropChance(10), 2);
            // Stats index 1 holds the same chance as a fraction.
            Assert.Equal(0.13636f, Stats(Whispers, 3)![1], 4);
            // Choosing a stacking type other than the game's adds its name to the stack text.
            Assert.Contains("<style=cStack>(+5% per stack, hyperbolic)</style>", Description(Whispers));
        }
    }
}
