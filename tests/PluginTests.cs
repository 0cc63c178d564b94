/*
 * Tests the plugin as a whole rather than one item. These checks cover how settings are bound and
 * clamped in the config file, how a failing fix is isolated during initialization and apply, and
 * how the Enable Mod switch unapplies and reapplies every fix. They also cover rebuilding
 * descriptions and drop tables, the options menu, loading without the optional mods, and cleanup
 * on shutdown. Tests that unapply, clean up or retag items restore them in finally blocks or after
 * their scopes, because later tests expect the fixed game. FailingPoolHook stands in for another
 * mod's IL manipulator that breaks once the fix tries to hook the same method.
 */
using BepInEx.Bootstrap;
using LookingGlass.ItemStatsNameSpace;
using MonoMod.Cil;
using RiskOfOptions.Options;
using RoR2;
using RoR2.Items;
using StackFix.Compat;
using StackFix.Items;
using StackFix.Items.Impl;
using StackFix.Settings;
using Xunit;
using static StackFix.Tests.Host;

namespace StackFix.Tests;

public class PluginTests
{
    public PluginTests() => Start();

    /// <summary>Enemies that a body holding the item can infect at once.</summary>
    internal static int Infected(int stacks) => Items.NetworkedSufferingTests.Infecting(stacks).infected.Count;

    [Fact]
    public void The_plugin_binds_every_setting_and_reads_values_edited_in_its_file_back_clamped()
    {
        // A fresh temporary folder makes sure no earlier config file is read.
        string config = Directory.CreateTempSubdirectory("stackfix").FullName;
        string file = Path.Combine(config, "com.solnoto.stackfix.cfg");
        // The file holds an out-of-range spread of 99 and a stacking type value that names no
        // choice.
        File.WriteAllText(file, "[Item: Networked Suffering]\nBase Virus Spread = 99\n\n[Item: Chance Doll]\nChance Stacking Type = 7\n");

        string output = RunExample(config);

        // 99 is clamped to 8, so 8 + 2 + 2 enemies at three stacks; 7 is no stacking type, so Linear: 25 + 25 × 2.
        Assert.Contains("Networked Suffering x3: 12 infected enemies", output);
        Assert.Contains("Chance Doll x3: 75% chance", output);
        string text = File.ReadAllText(file);
        // The clamped value is written back into the file, not only used.
        Assert.Contains("Base Virus Spread = 8", text);
        Assert.Contains("Chance Stacking Type = Linear", text);
        // Each bound setting writes one "# Setting type:" header, so this counts the settings: 77,
        // the same as the option count in the menu test.
        Assert.Equal(77, text.Split("# Setting type:").Length - 1);
        // The Enable Mod entry gets an extra line for the game's value above the standard header.
        Assert.Contains("## Vanilla value: Off\n# Setting type: Boolean\n# Default value: true\nEnable Mod = true", text);
        Assert.Contains("# Acceptable values: Linear, Reciprocal, Exponential", text);
        // Rich-text style tags are removed from the text written to the config file.
        Assert.DoesNotContain("<style", text);
    }

    /// <summary>
    /// Another mod's manipulator of the pool method, which throws once the returned scope has armed it and
    /// another manipulator joins; disposing it removes it.
    /// </summary>
    private static IDisposable FailingPoolHook()
    {
        bool armed = false;
        // MonoMod applies IL manipulators again when another one is added, so this runs on every
        // later hook of the method.
        ILContext.Manipulator otherMod = _ =>
        {
            if (armed)
            {
                throw new InvalidOperationException("Another mod's hook failed.");
            }
        };
        IL.RoR2.SharedSufferingManager.SendToDamagePool += otherMod;
        // It is armed only after its own subscription, so adding it does not throw.
        armed = true;
        // The returned scope disarms it before unsubscribing, so nothing it runs while being
        // removed can throw.
        return new Scope(() =>
        {
            armed = false;
            IL.RoR2.SharedSufferingManager.SendToDamagePool -= otherMod;
        });
    }

