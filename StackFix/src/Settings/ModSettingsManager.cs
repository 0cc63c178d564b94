/*
 * Binds the plugin's global config entries and every item fix's entries, and adds the Risk Of
 * Options entries when that mod is present. A description modifier strips style tags from config
 * descriptions. Changes to the global Enabled toggle regenerate drop tables while a run is active.
 * Options are registered in two phases: global options first, then item options, which depend on
 * which fixes initialized.
 */
using BepInEx.Configuration;
using ConfigEntryExt;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using RoR2;
using StackFix.Compat;
using StackFix.Items;
using StackFix.Utils;
using System;
using StackFix.Settings;
using static RiskOfOptions.OptionConfigs.ChoiceConfig;
using static RiskOfOptions.OptionConfigs.CheckBoxConfig;
using static RiskOfOptions.OptionConfigs.InputFieldConfig;

namespace StackFix.Settings
{
    internal static class ModSettingsManager
    {
        /// <summary>
        /// Matches opening style tags with or without an argument and closing style tags, so
        /// "&lt;style=cIsDamage&gt;attack speed&lt;/style&gt;" becomes "attack speed".
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex descModifierRegex =
            new System.Text.RegularExpressions.Regex(
                @"</?style(?:=[^>]*)?>",
                System.Text.RegularExpressions.RegexOptions.Compiled
            );

        internal static void Initialize()
        {
            // Registered before any entry is bound here, and removed again in Cleanup.
            ConfigEntryExt.DescriptionModifiers.Register(description =>
            {
                return descModifierRegex.Replace(description, "");
            });

            StackFixPlugin plugin = StackFixPlugin.Instance;
            // ItemFix.Initialize subscribes to these three entries, so they must be assigned
            // before any fix is initialized.
            StackFixPlugin.Enabled = ModSettings.Enabled.RegisterFor(plugin);
            StackFixPlugin.ShowStackingType = ModSettings.ShowStackingType.RegisterFor(plugin);
            StackFixPlugin.StackingFormat = ModSettings.StackingFormat.RegisterFor(plugin);

            foreach (Items.IItemFix itemFix in ItemFixManager.ItemFixes)
            {
                itemFix.RegisterSettings(plugin);
            }

            StackFixPlugin.Megumin = ModSettings.Megumin.RegisterFor(plugin);
            StackFixPlugin.Enabled.SettingChanged += Enabled_SettingChanged;
        }

        internal static void Cleanup()
        {
            StackFixPlugin.Enabled.SettingChanged -= Enabled_SettingChanged;
            ConfigEntryExt.DescriptionModifiers.Clear();
        }

        private static void Enabled_SettingChanged(object sender, EventArgs e)
        {
            // Outside a run nothing is regenerated.
            if (Run.instance)
            {
                PickupDropTable.RegenerateAll(Run.instance);
            }
        }

        public static bool TryInitializeRiskOfOptions()
        {
            if (!RiskOfOptionsCompat.Installed)
            {
                return false;
            }

            try
            {
                RiskOfOptionsCompat.SetModDescription("Fully configure the initial effect and stacking of some items! There's also a few other somethings.");
                RiskOfOptionsCompat.SetModIcon(ModIcon.Load());
                RiskOfOptionsCompat.AddCheckboxOption(ModSettings.Enabled);
                RiskOfOptionsCompat.AddCheckboxOption(ModSettings.ShowStackingType);
                RiskOfOptionsCompat.AddTextInputOption(ModSettings.StackingFormat);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                Log.Warning("Could not register Risk Of Options settings.");
                return false;
            }
        }

        /// <summary>
        /// Called separately from TryInitializeRiskOfOptions because ItemFixManager only adds
        /// options for fixes already initialized. It returns false if Risk Of Options is absent or
        /// if registration throws.
        /// </summary>
        public static bool TryRegisterRiskOfOptionsItemSettings()
        {
            if(!RiskOfOptionsCompat.Installed)
            {
                return false;
            }

            try
            {
                ItemFixManager.RegisterRiskOfOptionsSettings();
                RiskOfOptionsCompat.AddChoiceOption<ModSettings.Megu>(ModSettings.Megumin);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                Log.Warning("Could not register remaining Risk Of Options settings.");
                return false;
            }
        }
    }
}
