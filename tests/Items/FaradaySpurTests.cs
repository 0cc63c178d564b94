using ItemQualities;
using RoR2;
using RoR2.Items;
using StackFix.Settings;
using Xunit;
using static StackFix.Tests.Host;

namespace StackFix.Tests.Items;

public class FaradaySpurTests
{
    private static readonly ItemDef Spur = DLC3Content.Items.JumpDamageStrike;

    public FaradaySpurTests() => Start();

    /// <summary>A body holding the spurs at full charge, its stats recalculated and a discharge set off.</summary>
    private static JumpDamageStrikeBodyBehavior Charged(int stacks)
    {
        var spur = CharacterBody.Spawn(Spur, stacks).GetComponent<JumpDamageStrikeBodyBehavior>();
        spur.charge = 100f;
        spur.body.RecalculateStats();
        spur.DischargeEffects();
        return spur;
    }

    [Fact]
    public void Charge_bonuses_and_discharge_stack_as_configured_and_as_vanilla_when_off()
    {
        // Defaults: movement 70% +30%, jump height 80% +40%, discharge 360% +0% per stack.
        Assert.Equal(0.7f, Charged(1).body.moveSpeedBonusFromCharge, 4);
        JumpDamageStrikeBodyBehavior three = Charged(3);
        Assert.Equal(1.3f, three.body.moveSpeedBonusFromCharge, 4);
        Assert.Equal(1.6f, three.body.jumpPowerBonusFromCharge, 4);
        Assert.Equal(3.6f, three.dischargeDamageCoefficient, 4);
        Assert.Contains("<style=cIsUtility>+70% <style=cStack>(+30% per stack)</style> movement speed</style>", Description(Spur));
        Assert.Equal([1.3f, 1.6f, 3.6f, 47.3f], Stats(Spur, 3)!.Select(v => MathF.Round(v, 4)));
        Assert.Contains("<style=cIsUtility>+70% <style=cStack>(+30% per stack)</style> movement speed</style>", QualityDescription(Spur, QualityTier.Rare));

        using (Set(ModSettings.FaradaySpurFixEnabled, false))
        {
            three = Charged(3);
            Assert.Equal(1.6f, three.body.moveSpeedBonusFromCharge, 4);
            Assert.Equal(2f, three.body.jumpPowerBonusFromCharge, 4);
            Assert.Equal(9.6f, three.dischargeDamageCoefficient, 4);
            Assert.Null(Stats(Spur, 3));
        }
    }
}