    [Fact]
    public void A_fix_that_throws_on_initialize_is_logged_and_skipped_while_the_rest_go_on()
    {
        // Both fixes are cleaned up so that TryInitializeItemFixes initializes them again.
        ItemFix suffering = Fix<NetworkedSuffering>(), whispers = Fix<SonorousWhispers>();
        suffering.Cleanup();
        whispers.Cleanup();
        string log;
        try
        {
            // Quality descriptions are stored once, so ItemQualities is out for this second start.
            Chainloader.PluginInfos.Remove(ItemQualitiesCompat.GUID);
            using (FailingPoolHook())
            {
                // Log captures what the action writes to the log, and this is the text checked for
                // the failure message.
                log = Log(ItemFixManager.TryInitializeItemFixes);
            }

            // Suffering failed and stays uninitialized, while Whispers still initializes after it.
            Assert.False(suffering.Initialized);
            Assert.True(whispers.Initialized);
            // With Suffering not initialized, three stacks infect the game's 8 enemies.
            Assert.Equal(8, Infected(3));

            // Menu options are added for initialized fixes only, so only theirs are repeats.
            string menu = Log(ItemFixManager.RegisterRiskOfOptionsSettings);
            // Whispers was registered on the first start, so registering it again is reported as a
            // repeat.
            Assert.Contains("'General::Fix Sonorous Whispers' was already registered", menu);
            // Suffering never initialized, so it tries no menu registration at all.
            Assert.DoesNotContain("Networked Suffering", menu);
        }
        finally
        {
            // Putting an entry back makes ItemQualities count as loaded again for later tests.
            Chainloader.PluginInfos[ItemQualitiesCompat.GUID] = new BepInEx.PluginInfo();
            whispers.Cleanup();
            // Whispers is cleaned a second time before both fixes initialize, so the rest of the
            // run sees them as on the first start.
            whispers.Initialize();
            suffering.Initialize();
        }

        // The failure log names the fix by its full type name.
        Assert.Contains("Failed to initialize item fix 'StackFix.Items.Impl.NetworkedSuffering'", log);
        // The cap of 7 confirms that the Suffering fix is back.
        Assert.Equal(7, Infected(3));
    }

    [Fact]
    public void Enable_Mod_off_unapplies_every_fix_and_on_applies_them_again()
    {
        ItemDef suffering = DLC3Content.Items.SharedSuffering;
        using (Set(ModSettings.Enabled, false))
        {
            // Turning Enable Mod off unapplies every fix while the scope is open.
            Assert.All(ItemFixManager.ItemFixes, fix => Assert.False(fix.Applied));
            // Vanilla: 4 + 2 × 2 infected at three stacks.
            Assert.Equal(8, Infected(3));
            // The description goes back to the game's wording of 4 (+2 per stack).
            Assert.StartsWith("Infect up to <style=cIsUtility>4</style> <style=cStack>(+2 per stack)</style>", Description(suffering));
            Assert.Null(Stats(suffering, 3));
        }

        // Leaving the scope applies every fix again.
        Assert.All(ItemFixManager.ItemFixes, fix => Assert.True(fix.Applied));
        Assert.Equal(7, Infected(3));
        Assert.StartsWith("Infect up to <style=cIsUtility>3</style>", Description(suffering));
        Assert.NotNull(Stats(suffering, 3));
    }

    [Fact]
    public void Any_other_setting_change_rebuilds_the_description()
    {
        // A base of 5 gives 5 + 2 × 2 = 9 at three stacks, and the description follows the new
        // value while the scope is open.
        using (Set(ModSettings.NetworkedSufferingSpreadBase, 5))
        {
            Assert.Equal(9, Infected(3));
            Assert.StartsWith("Infect up to <style=cIsUtility>5</style>", Description(DLC3Content.Items.SharedSuffering));
        }

        // Closing the scope rebuilds the description with the default of 3.
        Assert.StartsWith("Infect up to <style=cIsUtility>3</style>", Description(DLC3Content.Items.SharedSuffering));
    }

