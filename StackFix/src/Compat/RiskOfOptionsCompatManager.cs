/*
 * Registers mod settings with the RiskOfOptions menu, guarded by a cached check of whether that
 * plugin is loaded. Each wrapper calls RiskOfOptions types directly, so it needs that plugin
 * present. The NoInlining attributes keep those calls inside the wrapper bodies rather than in
 * callers. Slider wrappers take their bounds from the config entry's AcceptableValueRange, or the
 * full numeric range if it has none. The optional config records set the restart flag, format
 * string and step, and a null record falls back to the defaults written inline.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace StackFix.Compat
{
    internal static class RiskOfOptionsCompatManager
    {
        /// <summary>
        /// Null until Enabled is first read, then holds the lookup result so the plugin table is
        /// searched only once.
        /// </summary>
        private static bool? enabled;
        /// <summary>
        /// The assignment expression has type bool?, so the cast is needed to return a plain bool;
        /// later reads take the cached value from the ?? branch.
        /// </summary>
        public static bool Enabled => enabled ?? (bool)(enabled = Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions"));

        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public static void SetModIcon(Sprite sprite) => ModSettingsManager.SetModIcon(sprite);

        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public static void SetModDescription(string desc) => ModSettingsManager.SetModDescription(desc);

        /// <summary>
        /// A null config leaves restartRequired false, the same as a default
        /// AddCheckboxOptionConfig.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public static void AddCheckboxOption(ConfigEntry<bool> entry, AddCheckboxOptionConfig config = null) => ModSettingsManager.AddOption(new CheckBoxOption(entry, new CheckBoxConfig()
        {
            restartRequired = config?.RestartRequired ?? false,
        }));

        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public static void AddSliderOption(ConfigEntry<int> entry, AddIntSliderOptionConfig config = null)
        {
            // An entry described with AcceptableValueRange<int>(1, 10) gets a 1 to 10 slider. An
            // entry without a range gets int.MinValue to int.MaxValue.
            GetRangeFromEntry(entry, out int min, out int max);
            ModSettingsManager.AddOption(new IntSliderOption(entry, new IntSliderConfig()
            {
                min = min,
                max = max,
                restartRequired = config?.RestartRequired ?? false,
                formatString = config?.FormatString ?? "{0}",
            }));
        }

        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public static void AddSliderOption(ConfigEntry<float> entry, AddFloatSliderOptionConfig config = null)
        {
            GetRangeFromEntry(entry, out float min, out float max);

            // Only a non-null config with a positive Step gives a StepSliderOption; a null config
            // or Step of 0 or less gives a plain SliderOption. Because the record defaults Step to
            // 0.01f, passing new AddFloatSliderOptionConfig() yields a step slider with 0.01
            // increments, while passing null does not.
            if (config is not null && config.Step > 0)
            {
                ModSettingsManager.AddOption(new StepSliderOption(entry, new StepSliderConfig()
                {
                    min = min,
                    max = max,
                    restartRequired = config.RestartRequired,
                    FormatString = config.FormatString ?? "{0:0.##}",
                    increment = config.Step,
                }));
            }
            else
            {
                ModSettingsManager.AddOption(new SliderOption(entry, new SliderConfig()
                {
                    min = min,
                    max = max,
                    restartRequired = config?.RestartRequired ?? false,
                    FormatString = config?.FormatString ?? "{0:0.##}"
                }));
            }
        }

        /// <summary>
        /// The enum constraint lets ChoiceOption build its choices from TEnum; only the restart
        /// flag is taken from config.
        /// </summary>
        public static void AddChoiceOption<TEnum>(ConfigEntry<TEnum> entry, AddChoiceOptionConfig config = null) where TEnum : struct, System.Enum => ModSettingsManager.AddOption(new ChoiceOption(entry, new ChoiceConfig() 
        {
            restartRequired = config?.RestartRequired ?? false,
        }));

        #region Utility
        private static void GetRangeFromEntry(ConfigEntry<int> entry, out int min, out int max)
        {
            // A null Description makes the pattern fail, and so does any acceptable-values type
            // other than a range, such as a value list; both cases fall to the full int range.
            if (entry.Description?.AcceptableValues is AcceptableValueRange<int> range)
            {
                min = range.MinValue;
                max = range.MaxValue;
            }
            else
            {
                min = int.MinValue;
                max = int.MaxValue;
            }
        }

        /// <summary>
        /// Same as the int overload. Without a range, the slider spans float.MinValue to
        /// float.MaxValue.
        /// </summary>
        private static void GetRangeFromEntry(ConfigEntry<float> entry, out float min, out float max)
        {
            if (entry.Description?.AcceptableValues is AcceptableValueRange<float> range)
            {
                min = range.MinValue;
                max = range.MaxValue;
            }
            else
            {
                min = float.MinValue;
                max = float.MaxValue;
            }
        }
        #endregion
        #region Config Records
        /// <summary>
        /// The record defaults match the fallbacks used above for a null config, except Step, which
        /// separates null from a default float record.
        /// </summary>
        public record AddCheckboxOptionConfig(bool RestartRequired = false);
        public record AddIntSliderOptionConfig(bool RestartRequired = false, string FormatString = "{0}");
        public record AddFloatSliderOptionConfig(bool RestartRequired = false, string FormatString = "{0:0.##}", float Step = 0.01f);
        public record AddChoiceOptionConfig(bool RestartRequired = false);
        #endregion
    }
}
