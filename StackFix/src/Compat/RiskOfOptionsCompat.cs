/*
 * Registers the mod's config entries as Risk Of Options menu controls. Each Add method first
 * checks a static set of section and key pairs, logs a warning and returns if the entry is already
 * there. Otherwise it builds the matching option config from the entry's description and an
 * optional settings record, passes it to ModSettingsManager, and then records the pair. Integer
 * and float sliders take their bounds from an AcceptableValueRange on the entry, or else the full
 * range of the type. Members are marked NoInlining so their Risk Of Options references stay out of
 * callers' compiled code, and Installed lets a caller test for the plugin first.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ConfigEntryExt;
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskOfOptions.OptionConfigs;
using StackFix.Utils;
using TMPro;
using UnityEngine;

namespace StackFix.Compat
{
    internal static class RiskOfOptionsCompat
    {
        /// <summary>
        /// Passing null to AddCheckboxOption gives the same result as passing this record with its
        /// default.
        /// </summary>
        public record AddCheckboxOptionConfig(
            bool RestartRequired = false
        );

        /// <summary>
        /// AddTextInputOption translates LineType to the TMP_InputField line type; RichText and
        /// RestartRequired pass straight through.
        /// </summary>
        public record AddTextInputOptionConfig(
            bool RestartRequired = false,
            bool RichText = false,
            TextInputOptionLineType LineType = TextInputOptionLineType.Single
        );

        /// <summary>
        /// Prefix, FormatString and Suffix are joined into one format string: Prefix "x", the
        /// default "{0}" and Suffix "%" give "x{0}%", so a value of 5 shows as "x5%".
        /// </summary>
        public record AddIntSliderOptionConfig(
            bool RestartRequired = false,
            string FormatString = "{0}",
            string Prefix = "",
            string Suffix = ""
        );

        /// <summary>
        /// A Step above zero, including the 0.01 default, selects a stepped slider with that
        /// increment; a Step of zero or below selects a free slider.
        /// </summary>
        public record AddFloatSliderOptionConfig(
            bool RestartRequired = false,
            string FormatString = "{0:0.##}",
            string Prefix = "",
            string Suffix = "",
            float Step = 0.01f
        );

        public record AddChoiceOptionConfig(
            bool RestartRequired = false
        );

        /// <summary>
        /// Any value outside these three falls to the single-line arm of the switch in
        /// AddTextInputOption.
        /// </summary>
        public enum TextInputOptionLineType
        {
            Single,
            MultiSubmit,
            MultiNewline
        }

        /// <summary>
        /// Key looked up in the chainloader's plugin table to detect Risk Of Options.
        /// </summary>
        public const string GUID = "com.rune580.riskofoptions";

        public static bool Installed => Chainloader.PluginInfos.ContainsKey(GUID);

        /// <summary>
        /// Every Add method shares this set, so an entry registered as one control type cannot be
        /// registered again as another; nothing in this class removes a pair.
        /// </summary>
        private static readonly HashSet<SectionKeyPair> registeredOptions = new();

        /// <summary>
        /// Consults only this class's own set, so it does not see options that other code
        /// registered with Risk Of Options.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoOptimization | MethodImplOptions.NoInlining)]
        public static bool HasOption<TValue>(ConfigEntryExt<TValue> entry) where TValue : IComparable
            => registeredOptions.Contains(SectionKeyPair.From(entry));

        /// <summary>
        /// HashSet.Add returns false for a duplicate pair; callers discard the result because they
        /// have already checked HasOption.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoOptimization | MethodImplOptions.NoInlining)]
        private static bool AddOption<TValue>(ConfigEntryExt<TValue> entry) where TValue : IComparable
            => registeredOptions.Add(SectionKeyPair.From(entry));

        [MethodImpl(MethodImplOptions.NoOptimization | MethodImplOptions.NoInlining)]
        public static void SetModIcon(Sprite sprite)
            => ModSettingsManager.SetModIcon(sprite);

        [MethodImpl(MethodImplOptions.NoOptimization | MethodImplOptions.NoInlining)]
        public static void SetModDescription(string desc)
            => ModSettingsManager.SetModDescription(desc);

        [MethodImpl(MethodImplOptions.NoOptimization | MethodImplOptions.NoInlining)]
        public static void AddCheckboxOption(
            ConfigEntryExt<bool> entry,
            AddCheckboxOptionConfig config = null
        )
        {
            // A second registration of the same section and key is skipped with a warning rather
            // than adding a duplicate menu control.
            if (HasOption(entry))
            {
                Log.Warning($"Entry '{entry.Section}::{entry.Name}' was already registered in Risk Of Options.");

                return;
            }

            var configEntry = entry.ConfigEntry;
            var optionConfig = new CheckBoxConfig
            {
                restartRequired = config?.RestartRequired ?? false,
                description = entry.Description
            };

            ModSettingsManager.AddOption(new CheckBoxOption(configEntry, optionConfig));

            // The pair is recorded only after ModSettingsManager.AddOption returns, so if that
            // call throws, the entry stays unregistered and can be tried again.
            AddOption(entry);
        }

        [MethodImpl(MethodImplOptions.NoOptimization | MethodImplOptions.NoInlining)]
        public static void AddTextInputOption(
            ConfigEntryExt<string> entry,
            AddTextInputOptionConfig config = null
        )
        {
            if (HasOption(entry))
            {
                Log.Warning($"Entry '{entry.Section}::{entry.Name}' was already registered in Risk Of Options.");

                return;
            }

            var configEntry = entry.ConfigEntry;
            var optionConfig = new InputFieldConfig
            {
                restartRequired = config?.RestartRequired ?? false,
                description = entry.Description,
                richText = config?.RichText ?? false,
                lineType = config?.LineType switch
                {
                    TextInputOptionLineType.MultiSubmit => TMP_InputField.LineType.MultiLineSubmit,
                    TextInputOptionLineType.MultiNewline => TMP_InputField.LineType.MultiLineNewline,
                    _ => TMP_InputField.LineType.SingleLine
                }
            };

            ModSettingsManager.AddOption(new StringInputFieldOption(configEntry, optionConfig));

            AddOption(entry);
        }

        [MethodImpl(MethodImplOptions.NoOptimization | MethodImplOptions.NoInlining)]
        public static void AddSliderOption(
            ConfigEntryExt<int> entry,
            AddIntSliderOptionConfig config = null
        )
        {
            if (HasOption(entry))
            {
                Log.Warning($"Entry '{entry.Section}::{entry.Name}' was already registered in Risk Of Options.");

                return;
            }
            
            // Slider bounds come from the entry's acceptable range, so
            // AcceptableValueRange<int>(1, 10) gives a slider from 1 to 10.
            GetRangeFromEntry(entry, out var min, out var max);

            var configEntry = entry.ConfigEntry;
            var optionConfig = new IntSliderConfig
            {
                restartRequired = config?.RestartRequired ?? false,
                description = entry.Description,
                min = min,
                max = max,
                formatString = config?.Prefix + (config?.FormatString ?? "{0}") + config?.Suffix
            };

            ModSettingsManager.AddOption(new IntSliderOption(configEntry, optionConfig));

            AddOption(entry);
        }

        [MethodImpl(MethodImplOptions.NoOptimization | MethodImplOptions.NoInlining)]
        public static void AddSliderOption(
            ConfigEntryExt<float> entry,
            AddFloatSliderOptionConfig config = null
        )
        {
            if (HasOption(entry))
            {
                Log.Warning($"Entry '{entry.Section}::{entry.Name}' was already registered in Risk Of Options.");

                return;
            }
            
            GetRangeFromEntry(entry, out var min, out var max);
            
            // A null config takes the else branch, so a stepped slider is built only when a record
            // with a positive Step is passed.
            if (config != null && config.Step > 0f)
            {
                var configEntry = entry.ConfigEntry;
                var optionConfig = new StepSliderConfig
                {
                    min = min,
                    max = max,
                    restartRequired = config.RestartRequired,
                    description = entry.Description,
                    FormatString = config.Prefix + (config.FormatString ?? "{0:0.##}") + config.Suffix,
                    increment = config.Step
                };

                ModSettingsManager.AddOption(new StepSliderOption(configEntry, optionConfig));
            }
            else
            {
                var configEntry = entry.ConfigEntry;
                var optionConfig = new SliderConfig
                {
                    min = min,
                    max = max,
                    restartRequired = config?.RestartRequired ?? false,
                    description = entry.Description,
                    FormatString = config?.Prefix + (config?.FormatString ?? "{0:0.##}") + config?.Suffix
                };

                ModSettingsManager.AddOption(new SliderOption(configEntry, optionConfig));
            }

            AddOption(entry);
        }

        [MethodImpl(MethodImplOptions.NoOptimization | MethodImplOptions.NoInlining)]
        public static void AddChoiceOption<TEnum>(
            ConfigEntryExt<TEnum> entry,
            AddChoiceOptionConfig config = null
        ) where TEnum : struct, Enum
        {
            if (HasOption(entry))
            {
                Log.Warning($"Entry '{entry.Section}::{entry.Name}' was already registered in Risk Of Options.");

                return;
            }
            
            var configEntry = entry.ConfigEntry;
            var optionConfig = new ChoiceConfig
            {
                restartRequired = config?.RestartRequired ?? false,
                description = entry.Description
            };

            ModSettingsManager.AddOption(new ChoiceOption(configEntry, optionConfig));

            AddOption(entry);
        }

        /// <summary>
        /// With no description, or when its acceptable values are not an int range, the slider
        /// spans int.MinValue to int.MaxValue.
        /// </summary>
        private static void GetRangeFromEntry(ConfigEntryExt<int> entry, out int min, out int max)
        {
            if (entry.ConfigEntry.Description?.AcceptableValues is AcceptableValueRange<int> range)
            {
                min = range.MinValue;
                max = range.MaxValue;

                return;
            }

            min = int.MinValue;
            max = int.MaxValue;
        }

        private static void GetRangeFromEntry(ConfigEntryExt<float> entry, out float min, out float max)
        {
            if (entry.ConfigEntry.Description?.AcceptableValues is AcceptableValueRange<float> range)
            {
                min = range.MinValue;
                max = range.MaxValue;

                return;
            }

            // float.MinValue is the most negative finite float, not the smallest positive one, so
            // the fallback slider is symmetric around zero.
            min = float.MinValue;
            max = float.MaxValue;
        }
    }
}