    [Fact]
    public void Enable_Mod_changes_during_a_run_regenerate_the_drop_tables()
    {
        ItemDef dynamite = DLC3Content.Items.DronesDropDynamite;
        ItemTag[] tags = dynamite.tags;
        PickupDropTable utility = PickupDropTable.instances.Single(table => table.name == "dtChestUtility");
        try
        {
            // Changing the tag alone does not regenerate the tables, so the item is not yet in the
            // utility table.
            dynamite.tags = [ItemTag.Utility];
            Assert.DoesNotContain(dynamite, utility.items);
            using (Set(ModSettings.Enabled, false))
            {
                // Turning Enable Mod off during the run regenerates the tables, which picks up the
                // new tag.
                Assert.Contains(dynamite, utility.items);
            }
        }
        finally
        {
            dynamite.tags = tags;
            // The tags are restored and the tables regenerated so later tests see the usual
            // tables.
            PickupDropTable.RegenerateAll(Run.instance);
        }
    }

    [Fact]
    public void A_step_of_apply_that_throws_is_rolled_back()
    {
        ItemFix suffering = Fix<NetworkedSuffering>();
        // The fix is unapplied first so that ApplyFix starts from a clean state.
        suffering.UnapplyFix();
        try
        {
            using (FailingPoolHook())
            {
                // The infection hooks went in before the pool hook failed, and come out again.
                Assert.Throws<InvalidOperationException>(suffering.ApplyFix);
            }

            // After the rollback the fix is not marked applied, and the infection cap is the
            // game's 8.
            Assert.False(suffering.Applied);
            Assert.Equal(8, Infected(3));
        }
        finally
        {
            // The fix is applied again in finally, so a failed assertion cannot leave it off.
            suffering.ApplyFix();
        }

        Assert.Equal(7, Infected(3));
    }

    [Fact]
    public void An_extra_fix_that_throws_is_logged_and_tried_again_on_the_next_apply()
    {
        ItemDef spur = DLC3Content.Items.JumpDamageStrike;
        ItemTag[] tags = spur.tags;
        ItemFix fix = Fix<FaradaySpur>();
        using (Set(ModSettings.FaradaySpurSelectedCategory, ModSettings.FaradaySpurCategory.Utility))
        {
            fix.UnapplyFix();
            // A null tag array makes the category extra fix throw while the main hooks still go
            // in.
            spur.tags = null!;
            Assert.Contains("Failed to apply extra fix", Log(fix.ApplyFix));
            // A failed extra fix is logged, but the fix still counts as applied.
            Assert.True(fix.Applied);

            // With valid tags again, the next unapply and apply cycle retries the extra fix and it
            // sets the Utility tag.
            spur.tags = [ItemTag.Damage];
            fix.UnapplyFix();
            fix.ApplyFix();
            Assert.Equal([ItemTag.Utility], spur.tags);
        }

        spur.tags = tags;
        // The original tags and the tables are restored for the other tests.
        PickupDropTable.RegenerateAll(Run.instance);
    }

    [Fact]
    public void The_options_menu_lists_the_general_options_then_every_fix_then_Megumin()
    {
        IReadOnlyList<BaseOption> options = RiskOfOptions.ModSettingsManager.Options;
        Assert.StartsWith("Fully configure", RiskOfOptions.ModSettingsManager.ModDescription);
        Assert.Equal(1, RiskOfOptions.ModSettingsManager.ModIcon.texture.width);
        // The first three options are the general ones, in this order.
        Assert.Equal(["Enable Mod", "Display Non-Vanilla Stacking Types", "Stacking Type Display Format"], options.Take(3).Select(o => o.Entry.Definition.Key));
        Assert.IsType<StringInputFieldOption>(options[2]);
        // There is one Fix switch for each of the twelve fixes.
        Assert.Equal(12, options.Count(o => o.Entry.Definition.Key.StartsWith("Fix ")));
        Assert.Equal(77, options.Count);
        // The last option is a choice option in its own section, after every fix.
        Assert.IsType<ChoiceOption>(options[^1]);
        Assert.Equal("Megumin", options[^1].Entry.Definition.Section);

        var attackSpeed = (RiskOfOptions.OptionConfigs.StepSliderConfig)options.Single(o => o.Entry == ModSettings.BolsteringLanternAttackSpeedBase.ConfigEntry).Config;
        // A step slider's range, step and format string come from the setting, so the attack speed
        // base runs from 4 to 8 in steps of 0.01 and shows as a percentage.
        Assert.Equal((4f, 8f, 0.01f, "{0:0.##}%"), (attackSpeed.min, attackSpeed.max, attackSpeed.increment, attackSpeed.FormatString));
        var countStack = (RiskOfOptions.OptionConfigs.IntSliderConfig)options.Single(o => o.Entry == ModSettings.BolsteringLanternCharacterCountMaxStack.ConfigEntry).Config;
        // An int slider uses a plus-sign format for a per-stack count.
        Assert.Equal((0, 3, "+{0}"), (countStack.min, countStack.max, countStack.formatString));
    }

