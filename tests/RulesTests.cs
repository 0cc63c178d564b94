/*
 * Exercises the item-stacking formulas, the luck-adjusted chance roll, ordered text replacement in
 * descriptions, and per-stack text formatting through assertions on fixed inputs. The pattern
 * tests wrap each call in Log, so they can check both the returned text and the messages written
 * while it ran. The formatting tests change settings inside using blocks, so each change is
 * disposed when its block ends. Numeric checks compare to a fixed number of decimal places, so the
 * rounded values in the comments are enough.
 */
using System.Text.RegularExpressions;
using StackFix.Settings;
using StackFix.Utils;
using Xunit;
using static StackFix.Tests.Host;
using Type = StackFix.Utils.ItemStacking.Type;

namespace StackFix.Tests;

public class RulesTests
{
    /// <summary>
    /// xUnit creates a new instance for every test, so Start runs before each one.
    /// </summary>
    public RulesTests() => Start();

    [Fact]
    public void Linear_stacking_adds_the_per_stack_value_for_every_stack_after_the_first()
    {
        // 3 + 2 * (4 - 1) = 9
        Assert.Equal(9, ItemStacking.Linear(3, 2, 4));
        // With zero stacks: 3 + 2 * (0 - 1) = 1, the initial value less one step
        Assert.Equal(1, ItemStacking.Linear(3, 2, 0));
        // 1.5 + 0.25 * (3 - 1) = 2
        Assert.Equal(2f, ItemStacking.Linear(1.5f, 0.25f, 3), 4);
    }

    [Fact]
    public void Hyperbolic_stacking_approaches_one_with_diminishing_returns()
    {
        // 0.1 * 5 / (1 + 0.1 * 5) = 0.5 / 1.5 ≈ 0.3333
        Assert.Equal(0.3333f, ItemStacking.Hyperbolic(0.1f, 5), 4);
        // One stack: 1 - (1 - 0.4) / (1 + 0.1 * 0) = 0.4; two: 1 - 0.6 / 1.1 ≈ 0.4545
        Assert.Equal(0.4f, ItemStacking.Hyperbolic(0.4f, 0.1f, 1), 4);
        Assert.Equal(0.4545f, ItemStacking.Hyperbolic(0.4f, 0.1f, 2), 4);
        // In percent: 100 * 0.4545 ≈ 45.45
        Assert.Equal(45.45f, ItemStacking.HyperbolicPercent(40f, 10f, 2), 2);
    }

    [Fact]
    public void Reciprocal_and_exponential_stacking_shrink_the_value_with_each_stack()
    {
        // (1 - 0) / (1 + 0.1 * (3 - 1)) = 1 / 1.2 ≈ 0.8333
        Assert.Equal(0.8333f, ItemStacking.Reciprocal(0f, 0.1f, 3), 4);
        // 0.9 * 0.95^(3 - 1) = 0.9 * 0.9025 ≈ 0.812
        Assert.Equal(0.812f, ItemStacking.Exponential(0.9f, 0.95f, 3), 3);
        // 0.95^2 = 0.9025
        Assert.Equal(0.9025f, ItemStacking.Exponential(0.95f, 2), 4);
    }

    [Theory]
    [InlineData(1f, 0.25f, 0.4375f)] // 1 - 0.75^2
    [InlineData(-1f, 0.5f, 0.25f)] // 0.5^2
    [InlineData(-0.5f, 0.25f, 0.25f)] // rounds up to luck 0: the chance as it is
    [InlineData(1f, 1.5f, 1f)] // 1.5 capped to 1: 1 - 0^2
    public void Luck_rolls_the_chance_again_for_each_point(float luck, float chance, float expected)
    {
        // Every case has one point of luck after rounding. Positive luck squares the miss chance,
        // and negative luck squares the hit chance.
        Assert.Equal(expected, RoR2Utils.LuckChance(luck, chance), 4);
    }

    [Fact]
    public void Ordered_patterns_replace_their_matches_and_copy_the_text_between()
    {
        // The two identical "10%" patterns replace the first and second occurrence in turn, so
        // each search must begin where the previous match ended. The {0:0.0} format renders 12.5
        // as "12.5".
        string result = ReplacementPattern.ApplyOrdered(
            "Deal 10% damage, then 10% more after 3 seconds.",
            [
                new ReplacementPattern("10%", "{0}%", 15),
                new ReplacementPattern("10%", "{0:0.0}%", 12.5f),
                new ReplacementPattern(new Regex(@"\d+ seconds"), "{0} seconds", 2),
            ]);

        Assert.Equal("Deal 15% damage, then 12.5% more after 2 seconds.", result);
    }

