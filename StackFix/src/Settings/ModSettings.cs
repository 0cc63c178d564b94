/*
 * Declares the mod's configuration entries as static readonly fields of one static class, each
 * built once when the class is initialized from a section, a key, a description and a default,
 * plus a constraint for range and choice entries. Descriptions are assembled by small helpers:
 * Paragraph joins lines, the Vanilla overloads and NoVanilla append a line reporting the vanilla
 * value, and Note appends a marked remark. StackTypeDescription lists the stacking formulas an
 * item's own enum allows, taking names and wording from ItemStacking.Type. Each item has an enable
 * toggle in the General section and its tuning values in a section named after the item.
 */
using ConfigEntryExt;
using ConfigEntryExt.Constraints;
using StackFix.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace StackFix.Settings
{
    /// <summary>
    /// Static fields are initialized in textual order on first access to the class. The helpers
    /// above them are static methods rather than fields, so they can be called from any initializer
    /// regardless of position, and every description string is computed once at that moment, not on
    /// each read.
    /// </summary>
    internal static class ModSettings
    {
        /// <summary>
        /// Joins with a single "\n" and adds no trailing newline, so an empty string argument
        /// becomes a blank line. Helpers whose output already starts with "\n" (the Vanilla
        /// overloads, NoVanilla and Note) therefore get a blank line above them. For example,
        /// Paragraph("Enables X.", Vanilla(false)) gives "Enables X.", then a blank line, then the
        /// ItD.UserSetting text for "Vanilla value: Off".
        /// </summary>
        private static string Paragraph(params string[] lines) =>
            string.Join("\n", lines);

        /// <summary>
        /// Builds the description of a stacking-type choice from the members TEnum shares with
        /// ItemStacking.Type. The five choice entries below call it with their own small enums, so
        /// each shows only the formulas that entry can actually be set to.
        /// </summary>
        private static string StackTypeDescription<TEnum>() where TEnum: struct, Enum
        {
            // Rebuilt on every call, though the wording never varies. A kept type with no entry
            // here still gets a bullet, with the ItD.Sub fallback text in place of the wording.
            Dictionary<ItemStacking.Type, string> descs = new()
            {
                [ItemStacking.Type.Linear] = "effect increases by a fixed amount per stack",
                [ItemStacking.Type.Hyperbolic] = "effect increases with diminishing returns per stack, approaching a limit",
                [ItemStacking.Type.Reciprocal] = "effect decreases proportionally with diminishing returns per stack",
                [ItemStacking.Type.Exponential] = "effect compounds by a constant factor per stack. May increase or reduce a stat based on context"
            };
            // Enum.GetValues returns the members sorted by underlying value, so the bullets follow
            // ItemStacking.Type's order, not the order of TEnum's members or of the dictionary
            // above.
            IEnumerable<ItemStacking.Type> vals = Enum.GetValues(typeof(ItemStacking.Type)).Cast<ItemStacking.Type>();
            Type choiceEnumType = typeof(TEnum);
            // Matching is by member name through Enum.IsDefined with a string, which is
            // case-sensitive. A TEnum member named Linear is kept whatever number it has. A TEnum
            // member with no same-named ItemStacking.Type value is left out of the text while
            // remaining a selectable value. For BoxOfDynamiteCooldownStacking {Linear, Reciprocal,
            // Exponential}, three bullets result and Hyperbolic is skipped.
            IEnumerable<ItemStacking.Type> choices = vals.Where(
                t => Enum.IsDefined(choiceEnumType, t.ToString())
            );

            // The result is the fixed intro sentence, a blank line from the empty string, then one
            // line per kept type. Each line is "* " + ItD.UserSetting(name) + ": " + wording +
            // ".". If TEnum shares no names with ItemStacking.Type, the join is empty and the text
            // ends right after the intro and two newlines.
            return Paragraph(
                "Determines how the effect will scale based on the number of stacks you have of the item.",
                "",
                string.Join("\n", choices.Select(
                    t => "* " + ItD.UserSetting(t.ToString()) + ": " + (descs.TryGetValue(t, out var desc) ? desc : ItD.Sub("description not available")) + "."
                ))
            );
        }

        /// <summary>
        /// Used where the setting has no vanilla counterpart. It sends ItD.Sub("N/A") output as the
        /// value, so that output ends up embedded inside the "Vanilla value: ..." text handed to
        /// ItD.UserSetting.
        /// </summary>
        private static string NoVanilla() =>
            BasicVanillaFormat(ItD.Sub("N/A"));

        /// <summary>
        /// Shows booleans as On/Off rather than the True/False that ToString would give. Each bool
        /// entry below passes false, producing "Vanilla value: Off".
        /// </summary>
        private static string Vanilla(bool value) =>
            BasicVanillaFormat(value ? "On" : "Off");

        /// <summary>
        /// Surrounds the value with two ItD.Sub quote marks before formatting. StackingFormat uses
        /// it to display its vanilla template.
        /// </summary>
        private static string Vanilla(string value) =>
            BasicVanillaFormat(ItD.Sub("\"") + value + ItD.Sub("\""));

        /// <summary>
        /// Also serves int arguments. There is no int overload, and the TEnum overload is dropped
        /// because int fails its Enum constraint, so Vanilla(2) converts to Vanilla(2f) and both
        /// render the same way. ItD.V does the formatting; no caller here passes a format, so it is
        /// always null.
        /// </summary>
        private static string Vanilla(float value, string? format = null) =>
            BasicVanillaFormat(ItD.V(value, format));

        /// <summary>
        /// Boxes the enum and relies on string interpolation calling ToString, which yields the
        /// member name. For example, Vanilla(ChanceDollChanceStacking.Linear) yields "Vanilla
        /// value: Linear".
        /// </summary>
        private static string Vanilla<TEnum>(TEnum value) where TEnum: struct, Enum =>
            BasicVanillaFormat(value);

        /// <summary>
        /// Common tail of all four Vanilla overloads and of NoVanilla. The leading "\n", added on
        /// top of Paragraph's own separator, is what leaves a blank line above the vanilla line.
        /// </summary>
        private static string BasicVanillaFormat(object value) =>
            "\n" + ItD.UserSetting($"Vanilla value: {value}");

        /// <summary>
        /// Each note also starts with "\n", so consecutive notes are separated by blank lines. The
        /// "&lt; ! &gt;" marker and text pass through ItD.Sub together. ItD.Danger lines, by
        /// contrast, are handed to Paragraph without a leading newline, so they directly follow the
        /// line above with no gap.
        /// </summary>
        private static string Note(string note) => "\n" + ItD.Sub( $"< ! > {note}");

        /// <summary>
        /// All per-item toggles share the General section, while their tuning values live in an
        /// "Item: ..." section. Each toggle defaults to true while its description reports the
        /// vanilla value as Off.
        /// </summary>
        public static readonly ConfigEntryExt<bool> BolsteringLanternFixEnabled = new (
            section: "General",
            key: "Fix Bolstering Lantern",
            description: Paragraph(
                "Enables Bolstering Lantern tweaks.",
                Vanilla(false)
            ),
            defaultValue: true
        );

        /// <summary>
        /// Base and per-stack values come in pairs. The descriptions call the base the first-stack
        /// amount and the other the amount added for each further stack. Read that way, the
        /// defaults 6 and 4 describe 6 + 4 × 2 = 14 percent per buff stack at three item stacks.
        /// The range 4 to 8 includes the reported vanilla 6.5.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> BolsteringLanternAttackSpeedBase = new (
            section: "Item: Bolstering Lantern",
            key: "Base Attack Speed",
            description: Paragraph(
                "Percentage of attack speed each buff stack grants on the first item stack.",
                Vanilla(6.5f)
            ),
            defaultValue: 6f,
            constraint: new(min: 4f, max: 8f)
        );

        /// <summary>
        /// Range 2 to 6 includes the reported vanilla 3.5; the default is 4.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> BolsteringLanternAttackSpeedStack = new (
            section: "Item: Bolstering Lantern",
            key: "Attack Speed per Stack",
            description: Paragraph(
                "Additional percentage of attack speed each buff stack grants for every subsequent stack.",
                Vanilla(3.5f)
            ),
            defaultValue: 4f,
            constraint: new(min: 2f, max: 6f)
        );

        /// <summary>
        /// An integer entry whose description passes 3f. The float overload formats it exactly as
        /// an int literal would, since ints take the same path.
        /// </summary>
        public static readonly ConstrainedConfigEntry<int, RangeEntryConstraint<int>> BolsteringLanternCharacterCountMaxBase = new (
            section: "Item: Bolstering Lantern",
            key: "Base Max Character Count",
            description: Paragraph(
                "Maximum number of close allies and enemies that count towards the buff for the first stack.",
                Vanilla(3f)
            ),
            defaultValue: 3,
            constraint: new(min: 2, max: 6)
        );

        /// <summary>
        /// A minimum of 0 lets the maximum stay at the base value for all further stacks, per the
        /// description. The upper bound is 3.
        /// </summary>
        public static readonly ConstrainedConfigEntry<int, RangeEntryConstraint<int>> BolsteringLanternCharacterCountMaxStack = new (
            section: "Item: Bolstering Lantern",
            key: "Max Character Count per Stack",
            description: Paragraph(
                "Increased maximum number of close allies and enemies that count towards the buff for every subsequent stack.",
                Vanilla(1f)
            ),
            defaultValue: 1,
            constraint: new(min: 0, max: 3)
        );

        /// <summary>
        /// Same toggle shape as the other items: on by default, with a description reporting
        /// vanilla Off.
        /// </summary>
        public static readonly ConfigEntryExt<bool> BoxOfDynamiteFixEnabled = new (
            section: "General",
            key: "Fix Box of Dynamite",
            description: Paragraph(
                "Enables Box of Dynamite tweaks.",
                Vanilla(false)
            ),
            defaultValue: true
        );

        /// <summary>
        /// The default equals the reported vanilla 240; the range runs from 160 to 300.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> BoxOfDynamiteDamageBase = new (
            section: "Item: Box of Dynamite",
            key: "Base Damage",
            description: Paragraph(
                "Percentage of dynamite damage for the first stack.",
                Vanilla(240f)
            ),
            defaultValue: 240f,
            constraint: new(min: 160f, max: 300f)
        );

        /// <summary>
        /// The default of 0 differs from the reported vanilla 85, so by default extra stacks add no
        /// damage, per the description. Values above 120 are outside the range.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> BoxOfDynamiteDamageStack = new (
            section: "Item: Box of Dynamite",
            key: "Damage per Stack",
            description: Paragraph(
                "Additional percentage of dynamite damage for every subsequent stack.",
                Vanilla(85f)
            ),
            defaultValue: 0f,
            constraint: new(min: 0f, max: 120f)
        );

        /// <summary>
        /// The range 8 to 12 seconds is centered on the reported vanilla 10, which is also the
        /// default.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> BoxOfDynamiteCooldownBase = new (
            section: "Item: Box of Dynamite",
            key: "Base Cooldown",
            description: Paragraph(
                "Seconds of cooldown for the first stack.",
                Vanilla(10f)
            ),
            defaultValue: 10f,
            constraint: new(min: 8f, max: 12f)
        );

        /// <summary>
        /// The percentage is paired with BoxOfDynamiteCooldownStackType, which chooses how it
        /// compounds, and with BoxOfDynamiteCooldownCap, which the description calls the absolute
        /// minimum. The reported vanilla is 0 and the default is 10.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> BoxOfDynamiteCooldownStack = new (
            section: "Item: Box of Dynamite",
            key: "Cooldown Reduction per Stack",
            description: Paragraph(
                "Percentage of cooldown reduction for every subsequent stack.",
                Vanilla(0f)
            ),
            defaultValue: 10f,
            constraint: new(min: 0f, max: 15f)
        );

        /// <summary>
        /// Member names must match ItemStacking.Type names exactly, because StackTypeDescription
        /// matches by name. Renaming one drops it from the description text.
        /// </summary>
        public enum BoxOfDynamiteCooldownStacking { Linear, Reciprocal, Exponential }

        /// <summary>
        /// The description uses NoVanilla because the description reports no vanilla stacking type
        /// for this reduction. The ListEntryConstraint is given the enum's Type, and the default is
        /// Exponential.
        /// </summary>
        public static readonly ConstrainedConfigEntry<BoxOfDynamiteCooldownStacking, ListEntryConstraint<BoxOfDynamiteCooldownStacking>> BoxOfDynamiteCooldownStackType = new (
            section: "Item: Box of Dynamite",
            key: "Cooldown Reduction Stacking Type",
            description: Paragraph(
                StackTypeDescription<BoxOfDynamiteCooldownStacking>(),
                NoVanilla()
            ),
            defaultValue: BoxOfDynamiteCooldownStacking.Exponential,
            constraint: new(typeof(BoxOfDynamiteCooldownStacking))
        );

        /// <summary>
        /// The range is 0.25 to 2.5 seconds, with the default at the lower bound. The two Notes
        /// each add a blank line before their text, so the description ends with three separated
        /// lines after the main sentence.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> BoxOfDynamiteCooldownCap = new (
            section: "Item: Box of Dynamite",
            key: "Minimum Cooldown",
            description: Paragraph(
                "Absolute minimum seconds of cooldown.",
                NoVanilla(),
                Note("This setting is intended for performance, not balancing."),
                Note("Increase this to improve CPU performance at higher drone and stack counts.")
            ),
            defaultValue: 0.25f,
            constraint: new(min: 0.25f, max: 2.5f)
        );

        /// <summary>
        /// Toggle in the General section, on by default.
        /// </summary>
        public static readonly ConfigEntryExt<bool> BreachingFinFixEnabled = new (
            section: "General",
            key: "Fix Breaching Fin",
            description: Paragraph(
                "Enables Breaching Fin tweaks.",
                Vanilla(false)
            ),
            defaultValue: true
        );

        /// <summary>
        /// The range 0 to 2 has the reported vanilla 2 as its upper bound, so the vanilla amount
        /// stays reachable even though the default is 1.
        /// </summary>
        public static readonly ConstrainedConfigEntry<int, RangeEntryConstraint<int>> BreachingFinAirLaunchesBase = new (
            section: "Item: Breaching Fin",
            key: "Base Airborne Launches",
            description: Paragraph(
                "Maximum number of airborne launches for the first stack.",
                Vanilla(2)
            ),
            defaultValue: 1,
            constraint: new(min: 0, max: 2)
        );

        /// <summary>
        /// Same range as the base entry. A per-stack value of 0 keeps the launch count at the base
        /// value, per the description.
        /// </summary>
        public static readonly ConstrainedConfigEntry<int, RangeEntryConstraint<int>> BreachingFinAirLaunchesStack = new (
            section: "Item: Breaching Fin",
            key: "Airborne Launches per Stack",
            description: Paragraph(
                "Increased maximum number of airborne launches for every subsequent stack.",
                Vanilla(1)
            ),
            defaultValue: 1,
            constraint: new(min: 0, max: 2)
        );

        /// <summary>
        /// The Note text here is repeated word for word in BreachingFinDamageStack. The two are
        /// separate literals, so editing one does not change the other.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> BreachingFinDamageBase = new (
            section: "Item: Breaching Fin",
            key: "Base Damage",
            description: Paragraph(
                "Percentage of airborne increased damage per launch for the first stack.",
                Vanilla(10f),
                Note("If playing with Quality Mod, this setting may override or be overriden by Quality variants of the item. If you find that problematic, disable this fix in the General section.")
            ),
            defaultValue: 10f,
            constraint: new(min: 2f, max: 20f)
        );

        /// <summary>
        /// The default of 2 differs from the reported vanilla 0; the range is 0 to 10.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> BreachingFinDamageStack = new (
            section: "Item: Breaching Fin",
            key: "Damage per Stack",
            description: Paragraph(
                "Additional percentage of airborne increased damage per launch for every subsequent stack.",
                Vanilla(0f),
                Note("If playing with Quality Mod, this setting may override or be overriden by Quality variants of the item. If you find that problematic, disable this fix in the General section.")
            ),
            defaultValue: 2f,
            constraint: new(min: 0f, max: 10f)
        );

        /// <summary>
        /// The default equals the reported vanilla 15 seconds; the range is 10 to 20.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> BreachingFinCooldownBase = new (
            section: "Item: Breaching Fin",
            key: "Base Cooldown",
            description: Paragraph(
                "Base cooldown in seconds.",
                Vanilla(15f)
            ),
            defaultValue: 15f,
            constraint: new(min: 10f, max: 20f)
        );

        /// <summary>
        /// Paired with BreachingFinCooldownStackType and BreachingFinCooldownCap in the same way as
        /// the Box of Dynamite cooldown entries.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> BreachingFinCooldownStack = new (
            section: "Item: Breaching Fin",
            key: "Cooldown Reduction per Stack",
            description: Paragraph(
                "Percentage of cooldown reduction for every subsequent stack.",
                Vanilla(0f)
            ),
            defaultValue: 1f,
            constraint: new(min: 0f, max: 10f)
        );

        /// <summary>
        /// Names must match ItemStacking.Type for StackTypeDescription to list them.
        /// </summary>
        public enum BreachingFinCooldownStacking { Linear, Reciprocal, Exponential }

        /// <summary>
        /// The ItD.Danger warning follows the NoVanilla line directly, with no blank line between
        /// them. The warning names Linear, although Linear remains a valid choice.
        /// </summary>
        public static readonly ConstrainedConfigEntry<BreachingFinCooldownStacking, ListEntryConstraint<BreachingFinCooldownStacking>> BreachingFinCooldownStackType = new (
            section: "Item: Breaching Fin",
            key: "Cooldown Reduction Stacking Type",
            description: Paragraph(
                StackTypeDescription<BreachingFinCooldownStacking>(),
                NoVanilla(),
                ItD.Danger("Not recommended: Linear")
            ),
            defaultValue: BreachingFinCooldownStacking.Exponential,
            constraint: new(typeof(BreachingFinCooldownStacking))
        );

        /// <summary>
        /// The range 0.5 to 10 seconds sits below the base cooldown range of 10 to 20, so the floor
        /// can be set under any base value. The default is 5.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> BreachingFinCooldownCap = new (
            section: "Item: Breaching Fin",
            key: "Minimum Cooldown",
            description: Paragraph(
                "Absolute minimum seconds of cooldown.",
                NoVanilla()
            ),
            defaultValue: 5f,
            constraint: new(min: 0.5f, max: 10f)
        );

        /// <summary>
        /// Toggle in the General section, on by default.
        /// </summary>
        public static readonly ConfigEntryExt<bool> ChanceDollFixEnabled = new (
            section: "General",
            key: "Fix Chance Doll",
            description: Paragraph(
                "Enables Chance Doll tweaks.",
                Vanilla(false)
            ),
            defaultValue: true
        );

        /// <summary>
        /// The reported vanilla 40 is the upper bound of the range 10 to 40; the default is 25.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> ChanceDollChanceBase = new (
            section: "Item: Chance Doll",
            key: "Base Chance",
            description: Paragraph(
                "Improved reward chance percentage for the first stack.",
                Vanilla(40f)
            ),
            defaultValue: 25f,
            constraint: new(min: 10f, max: 40f)
        );

        /// <summary>
        /// The default of 25 equals the base default. The range minimum of 5 means each extra stack
        /// adds something.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> ChanceDollChanceStack = new (
            section: "Item: Chance Doll",
            key: "Chance per Stack",
            description: Paragraph(
                "Improved reward additional chance percentage for every subsequent stack.",
                Vanilla(10f)
            ),
            defaultValue: 25f,
            constraint: new(min: 5f, max: 40f)
        );

        /// <summary>
        /// Only Linear and Hyperbolic are offered, so StackTypeDescription lists those two bullets.
        /// </summary>
        public enum ChanceDollChanceStacking { Linear, Hyperbolic }

        /// <summary>
        /// Unlike the cooldown choices, this entry reports a vanilla type, Linear, through the
        /// generic Vanilla overload; the default is Hyperbolic.
        /// </summary>
        public static readonly ConstrainedConfigEntry<ChanceDollChanceStacking, ListEntryConstraint<ChanceDollChanceStacking>> ChanceDollChanceStackType = new (
            section: "Item: Chance Doll",
            key: "Chance Stacking Type",
            description: Paragraph(
                StackTypeDescription<ChanceDollChanceStacking>(),
                Vanilla(ChanceDollChanceStacking.Linear)
            ),
            defaultValue: ChanceDollChanceStacking.Hyperbolic,
            constraint: new(typeof(ChanceDollChanceStacking))
        );

        /// <summary>
        /// Toggle in the General section, on by default.
        /// </summary>
        public static readonly ConfigEntryExt<bool> ChronicExpansionFixEnabled = new (
            section: "General",
            key: "Fix Chronic Expansion",
            description: Paragraph(
                "Enables Chronic Expansion tweaks.",
                Vanilla(false)
            ),
            defaultValue: true
        );

        /// <summary>
        /// The range 2 to 4 includes the reported vanilla 3.5; the default is 3.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> ChronicExpansionDamageBase = new (
            section: "Item: Chronic Expansion",
            key: "Base Damage",
            description: Paragraph(
                "Percentage of damage each buff stack grants on the first item stack.",
                Vanilla(3.5f)
            ),
            defaultValue: 3f,
            constraint: new(min: 2f, max: 4f)
        );

        /// <summary>
        /// The range 0 to 2 includes the reported vanilla 1; the default is 1.5.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> ChronicExpansionDamageStack = new (
            section: "Item: Chronic Expansion",
            key: "Damage per Stack",
            description: Paragraph(
                "Additional percentage of damage each buff stack grants for every subsequent stack.",
                Vanilla(1f)
            ),
            defaultValue: 1.5f,
            constraint: new(min: 0f, max: 2f)
        );

        /// <summary>
        /// The default equals the reported vanilla 10; the range is 6 to 12.
        /// </summary>
        public static readonly ConstrainedConfigEntry<int, RangeEntryConstraint<int>> ChronicExpansionComboMaxBase = new (
            section: "Item: Chronic Expansion",
            key: "Base Max Combo",
            description: Paragraph(
                "Maximum combo the buff can reach on the first stack.",
                Vanilla(10)
            ),
            defaultValue: 10,
            constraint: new(min: 6, max: 12)
        );

        /// <summary>
        /// The default of 2 is below the reported vanilla 5. The upper bound of 6 still admits the
        /// vanilla value.
        /// </summary>
        public static readonly ConstrainedConfigEntry<int, RangeEntryConstraint<int>> ChronicExpansionComboMaxStack = new (
            section: "Item: Chronic Expansion",
            key: "Max Combo per Stack",
            description: Paragraph(
                "Increased maximum combo the buff can reach per every subsequent stack.",
                Vanilla(5)
            ),
            defaultValue: 2,
            constraint: new(min: 0, max: 6)
        );

        /// <summary>
        /// Toggle in the General section, on by default.
        /// </summary>
        public static readonly ConfigEntryExt<bool> EclipseLiteFixEnabled = new (
            section: "General",
            key: "Fix Eclipse Lite",
            description: Paragraph(
                "Enables Eclipse Lite tweaks.",
                Vanilla(false)
            ),
            defaultValue: true
        );

        /// <summary>
        /// Values are percentages of max health per second of cooldown, per the description. The
        /// range 0.25 to 1.5 includes the reported vanilla 1.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> EclipseLiteBarrierBase = new (
            section: "Item: Eclipse Lite",
            key: "Base Cooldown Barrier",
            description: Paragraph(
                "Percentage of max health gained in barrier for every second of a skill's cooldown for the first stack.",
                Vanilla(1f)
            ),
            defaultValue: 0.5f,
            constraint: new(min: 0.25f, max: 1.5f)
        );

        /// <summary>
        /// The minimum of 0.1 means the per-stack gain cannot be switched off. The default is 0.5.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> EclipseLiteBarrierStack = new (
            section: "Item: Eclipse Lite",
            key: "Cooldown Barrier per Stack",
            description: Paragraph(
                "Additional percentage of max health gained in barrier for every second of a skill's cooldown for every subsequent stack.",
                Vanilla(0.25f)
            ),
            defaultValue: 0.5f,
            constraint: new(min: 0.1f, max: 1f)
        );

        /// <summary>
        /// Linear and Hyperbolic only; the names must match ItemStacking.Type.
        /// </summary>
        public enum EclipseLiteBarrierStacking { Linear, Hyperbolic }

        /// <summary>
        /// Reports vanilla Linear through the generic Vanilla overload; the default is Hyperbolic.
        /// </summary>
        public static readonly ConstrainedConfigEntry<EclipseLiteBarrierStacking, ListEntryConstraint<EclipseLiteBarrierStacking>> EclipseLiteBarrierStackType = new (
            section: "Item: Eclipse Lite",
            key: "Cooldown Barrier Stacking Type",
            description: Paragraph(
                StackTypeDescription<EclipseLiteBarrierStacking>(),
                Vanilla(EclipseLiteBarrierStacking.Linear)
            ),
            defaultValue: EclipseLiteBarrierStacking.Hyperbolic,
            constraint: new(typeof(EclipseLiteBarrierStacking))
        );

        /// <summary>
        /// Toggle in the General section, on by default.
        /// </summary>
        public static readonly ConfigEntryExt<bool> FaradaySpurFixEnabled = new (
            section: "General",
            key: "Fix Faraday Spur",
            description: Paragraph(
                "Enables Faraday Spur tweaks.",
                Vanilla(false)
            ),
            defaultValue: true
        );

        /// <summary>
        /// Every Faraday Spur range starts at 0. In this entry the reported vanilla 160 is the
        /// upper bound, so the default of 70 can be raised back to, but not past, the vanilla
        /// amount.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> FaradaySpurMoveSpeedBase = new (
            section: "Item: Faraday Spur",
            key: "Base Movement Speed",
            description: Paragraph(
                "Bonus movement speed percentage at maximum charge for the first stack.",
                Vanilla(160f)
            ),
            defaultValue: 70f,
            constraint: new(min: 0f, max: 160f)
        );

        /// <summary>
        /// The per-stack range reuses the base entry's 0 to 160 bounds; the default is 30.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> FaradaySpurMoveSpeedStack = new (
            section: "Item: Faraday Spur",
            key: "Movement Speed per Stack",
            description: Paragraph(
                "Increased bonus movement speed percentage at maximum charge for every subsequent stack.",
                Vanilla(0f)
            ),
            defaultValue: 30f,
            constraint: new(min: 0f, max: 160f)
        );

        /// <summary>
        /// The max of 200 is an int literal converted to float by the constraint constructor; it
        /// equals the reported vanilla.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> FaradaySpurJumpHeightBase = new (
            section: "Item: Faraday Spur",
            key: "Base Jump Height",
            description: Paragraph(
                "Bonus jump height percentage at maximum charge for the first stack.",
                Vanilla(200f)
            ),
            defaultValue: 80f,
            constraint: new(min: 0f, max: 200)
        );

        /// <summary>
        /// The range 0 to 200 mirrors the base jump height bounds; the default is 40.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> FaradaySpurJumpHeightStack = new (
            section: "Item: Faraday Spur",
            key: "Jump Height per Stack",
            description: Paragraph(
                "Increased bonus jump height percentage at maximum charge for every subsequent stack.",
                Vanilla(0f)
            ),
            defaultValue: 40f,
            constraint: new(min: 0f, max: 200f)
        );

        /// <summary>
        /// The reported vanilla 400 is the upper bound; the default is 360.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> FaradaySpurDamageBase = new (
            section: "Item: Faraday Spur",
            key: "Base Discharge Damage",
            description: Paragraph(
                "Explosion damage percentage for the first stack.",
                Vanilla(400f)
            ),
            defaultValue: 360f,
            constraint: new(min: 0f, max: 400f)
        );

        /// <summary>
        /// The default of 0 replaces the reported vanilla 280, so extra stacks add no damage by
        /// default, per the description.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> FaradaySpurDamageStack = new (
            section: "Item: Faraday Spur",
            key: "Discharge Damage per Stack",
            description: Paragraph(
                "Increased explosion damage percentage for every subsequent stack.",
                Vanilla(280f)
            ),
            defaultValue: 0f,
            constraint: new(min: 0f, max: 400f)
        );

        /// <summary>
        /// The default equals the reported vanilla 32.3 meters; the range extends to 44.5.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> FaradaySpurDistanceBase = new (
            section: "Item: Faraday Spur",
            key: "Base Discharge Distance",
            description: Paragraph(
                "Explosion radius (in meters) for the first stack.",
                Vanilla(32.3f)
            ),
            defaultValue: 32.3f,
            constraint: new(min: 0f, max: 44.5f)
        );

        /// <summary>
        /// The reported vanilla 7.5 is both the default and the upper bound, so this value can only
        /// be lowered.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> FaradaySpurDistanceStack = new (
            section: "Item: Faraday Spur",
            key: "Discharge Distance per Stack",
            description: Paragraph(
                "Increased explosion radius (in meters) for every subsequent stack.",
                Vanilla(7.5f)
            ),
            defaultValue: 7.5f,
            constraint: new(min: 0f, max: 7.5f)
        );

        /// <summary>
        /// These names are not stacking types and are never passed to StackTypeDescription.
        /// </summary>
        public enum FaradaySpurCategory { Damage, Utility }

        /// <summary>
        /// The default Utility is passed positionally as the fourth argument, the slot the other
        /// entries fill with a named defaultValue. Its Note says a change mid-run applies from the
        /// next stage.
        /// </summary>
        public static readonly ConstrainedConfigEntry<FaradaySpurCategory, ListEntryConstraint<FaradaySpurCategory>> FaradaySpurSelectedCategory = new (
            section: "Item: Faraday Spur",
            key: "Category",
            description: Paragraph(
                "Determines which kind of category chest can contain this item.",
                Vanilla(FaradaySpurCategory.Damage),
                Note("This setting will take effect next stage if changed during a run.")
            ),
            FaradaySpurCategory.Utility,
            constraint: new(typeof(FaradaySpurCategory))
        );

        /// <summary>
        /// Mod-wide toggle in the General section, on by default, with a description reporting
        /// vanilla Off.
        /// </summary>
        public static readonly ConfigEntryExt<bool> Enabled = new (
            section: "General",
            key: "Enable Mod",
            description: Paragraph(
                "Enables the mod.",
                Vanilla(false)
            ),
            defaultValue: true
        );

        /// <summary>
        /// The description ties this toggle to settings whose stacking formula is configurable and
        /// differs from vanilla.
        /// </summary>
        public static readonly ConfigEntryExt<bool> ShowStackingType = new (
            section: "General",
            key: "Display Non-Vanilla Stacking Types",
            description: Paragraph(
                "Determines whether to display the configured stacking type for any setting with a configurable stacking formula when it differs from vanilla.",
                Vanilla(false)
            ),
            defaultValue: true
        );

        /// <summary>
        /// A plain string entry with no constraint, so any text is accepted. The description lists
        /// the {N}, {TL}, {TU} and {TC} placeholders, each passed through ItD.Utility. The vanilla
        /// template "({N} per stack)" is shown through the quoting string overload, while the
        /// default adds ", {TL}".
        /// </summary>
        public static readonly ConfigEntryExt<string> StackingFormat = new (
            section: "General",
            key: "Stacking Type Display Format",
            description: Paragraph(
                "Template used to display non-vanilla stacking types.",
                "",
                "* " + ItD.Utility("{N}") + ": the number that scales per stack, e.g. \"+20%\", \"+1\", \"-44.5%\"",
                "* " + ItD.Utility("{TL}") + ": the stacking type in lowercase, e.g. \"linear\", \"reciprocal\"",
                "* " + ItD.Utility("{TU}") + ": the stacking type in uppercase, e.g. \"HYPERBOLIC\"",
                "* " + ItD.Utility("{TC}") + ": the stacking type w/ first letter capitalized, e.g. \"Exponential\"",
                Vanilla("(" + ItD.Utility("{N}") + " per stack)")
            ),
            defaultValue: "({N} per stack, {TL})"
        );

        /// <summary>
        /// A single-member enum used only by the Megumin entry below.
        /// </summary>
        public enum Megu { Megumin }

        /// <summary>
        /// Sits alone in its own section. Its description is ItD.Health output used directly rather
        /// than a Paragraph, and its default is the enum's one member.
        /// </summary>
        public static readonly ConfigEntryExt<Megu> Megumin = new (
            section: "Megumin",
            key: "Megumin",
            description: ItD.Health("Megumin"),
            defaultValue: Megu.Megumin
        );

        /// <summary>
        /// Toggle in the General section, on by default.
        /// </summary>
        public static readonly ConfigEntryExt<bool> LuminousShotFixEnabled = new (
            section: "General",
            key: "Fix Luminous Shot",
            description: Paragraph(
                "Enables Luminous Shot tweaks.",
                Vanilla(false)
            ),
            defaultValue: true
        );

        /// <summary>
        /// The description stresses TOTAL damage. The range 80 to 190 includes the reported vanilla
        /// 175; the default is 140.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> LuminousShotDamageBase = new (
            section: "Item: Luminous Shot",
            key: "Base Damage",
            description: Paragraph(
                "Percentage of lightning strike TOTAL damage for the first stack.",
                Vanilla(175f)
            ),
            defaultValue: 140f,
            constraint: new(min: 80f, max: 190f)
        );

        /// <summary>
        /// The range 0 to 80 includes the reported vanilla 50; the default is 60.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> LuminousShotDamageStack = new (
            section: "Item: Luminous Shot",
            key: "Damage per Stack",
            description: Paragraph(
                "Additional percentage of lightning strike TOTAL damage for every subsequent stack.",
                Vanilla(50f)
            ),
            defaultValue: 60f,
            constraint: new(min: 0f, max: 80f)
        );

        /// <summary>
        /// The range 3 to 6 includes the reported vanilla 5. The default of 3 is the lower bound.
        /// </summary>
        public static readonly ConstrainedConfigEntry<int, RangeEntryConstraint<int>> LuminousShotChargesMaxBase = new (
            section: "Item: Luminous Shot",
            key: "Base Max Charges",
            description: Paragraph(
                "Maximum number of charges for the first stack.",
                Vanilla(5)
            ),
            defaultValue: 3,
            constraint: new(min: 3, max: 6)
        );

        /// <summary>
        /// The default equals the reported vanilla 1; the range is 0 to 2.
        /// </summary>
        public static readonly ConstrainedConfigEntry<int, RangeEntryConstraint<int>> LuminousShotChargesMaxStack = new (
            section: "Item: Luminous Shot",
            key: "Max Charges per Stack",
            description: Paragraph(
                "Increased maximum number of charges for every subsequent stack.",
                Vanilla(1)
            ),
            defaultValue: 1,
            constraint: new(min: 0, max: 2)
        );

        /// <summary>
        /// The range 0 to 30 includes the reported vanilla 20; the default is 10.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> LuminousShotCooldownReductionBase = new (
            section: "Item: Luminous Shot",
            key: "Base Cooldown Reduction",
            description: Paragraph(
                "Percentage of Secondary skill cooldown reduction for the first stack.",
                Vanilla(20f)
            ),
            defaultValue: 10f,
            constraint: new(min: 0f, max: 30f)
        );

        /// <summary>
        /// Both the default and the reported vanilla are 0, and the range tops out at 5. Any value
        /// here is shaped by LuminousShotCooldownReductionStackType.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> LuminousShotCooldownReductionStack = new (
            section: "Item: Luminous Shot",
            key: "Cooldown Reduction per Stack",
            description: Paragraph(
                "Percentage of Secondary skill cooldown reduction for every subsequent stack.",
                Vanilla(0f)
            ),
            defaultValue: 0f,
            constraint: new(min: 0f, max: 5f)
        );

        /// <summary>
        /// Names must match ItemStacking.Type for StackTypeDescription to list them.
        /// </summary>
        public enum LuminousShotCooldownReductionStacking { Linear, Reciprocal, Exponential }

        /// <summary>
        /// Unlike the other cooldown choices, this entry defaults to Reciprocal rather than
        /// Exponential. Its ItD.Danger line follows the NoVanilla line with no gap.
        /// </summary>
        public static readonly ConstrainedConfigEntry<LuminousShotCooldownReductionStacking, ListEntryConstraint<LuminousShotCooldownReductionStacking>> LuminousShotCooldownReductionStackType = new (
            section: "Item: Luminous Shot",
            key: "Cooldown Reduction Stacking Type",
            description: Paragraph(
                StackTypeDescription<LuminousShotCooldownReductionStacking>(),
                NoVanilla(),
                ItD.Danger("Not recommended: Linear")
            ),
            defaultValue: LuminousShotCooldownReductionStacking.Reciprocal,
            constraint: new(typeof(LuminousShotCooldownReductionStacking))
        );

        /// <summary>
        /// Toggle in the General section, on by default.
        /// </summary>
        public static readonly ConfigEntryExt<bool> NetworkedSufferingFixEnabled = new (
            section: "General",
            key: "Fix Networked Suffering",
            description: Paragraph(
                "Enables Networked Suffering tweaks.",
                Vanilla(false)
            ),
            defaultValue: true
        );

        /// <summary>
        /// The range 2 to 8 includes the reported vanilla 4; the default is 3.
        /// </summary>
        public static readonly ConstrainedConfigEntry<int, RangeEntryConstraint<int>> NetworkedSufferingSpreadBase = new (
            section: "Item: Networked Suffering",
            key: "Base Virus Spread",
            description: Paragraph(
                "Maximum number of infected enemies for the first stack.",
                Vanilla(4)
            ),
            defaultValue: 3,
            constraint: new(min: 2, max: 8)
        );

        /// <summary>
        /// The default equals the reported vanilla 2; the range is 0 to 4.
        /// </summary>
        public static readonly ConstrainedConfigEntry<int, RangeEntryConstraint<int>> NetworkedSufferingSpreadStack = new (
            section: "Item: Networked Suffering",
            key: "Virus Spread per Stack",
            description: Paragraph(
                "Increased maximum number of infected enemies for every subsequent stack.",
                Vanilla(2)
            ),
            defaultValue: 2,
            constraint: new(min: 0, max: 4)
        );

        /// <summary>
        /// The range 5 to 50 includes the reported vanilla 45; the default is 35.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> NetworkedSufferingDamageBase = new (
            section: "Item: Networked Suffering",
            key: "Base Damage",
            description: Paragraph(
                "Virus damage percentage for the first stack.",
                Vanilla(45f)
            ),
            defaultValue: 35f,
            constraint: new(min: 5f, max: 50f)
        );

        /// <summary>
        /// The default of 1 differs from the reported vanilla 0; the range is 0 to 10.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> NetworkedSufferingDamageStack = new (
            section: "Item: Networked Suffering",
            key: "Damage per Stack",
            description: Paragraph(
                "Increased virus damage percentage for every subsequent stack.",
                Vanilla(0f)
            ),
            defaultValue: 1f,
            constraint: new(min: 0f, max: 10f)
        );

        /// <summary>
        /// Toggle in the General section, on by default.
        /// </summary>
        public static readonly ConfigEntryExt<bool> PrayerBeadsFixEnabled = new (
            section: "General",
            key: "Fix Prayer Beads",
            description: Paragraph(
                "Enables Prayer Beads tweaks.",
                Vanilla(false)
            ),
            defaultValue: true
        );

        /// <summary>
        /// The range 10 to 30 includes the reported vanilla 20; the default of 10 is the lower
        /// bound.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> PrayerBeadsStatsBase = new (
            section: "Item: Prayer Beads",
            key: "Base Extra Stats",
            description: Paragraph(
                "Stored extra stat gains percentage for the first stack.",
                Vanilla(20f)
            ),
            defaultValue: 10f,
            constraint: new(min: 10f, max: 30f)
        );

        /// <summary>
        /// The minimum of 5 equals the reported vanilla, so extra stacks always add at least that
        /// much, per the description.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> PrayerBeadsStatsStack = new (
            section: "Item: Prayer Beads",
            key: "Extra Stats per Stack",
            description: Paragraph(
                "Additional stored extra stat gains percentage for every subsequent stack.",
                Vanilla(5f)
            ),
            defaultValue: 10f,
            constraint: new(min: 5f, max: 25f)
        );

        /// <summary>
        /// Toggle in the General section, on by default.
        /// </summary>
        public static readonly ConfigEntryExt<bool> SonorousWhispersFixEnabled = new (
            section: "General",
            key: "Fix Sonorous Whispers",
            description: Paragraph(
                "Enables Sonorous Whispers tweaks.",
                Vanilla(false)
            ),
            defaultValue: true
        );

        /// <summary>
        /// Vanilla(5) is an int and goes through the float overload as 5f. The default of 0, the
        /// range minimum, means the first stack grants no drop chance by the description's reading.
        /// The upper bound of 5 equals the value given as vanilla.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> SonorousWhispersChanceBase = new (
            section: "Item: Sonorous Whispers",
            key: "Base Elite Drop Chance",
            description: Paragraph(
                "Chance percentage for elite monsters to drop an item for the first stack.",
                Vanilla(5),
                Note("Vanilla value is incorrectly reported as 4, but is actually 5. Trust me bro.")
            ),
            defaultValue: 0f,
            constraint: new(min: 0f, max: 5f)
        );

        /// <summary>
        /// With the base at 0, this per-stack value alone determines the chance beyond the first
        /// stack, per the descriptions. The default is 2.5.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> SonorousWhispersChanceStack = new (
            section: "Item: Sonorous Whispers",
            key: "Elite Drop Chance per Stack",
            description: Paragraph(
                "Additional chance percentage for elite monsters to drop an item for every subsequent stack.",
                Vanilla(1f)
            ),
            defaultValue: 2.5f,
            constraint: new(min: 0f, max: 5f)
        );

        /// <summary>
        /// Linear and Hyperbolic only; the names must match ItemStacking.Type.
        /// </summary>
        public enum SonorousWhispersChanceStacking { Linear, Hyperbolic }

        /// <summary>
        /// The default Linear equals the reported vanilla type, unlike the Chance Doll and Eclipse
        /// Lite choices.
        /// </summary>
        public static readonly ConstrainedConfigEntry<SonorousWhispersChanceStacking, ListEntryConstraint<SonorousWhispersChanceStacking>> SonorousWhispersChanceStackType = new (
            section: "Item: Sonorous Whispers",
            key: "Elite Drop Chance Stacking Type",
            description: Paragraph(
                StackTypeDescription<SonorousWhispersChanceStacking>(),
                Vanilla(SonorousWhispersChanceStacking.Linear)
            ),
            defaultValue: SonorousWhispersChanceStacking.Linear,
            constraint: new(typeof(SonorousWhispersChanceStacking))
        );

        /// <summary>
        /// Toggle in the General section, on by default.
        /// </summary>
        public static readonly ConfigEntryExt<bool> WarpedEchoFixEnabled = new (
            section: "General",
            key: "Fix Warped Echo",
            description: Paragraph(
                "Enables Warped Echo tweaks.",
                Vanilla(false)
            ),
            defaultValue: true
        );

        /// <summary>
        /// The reported vanilla 10 is the upper bound of the range 1 to 10; the default is 5.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> WarpedEchoDamageReductionBase = new (
            section: "Item: Warped Echo",
            key: "Base Damage Reduction",
            description: Paragraph(
                "Percentage of damage reduction for the first stack.",
                Vanilla(10f)
            ),
            defaultValue: 5f,
            constraint: new(min: 1f, max: 10f)
        );

        /// <summary>
        /// The range 0 to 8 and default 5 are read together with
        /// WarpedEchoDamageReductionStackType, which picks the formula.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> WarpedEchoDamageReductionStack = new (
            section: "Item: Warped Echo",
            key: "Damage Reduction per Stack",
            description: Paragraph(
                "Additional percentage of damage reduction for every subsequent stack.",
                Vanilla(0f)
            ),
            defaultValue: 5f,
            constraint: new(min: 0f, max: 8f)
        );

        /// <summary>
        /// The only stacking enum offering Hyperbolic and Exponential together without Reciprocal.
        /// StackTypeDescription lists those three bullets in ItemStacking.Type order.
        /// </summary>
        public enum WarpedEchoDamageReductionStacking { Linear, Hyperbolic, Exponential }

        /// <summary>
        /// The ItD.Danger line names two of the three choices, leaving Hyperbolic, the default, as
        /// the one not warned against.
        /// </summary>
        public static readonly ConstrainedConfigEntry<WarpedEchoDamageReductionStacking, ListEntryConstraint<WarpedEchoDamageReductionStacking>> WarpedEchoDamageReductionStackType = new (
            section: "Item: Warped Echo",
            key: "Damage Reduction Stacking Type",
            description: Paragraph(
                StackTypeDescription<WarpedEchoDamageReductionStacking>(),
                NoVanilla(),
                ItD.Danger("Not recommended: Linear, Exponential")
            ),
            defaultValue: WarpedEchoDamageReductionStacking.Hyperbolic,
            constraint: new(typeof(WarpedEchoDamageReductionStacking))
        );

        /// <summary>
        /// The default equals the reported vanilla 3; the range is 2 to 6.
        /// </summary>
        public static readonly ConstrainedConfigEntry<int, RangeEntryConstraint<int>> WarpedEchoDamageSpreadBase = new (
            section: "Item: Warped Echo",
            key: "Base Damage Spread",
            description: Paragraph(
                "Damage spread instances for the first stack.",
                Vanilla(3)
            ),
            defaultValue: 3,
            constraint: new(min: 2, max: 6)
        );

        /// <summary>
        /// The default of 0 differs from the reported vanilla 1, keeping the spread count at the
        /// base value, per the description.
        /// </summary>
        public static readonly ConstrainedConfigEntry<int, RangeEntryConstraint<int>> WarpedEchoDamageSpreadStack = new (
            section: "Item: Warped Echo",
            key: "Damage Spread per Stack",
            description: Paragraph(
                "Additional damage spread instances for every subsequent stack.",
                Vanilla(1)
            ),
            defaultValue: 0,
            constraint: new(min: 0, max: 2)
        );

        /// <summary>
        /// Same range and default as BreachingFinCooldownBase: 10 to 20 seconds, with a default of
        /// 15.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> WarpedEchoCooldownBase = new (
            section: "Item: Warped Echo",
            key: "Base Cooldown",
            description: Paragraph(
                "Base cooldown in seconds.",
                Vanilla(15f)
            ),
            defaultValue: 15f,
            constraint: new(min: 10f, max: 20f)
        );

        /// <summary>
        /// The default of 2.5 differs from the reported vanilla 0. Unlike the other two cooldown
        /// pairs, this item has no minimum-cooldown entry.
        /// </summary>
        public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> WarpedEchoCooldownStack = new (
            section: "Item: Warped Echo",
            key: "Cooldown Reduction per Stack",
            description: Paragraph(
                "Percentage of cooldown reduction for every subsequent stack.",
                Vanilla(0f)
            ),
            defaultValue: 2.5f,
            constraint: new(min: 0f, max: 10f)
        );

        /// <summary>
        /// Names must match ItemStacking.Type for StackTypeDescription to list them.
        /// </summary>
        public enum WarpedEchoCooldownStacking { Linear, Reciprocal, Exponential }

        /// <summary>
        /// Defaults to Exponential. The ItD.Danger warning names Linear and follows the NoVanilla
        /// line with no blank line.
        /// </summary>
        public static readonly ConstrainedConfigEntry<WarpedEchoCooldownStacking, ListEntryConstraint<WarpedEchoCooldownStacking>> WarpedEchoCooldownStackType = new (
            section: "Item: Warped Echo",
            key: "Cooldown Reduction Stacking Type",
            description: Paragraph(
                StackTypeDescription<WarpedEchoCooldownStacking>(),
                NoVanilla(),
                ItD.Danger("Not recommended: Linear")
            ),
            defaultValue: WarpedEchoCooldownStacking.Exponential,
            constraint: new(typeof(WarpedEchoCooldownStacking))
        );
    }
}