    [Fact]
    public void An_option_added_twice_is_warned_about_and_not_added_again()
    {
        int count = RiskOfOptions.ModSettingsManager.Options.Count;
        // Adding an option a second time logs a warning naming the entry and adds nothing.
        Assert.Contains("Entry 'General::Enable Mod' was already registered", Log(() => RiskOfOptionsCompat.AddCheckboxOption(ModSettings.Enabled)));
        Assert.Equal(count, RiskOfOptions.ModSettingsManager.Options.Count);
    }

    [Fact]
    public void Without_the_other_mods_the_plugin_still_loads_and_only_the_menu_and_stats_are_skipped()
    {
        // The example runs without the three optional mods.
        string output = RunExample(Directory.CreateTempSubdirectory("stackfix").FullName, "--without", "riskofoptions,lookingglass,itemqualities");

        Assert.DoesNotContain("Error", output);
        // The fixes still work without them: the Faraday Spur values match the defaults tested in
        // its own file.
        Assert.Contains("Faraday Spur x3: +130% movement speed and +160% jump height at full charge, discharge 360% damage in 47.3m; drops from dtChestUtility", output);
        Assert.DoesNotContain("Risk of Options menu", output);

        int count = RiskOfOptions.ModSettingsManager.Options.Count;
        Chainloader.PluginInfos.Remove(RiskOfOptionsCompat.GUID);
        try
        {
            // With RiskOfOptions missing from the plugin list, registration reports false and adds
            // no options.
            Assert.False(ModSettingsManager.TryRegisterRiskOfOptionsItemSettings());
            Assert.Equal(count, RiskOfOptions.ModSettingsManager.Options.Count);
        }
        finally
        {
            // The entry is put back so later tests see RiskOfOptions as loaded.
            Chainloader.PluginInfos[RiskOfOptionsCompat.GUID] = new BepInEx.PluginInfo();
        }
    }

    [Fact]
    public void A_quality_description_without_a_place_for_the_text_is_logged_and_left_alone()
    {
        // Prayer Beads' quality descriptions quote its vanilla text and hold no "{0}".
        string log = Log(() => Assert.Empty(ItemQualitiesCompat.ApplyQualityDescriptionOverlays(DLC2Content.Items.ExtraStatsOnLevelUp, "text")));
        Assert.Contains("Cannot replace zeroth format replacement indicator", log);
    }
}

/// <summary>
/// Shutdown tears the plugin down, so it runs in its own named xUnit collection.
/// </summary>
[Collection("Shutdown")]
public class ShutdownTests
{
    public ShutdownTests() => Start();

    [Fact]
    public void Destroying_the_plugin_cleans_every_fix_up_and_the_game_is_vanilla_again()
    {
        // Destroying the plugin's object is the step that cleans up every fix.
        UnityEngine.Object.Destroy(Plugin.gameObject);

        // No fix may stay initialized or applied.
        Assert.All(ItemFixManager.ItemFixes, fix => Assert.False(fix.Initialized || fix.Applied));
        // With the fixes gone, three stacks give the game's 4 + 2 × 2 = 8.
        Assert.Equal(8, PluginTests.Infected(3));
        Assert.StartsWith("Infect up to <style=cIsUtility>4</style>", Description(DLC3Content.Items.SharedSuffering));
        // The static start radius written by the Faraday Spur fix goes back to 5.
        Assert.Equal(5f, JumpDamageStrikeBodyBehavior.auraRadiusStartSize);
        // The list of item definitions is emptied as part of the cleanup.
        Assert.Empty(ItemDefinitions.allItemDefinitions);
    }
}