    [Fact]
    public void A_pattern_that_does_not_match_is_logged_and_skipped_without_advancing()
    {
        string result = "";
        // The lambda assigns result, which is why result starts as "". Log returns the text
        // captured while the lambda ran.
        string log = Log(() => result = ReplacementPattern.ApplyOrdered(
            "Heal 5 health every 2 seconds.",
            [
                new ReplacementPattern("5 health", "{0} health", 8),
                new ReplacementPattern(new Regex(@"\d+ armor"), "{0} armor", 1),
                new ReplacementPattern("2 seconds", "{0} seconds", 3),
            ]));

        // The armor pattern is skipped, but "2 seconds" still matches further along, so a miss
        // does not stop the later patterns.
        Assert.Equal("Heal 8 health every 3 seconds.", result);
        // "Heal " is 5 characters and "5 health" 8, so the search stood at 13
        Assert.Contains(@"Couldn't match [Pattern: /\d+ armor/] from string index 13", log);
    }

    [Fact]
    public void Patterns_left_at_the_end_of_the_text_are_logged_and_not_applied()
    {
        string result = "";
        // The first pattern consumes the whole string, so the second has no text left to search.
        string log = Log(() => result = ReplacementPattern.ApplyOrdered(
            "Gain 4 armor",
            [new ReplacementPattern("4 armor", "{0} armor", 6), new ReplacementPattern("armor", "shield")]));

        Assert.Equal("Gain 6 armor", result);
        // Leftover patterns produce this message and leave the text unchanged.
        Assert.Contains("Couldn't apply all StackFix pattern replacements", log);
    }

    [Theory]
    [InlineData(0.05f, "{0:+0;-0}", 0.1f, "")]
    [InlineData(0.05f, "{0:+0.00}", 0.01f, " <style=cStack>(+0.05 per stack)</style>")]
    public void Per_stack_text_is_hidden_for_values_near_zero(float value, string format, float hideThreshold, string expected)
    {
        // In the first case, 0.05 falls below the 0.1 threshold and gives an empty string. In the
        // second, it clears 0.01 and is shown with its sign.
        Assert.Equal(expected, ItD.Stack(value, format, hideThreshold));
    }

    [Fact]
    public void Non_vanilla_stacking_types_follow_the_display_template()
    {
        using (Set(ModSettings.ShowStackingType, true))
        {
            // The default template "({N} per stack, {TL})"
            Assert.Equal(" <style=cStack>(+20% per stack, linear)</style>", ItD.Stack(20f, Type.Linear, "{0:+0}%", Type.Hyperbolic));
            // The output shows {TL}, {TU} and {TC} give the type name in lower, upper and
            // capitalised case.
            using (Set(ModSettings.StackingFormat, "[{N}] {TL} {TU} {TC}"))
            {
                // No vanilla type: the game does not stack the value, so any type differs
                Assert.Equal(" <style=cStack>[-10%] reciprocal RECIPROCAL Reciprocal</style>", ItD.Stack(-10f, Type.Reciprocal, "{0:+0;-0}%"));
            }
        }
    }

    [Fact]
    public void The_vanilla_stacking_type_or_the_display_turned_off_gives_the_plain_text()
    {
        const string plain = " <style=cStack>(+20% per stack)</style>";
        using (Set(ModSettings.ShowStackingType, true))
        {
            // ChanceDollChanceStacking.Linear works as the vanilla type here. It matches Linear,
            // so no type is appended.
            Assert.Equal(plain, ItD.Stack(20f, Type.Linear, "{0:+0}%", ModSettings.ChanceDollChanceStacking.Linear));
            // 0.05 formats as +0 and is hidden entirely, even though the types differ.
            Assert.Equal("", ItD.Stack(0.05f, Type.Hyperbolic, "{0:+0}%", Type.Linear));
        }

        using (Set(ModSettings.ShowStackingType, false))
        {
            // With the display off, differing types still give the plain text.
            Assert.Equal(plain, ItD.Stack(20f, Type.Hyperbolic, "{0:+0}%", Type.Linear));
        }
    }
}
