/*
 * Changes the Prayer Beads stat growth by patching a non-public CharacterBody instance method
 * whose name begins with the RecalculateStats bead-stats prefix. The method is looked up by
 * reflection and hooked with a MonoMod ILHook kept in a field. Its two float literals, 0.2 for the
 * base and 0.05 per stack, are each followed by a delegate that substitutes the configured
 * percentage divided by 100 while the fix is enabled. Settings, the description overlay and the
 * LookingGlass stat read the same two entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using ConfigEntryExt;
using JetBrains.Annotations;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using StackFix.Compat;
using StackFix.Settings;
using StackFix.Utils;

namespace StackFix.Items.Impl
{
    internal sealed class PrayerBeads : ItemFix
    {
        // Linear stacking (Default: base = 20%, stack = 5%)
        // Example: Base 20, Stack 5: 20% bonus → +5% → +5% → +5% → ...
        private const float VANILLA_STATS_BASE = 0.2f; // actually 20%
        private const float VANILLA_STATS_STACK = 0.05f; // actually 5%

        // fake consts (yes literally fake, hooray)
        private const float VANILLA_STATS_BASE_PERCENT = 20f;
        private const float VANILLA_STATS_STACK_PERCENT = 5f;

        /// <summary>
        /// Both entries are percentages, so 20 means 20%.
        /// </summary>
        private ConfigEntry<float> statsBase = null!;
        private ConfigEntry<float> statsStack = null!;

        private const string THAT_FUCKING_METHOD_I_HATE = "<RecalculateStats>g__CalculateAppliedBeadStats";
        private ILHook? calculateAppliedBeadStatsHook;

        public override ItemDef ItemDef => DLC2Content.Items.ExtraStatsOnLevelUp;

        public override void RegisterSettings(BaseUnityPlugin plugin)
        {
            FixEnabled = RegisterSetting(plugin, ModSettings.PrayerBeadsFixEnabled);
            statsBase = RegisterSetting(plugin, ModSettings.PrayerBeadsStatsBase);
            statsStack = RegisterSetting(plugin, ModSettings.PrayerBeadsStatsStack);
        }

        public override void RegisterRiskOfOptionsSettings()
        {
            RiskOfOptionsCompat.AddCheckboxOption(ModSettings.PrayerBeadsFixEnabled);
            RiskOfOptionsCompat.AddSliderOption(ModSettings.PrayerBeadsStatsBase, new RiskOfOptionsCompat.AddFloatSliderOptionConfig(false, "{0:0.##}", "", "%", 0.01f));
            RiskOfOptionsCompat.AddSliderOption(ModSettings.PrayerBeadsStatsStack, new RiskOfOptionsCompat.AddFloatSliderOptionConfig(false, "{0:0.##}", "+", "%", 0.01f));
        }

        protected override void RegisterLookingGlassStats()
        {
            LookingGlassCompat.AddItem(ItemDef,
                new LookingGlassCompat.StatEntry<Func<int, float>>("Stored Stats", LookingGlassCompat.StatType.Utility, LookingGlassCompat.StatUnits.Percentage, itemCount => ItemStacking.Linear(StatsBase, StatsStack, itemCount)));
        }

        protected override List<LanguageAPI.LanguageOverlay> GetDescriptionOverlays()
        {
            float statsBase = this.statsBase.Value;
            float statsStack = this.statsStack.Value;

            LanguageAPI.LanguageOverlay langOverlay = LanguageAPI.AddOverlay(ItemDef.descriptionToken, $"Grows by gaining experience, storing {ItD.Utility($"{statsBase}%")}{ItD.Stack(statsStack, "+{0:0.##}%", 0.1f)} bonus stats ({ItD.Healing("health")}, {ItD.Healing("regeneration")}, and {ItD.Damage("damage")}). On removal, gain all stored stats.");
            if (ItemQualitiesCompat.Installed)
            {
                // The ReplacementPattern pairs the vanilla highlighted "20% (+5% per stack)" text
                // with the configured values. The quality overlays therefore show the new numbers
                // too.
                List<LanguageAPI.LanguageOverlay> qualityLangOverlay = ItemQualitiesCompat.ApplyQualityDescriptionOverlays(ItemDef, new ReplacementPattern($"{ItD.Utility("20%")} {ItD.Stack("(+5% per stack)")}", $"{ItD.Utility($"{statsBase}%")}{ItD.Stack(statsStack, "+{0:0.##}%", 0.1f)}"));
                List<LanguageAPI.LanguageOverlay> result = new(1 + qualityLangOverlay.Count) { langOverlay };
                result.AddRange(qualityLangOverlay);
                return result;
            }
            return new(1) { langOverlay };
        }

        protected override void ApplyHooks()
        {
            InstallCalculateAppliedBeadStatsHook();
        }
        protected override void UnapplyHooks()
        {
            UninstallCalculateAppliedBeadStatsHook();
        }

        // Janky method MonoMod Hook
        private void InstallCalculateAppliedBeadStatsHook()
        {
            // Matching is ordinal on the name prefix up to the "|" separator. SingleOrDefault
            // throws if more than one method matches, and no match raises MissingMethodException
            // naming the method.
            MethodInfo calculateAppliedBeadStats = typeof(CharacterBody).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                                                       .SingleOrDefault(method => method.Name.StartsWith("<RecalculateStats>g__CalculateAppliedBeadStats|", StringComparison.Ordinal))
                                                   ?? throw new MissingMethodException(typeof(CharacterBody).FullName, THAT_FUCKING_METHOD_I_HATE);
            // The hook is stored so UninstallCalculateAppliedBeadStatsHook can dispose it, which
            // removes the patch.
            calculateAppliedBeadStatsHook = new ILHook(calculateAppliedBeadStats, CharacterBody_RecalculateStats_CalculateAppliedBeadStats);
        }
        private void UninstallCalculateAppliedBeadStatsHook()
        {
            // The null-conditional call makes uninstalling without an install a no-op. Clearing
            // the field keeps a second uninstall from disposing again.
            calculateAppliedBeadStatsHook?.Dispose();
            calculateAppliedBeadStatsHook = null;
        }
        private void CharacterBody_RecalculateStats_CalculateAppliedBeadStats(ILContext il)
        {
            ILCursor c = new(il);
            // The remembered 0.2 instruction marks where the base delegate goes. The 0.05 search
            // starts after it, so the per-stack literal must follow the base literal.
            if (!c.TryGotoNext(MoveType.After, instr => instr.MatchLdcR4(VANILLA_STATS_BASE)))
            {
                LogILMismatch(il, "vanilla initial bonus stats", $"{nameof(CharacterBody)}.{THAT_FUCKING_METHOD_I_HATE}");
                return;
            }
            Instruction origInstr = c.Prev;

            if (!c.TryGotoNext(MoveType.After, instr => instr.MatchLdcR4(VANILLA_STATS_STACK)))
            {
                LogILMismatch(il, "vanilla bonus stats per stack", $"{nameof(CharacterBody)}.{THAT_FUCKING_METHOD_I_HATE}");
                return;
            }
            // The per-stack delegate is emitted first, and the base one only after both literals
            // are found. A failed second match therefore returns before anything is inserted, so
            // the method is never half patched.
            c.EmitDelegate<Func<float, float>>(ModifyStackStats);

            // Jumping back to just after the 0.2 literal puts the delegate where it consumes that
            // pushed value.
            c.Goto(origInstr, MoveType.After, false);
            c.EmitDelegate<Func<float, float>>(ModifyBaseStats);
        }

        /// <summary>
        /// While enabled, the vanilla value is discarded and the entry is converted to a fraction,
        /// so 20 becomes 0.2. While disabled, the original literal passes through, and Enabled is
        /// read on every call.
        /// </summary>
        private float ModifyBaseStats(float baseStats)
        {
            if (!Enabled)
            {
                return baseStats;
            }

            return statsBase.Value * 0.01f;
        }

        /// <summary>
        /// Same as ModifyBaseStats for the per-stack literal: a setting of 5 yields 0.05.
        /// </summary>
        private float ModifyStackStats(float stackStats)
        {
            if (!Enabled)
            {
                return stackStats;
            }

            return statsStack.Value * 0.01f;
        }

        /// <summary>
        /// Fractions for the LookingGlass lambda, e.g. base 20 and stack 5 become 0.2 and 0.05.
        /// </summary>
        private float StatsBase => statsBase.Value * 0.01f;
        private float StatsStack => statsStack.Value * 0.01f;
    }
}
