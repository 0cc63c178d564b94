// Stand-in for Risk of Options, a mod that draws an in-game settings menu for other mods: it keeps
// the mod description, icon and options it is given, in order, so a host can list the menu as it
// would be drawn. Nothing is drawn.
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    /// <summary>
    /// Keeps one description, one icon and one option list shared by every caller. The real manager
    /// files each of these under the mod whose assembly made the call.
    /// </summary>
    public static class ModSettingsManager
    {
        private static readonly List<BaseOption> options = new List<BaseOption>();

        public static string ModDescription { get; private set; }
        public static Sprite ModIcon { get; private set; }

        /// <summary>The menu's options in the order they were added.</summary>
        public static IReadOnlyList<BaseOption> Options => options;

        public static void SetModDescription(string description) => ModDescription = description;

        public static void SetModIcon(Sprite iconSprite) => ModIcon = iconSprite;

        public static void AddOption(BaseOption option) => options.Add(option);
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class BaseOptionConfig
    {
        public bool restartRequired;
        public string description = "";
    }

    public class CheckBoxConfig : BaseOptionConfig
    {
    }

    public class ChoiceConfig : BaseOptionConfig
    {
    }

    public class InputFieldConfig : BaseOptionConfig
    {
        public bool richText = true;
        public TMPro.TMP_InputField.LineType lineType = TMPro.TMP_InputField.LineType.SingleLine;
    }

    public class IntSliderConfig : BaseOptionConfig
    {
        public int min;
        public int max = 100;
        public string formatString = "{0}";
    }

    public class SliderConfig : BaseOptionConfig
    {
        public float min;
        public float max = 100f;
        public string FormatString = "{0:0}%";
    }

    public class StepSliderConfig : SliderConfig
    {
        public float increment = 1f;
    }
}

namespace RiskOfOptions.Options
{
    /// <summary>One menu row: the setting it edits and how it is drawn.</summary>
    public abstract class BaseOption
    {
        protected BaseOption(ConfigEntryBase entry, BaseOptionConfig config)
        {
            Entry = entry;
            Config = config;
        }

        public ConfigEntryBase Entry { get; }
        public BaseOptionConfig Config { get; }

        /// <summary>The row as a line of text: kind, setting, and its kind's range, format and step.</summary>
        public override string ToString() =>
            $"{GetType().Name,-22} [{Entry.Definition.Section}] {Entry.Definition.Key}{Details()}{(Config.restartRequired ? " (restart)" : "")}";

        protected virtual string Details() => "";
    }

    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry, CheckBoxConfig config) : base(configEntry, config)
        {
        }
    }

    public class StringInputFieldOption : BaseOption
    {
        public StringInputFieldOption(ConfigEntry<string> configEntry, InputFieldConfig config) : base(configEntry, config)
        {
        }

        protected override string Details()
        {
            var config = (InputFieldConfig)Config;
            return $"  {config.lineType}{(config.richText ? ", rich text" : "")}";
        }
    }

    public class IntSliderOption : BaseOption
    {
        public IntSliderOption(ConfigEntry<int> configEntry, IntSliderConfig config) : base(configEntry, config)
        {
        }

        protected override string Details()
        {
            var config = (IntSliderConfig)Config;
            return $"  {config.min}..{config.max}  \"{config.formatString}\"";
        }
    }

    public class SliderOption : BaseOption
    {
        public SliderOption(ConfigEntry<float> configEntry, SliderConfig config) : base(configEntry, config)
        {
        }

        protected override string Details()
        {
            var config = (SliderConfig)Config;
            return $"  {config.min}..{config.max}  \"{config.FormatString}\"";
        }
    }

    public class StepSliderOption : SliderOption
    {
        public StepSliderOption(ConfigEntry<float> configEntry, StepSliderConfig config) : base(configEntry, config)
        {
        }

        protected override string Details() => base.Details() + $"  step {((StepSliderConfig)Config).increment}";
    }

    public class ChoiceOption : BaseOption
    {
        public ChoiceOption(ConfigEntryBase configEntry, ChoiceConfig config) : base(configEntry, config)
        {
        }

        protected override string Details() => "  " + string.Join("/", System.Enum.GetNames(Entry.SettingType));
    }
}
