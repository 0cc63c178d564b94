/*
 * Reconfigures the IncreasePrimaryDamage item so that its maximum charges, lightning strike damage
 * and secondary cooldown reduction come from config entries instead of the game's literals.
 * RegisterSettings binds the entries, and the IL modifiers read them through .Value each time they
 * run, so a changed setting takes effect without re-hooking. ApplyHooks installs three IL patches.
 * Each patch splices a delegate call right after a located literal or item-count call, and that
 * delegate replaces the value on the evaluation stack. UnapplyHooks removes the patches. The same
 * formulas feed the description overlay and the LookingGlass stat entries, so displayed numbers
 * follow the settings the patches apply.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using RoR2;
using UnityEngine;
using R2API;
using RoR2.ContentManagement;
using StackFix.Compat;
using StackFix.Settings;
using StackFix.Utils;

namespace StackFix.Items.Impl
{
    internal sealed class LuminousShot : ItemFix
    {
        private const int VANILLA_CHARGES_MAX_BASE = 5;
        private const int VANILLA_CHARGES_MAX_STACK = 1;

        /// <summary>
        /// The percents become multipliers (175 * 0.01 = 1.75, 50 * 0.01 = 0.5) because the IL
        /// searches below match them as ldc.r4 literals, so they must equal the game's constants
        /// exactly.
        /// </summary>
        private const float VANILLA_DAMAGE_BASE_PERCENT = 175f;
        private const float VANILLA_DAMAGE_STACK_PERCENT = 50f;
        private const float VANILLA_DAMAGE_BASE = VANILLA_DAMAGE_BASE_PERCENT * 0.01f;
        private const float VANILLA_DAMAGE_STACK = VANILLA_DAMAGE_STACK_PERCENT * 0.01f;

        /// <summary>
        /// 20% corresponds to the 0.8 factor matched in RecalculateStats, since 1 - 0.2 = 0.8.
        /// </summary>
        private const float VANILLA_COOLDOWN_REDUCTION_BASE_PERCENT = 20f;
        private const float VANILLA_COOLDOWN_REDUCTION_BASE =
            VANILLA_COOLDOWN_REDUCTION_BASE_PERCENT * 0.01f;

        /// <summary>
        /// These fields stay null until RegisterSettings binds them, so every hook and helper that
        /// reads .Value needs registration to have run first.
        /// </summary>
        private ConfigEntry<int> chargesMaxBase;
        private ConfigEntry<int> chargesMaxStack;

        private ConfigEntry<float> damageBase;
        private ConfigEntry<float> damageStack;

        private ConfigEntry<float> cooldownReductionBase;
        private ConfigEntry<float> cooldownReductionStack;
        /// <summary>
        /// Selects the formula used by ModifyCooldownFactor and GetCooldownReduction; values
        /// outside the three handled cases fall back to the base reduction alone.
        /// </summary>
        private ConfigEntry<ModSettings.LuminousShotCooldownReductionStacking> cooldownReductionStackType;

        public override ItemDef ItemDef => DLC2Content.Items.IncreasePrimaryDamage;

        // Settings

        public override void RegisterSettings(BaseUnityPlugin plugin)
        {
            // Each call binds one ModSettings descriptor and keeps the entry so later code can
            // read its current Value.
            FixEnabled = RegisterSetting(
                plugin,
                ModSettings.LuminousShotFixEnabled
            );

            chargesMaxBase = RegisterSetting(
                plugin,
                ModSettings.LuminousShotChargesMaxBase
            );

            chargesMaxStack = RegisterSetting(
                plugin,
                ModSettings.LuminousShotChargesMaxStack
            );

            damageBase = RegisterSetting(
                plugin,
                ModSettings.LuminousShotDamageBase
            );

            damageStack = RegisterSetting(
                plugin,
                ModSettings.LuminousShotDamageStack
            );

            cooldownReductionBase = RegisterSetting(
                plugin,
                ModSettings.LuminousShotCooldownReductionBase
            );

            cooldownReductionStack = RegisterSetting(
                plugin,
                ModSettings.LuminousShotCooldownReductionStack
            );

            cooldownReductionStackType = RegisterSetting(
                plugin,
                ModSettings.LuminousShotCooldownReductionStackType
            );
        }

        /// <summary>
        /// Adds in-game controls for the same descriptors bound in RegisterSettings; the format
        /// strings only change how slider values are shown, not what is stored.
        /// </summary>
        public override void RegisterRiskOfOptionsSettings()
        {
            RiskOfOptionsCompat.AddCheckboxOption(
                ModSettings.LuminousShotFixEnabled
            );

            RiskOfOptionsCompat.AddSliderOption(
                ModSettings.LuminousShotChargesMaxBase
            );

            // Shown with a leading plus since it is the per-stack addition, so 1 reads as +1.
            RiskOfOptionsCompat.AddSliderOption(
                ModSettings.LuminousShotChargesMaxStack,
                new RiskOfOptionsCompat.AddIntSliderOptionConfig()
                {
                    FormatString = "{0}",
                    Prefix = "+",
                    Suffix = ""
                }
            );

            // The 0.# format drops a trailing zero, so 175 shows as 175% and 17.5 as 17.5%.
            RiskOfOptionsCompat.AddSliderOption(
                ModSettings.LuminousShotDamageBase,
                new RiskOfOptionsCompat.AddFloatSliderOptionConfig()
                {
                    FormatString = "{0:0.#}%"
                }
            );

            RiskOfOptionsCompat.AddSliderOption(
                ModSettings.LuminousShotDamageStack,
                new RiskOfOptionsCompat.AddFloatSliderOptionConfig()
                {
                    FormatString = "+{0:0.#}%"
                }
            );

            // A 0.01 step allows hundredths of a percent, matching the two decimals in the format.
            RiskOfOptionsCompat.AddSliderOption(
                ModSettings.LuminousShotCooldownReductionBase,
                new RiskOfOptionsCompat.AddFloatSliderOptionConfig()
                {
                    FormatString = "{0:0.##}",
                    Suffix = "%",
                    Step = 0.01f
                }
            );

            RiskOfOptionsCompat.AddSliderOption(
                ModSettings.LuminousShotCooldownReductionStack,
                new RiskOfOptionsCompat.AddFloatSliderOptionConfig()
                {
                    FormatString = "{0:0.##}",
                    Prefix = "+",
                    Suffix = "%",
                    Step = 0.01f
                }
            );

            RiskOfOptionsCompat.AddChoiceOption(
                ModSettings.LuminousShotCooldownReductionStackType
            );
        }

        // Internal impl

        protected override void RegisterLookingGlassStats()
        {
            // Each stat is a lambda over the item count, so every query recomputes from the
            // current config values; the proc coefficient is a fixed 1.0 for any count.
            LookingGlassCompat.AddItem(
                ItemDef,
                new LookingGlassCompat.StatEntry<Func<int, float>>(
                    "Max Charges",
                    LookingGlassCompat.StatType.Damage,
                    LookingGlassCompat.StatUnits.Number,
                    itemCount => GetMaxCharges(itemCount)
                ),
                new LookingGlassCompat.StatEntry<Func<int, float>>(
                    "Total Damage",
                    LookingGlassCompat.StatType.Damage,
                    LookingGlassCompat.StatUnits.Percentage,
                    itemCount => GetTotalDamage(itemCount)
                ),
                new LookingGlassCompat.StatEntry<Func<int, float>>(
                    "Secondary Cooldown Reduction",
                    LookingGlassCompat.StatType.Utility,
                    LookingGlassCompat.StatUnits.Percentage,
                    itemCount => GetCooldownReduction(itemCount)
                ),
                new LookingGlassCompat.StatEntry<Func<int, float>>(
                    "Proc Coefficient",
                    LookingGlassCompat.StatType.Damage,
                    LookingGlassCompat.StatUnits.ProcCoeff,
                    itemCount => 1.0f
                )
            );
        }

        protected override List<LanguageAPI.LanguageOverlay> GetDescriptionOverlays()
        {
            // Cache the current settings so we don't have to look-up the values
            // from a dictionary repeatedly for this one description overlay.
            int chargesMaxBase = this.chargesMaxBase.Value;
            int chargesMaxStack = this.chargesMaxStack.Value;
            float damageBase = this.damageBase.Value;
            float damageStack = this.damageStack.Value;
            float cooldownReductionBase = this.cooldownReductionBase.Value;
            float cooldownReductionStack = this.cooldownReductionStack.Value;

            // The stacking choice is converted once here and passed only into the cooldown part of
            // the text.
            var cooldownReductionStackingType =
                ItemStacking.FromEnum(cooldownReductionStackType.Value);

            // In {0:+0.##;-0.##} both sections carry a sign (2 prints as +2, -1 as -1), while
            // +{0:0.##;0.##}% has no sign in its negative section, so -5 prints as +5%.
            var description =
                $"Activating {ItD.Utility("Secondary skill")} stores up to {ItD.Utility($"{chargesMaxBase} charges")}{ItD.Stack(chargesMaxStack, "{0:+0.##;-0.##}", 0.1f)}. " +
                $"Requires {ItD.Utility("3 charges")} for your {ItD.Utility("Primary skill")} to fire lightning strikes, dealing {ItD.Damage($"{damageBase}% TOTAL damage")}{ItD.Stack(damageStack, "+{0:0.##}%", 0.1f)} each. " +
                    $"{ItD.Utility($"Reduces Secondary skill cooldown by {cooldownReductionBase}%")}{ItD.Stack(cooldownReductionStack, cooldownReductionStackingType, "+{0:0.##;0.##}%", null, 0.1f)}.";

            LanguageAPI.LanguageOverlay lngOverlay = LanguageAPI.AddOverlay(
                ItemDef.descriptionToken,
                description
            );

            // The quality overlays are derived from the same description string, so they reflect
            // the same cached settings.
            if (ItemQualitiesCompat.Installed)
            {
                List<LanguageAPI.LanguageOverlay> qualityOverlays =
                    ItemQualitiesCompat.ApplyQualityDescriptionOverlays(ItemDef, description);
                // Prepend it to the list since the quality overlays come after.
                List<LanguageAPI.LanguageOverlay> lngOverlays =
                    new(1 + qualityOverlays.Count)
                    { lngOverlay };
                lngOverlays.AddRange(
                    qualityOverlays
                );
                return lngOverlays;
            }

            return new()
            {
                lngOverlay
            };
        }

        protected override void ApplyHooks()
        {
            // Three methods are patched: the charge cap, the lightning damage on hit, and the
            // cooldown factor during stat recalculation.
            IL.RoR2.CharacterBody.AddIncreasePrimaryDamageStack += CharacterBody_AddIncreasePrimaryDamageStack;
            IL.RoR2.GlobalEventManager.ProcessHitEnemy += GlobalEventManager_ProcessHitEnemy;
            IL.RoR2.CharacterBody.RecalculateStats += CharacterBody_RecalculateStats;
        }

        protected override void UnapplyHooks()
        {
            // Removal runs in reverse order of ApplyHooks; each -= names the same method as its
            // +=, which is what lets the delegate be found and detached.
            IL.RoR2.CharacterBody.RecalculateStats -= CharacterBody_RecalculateStats;
            IL.RoR2.GlobalEventManager.ProcessHitEnemy -= GlobalEventManager_ProcessHitEnemy;
            IL.RoR2.CharacterBody.AddIncreasePrimaryDamageStack -= CharacterBody_AddIncreasePrimaryDamageStack;
        }

        // IL Patches
        private void CharacterBody_AddIncreasePrimaryDamageStack(ILContext il)
        {
            var c = new ILCursor(il);

            // On success the cursor sits just after the item count call, and the next search and
            // both insertions are placed relative to it.
            if (!c.TryGotoNext(
                MoveType.After,
                instr => instr.MatchLdsfld(typeof(DLC2Content.Items), "IncreasePrimaryDamage"),
                instr => instr.MatchCallOrCallvirt<Inventory>("GetItemCountEffective")
            ))
            {
                LogILMismatch(il, "stack max buff count", "AddIncreasePrimaryDamageStack");
                return;
            }

            // An Instruction reference rather than an index is kept, so the spot stays valid after
            // a delegate is inserted earlier in the method.
            var getChargesMaxContinueResolutionPoint = c.Prev;

            // Searches backwards from the item count for the 4 literal; the delegate placed after
            // it pops that value and pushes the replacement.
            if (!c.TryGotoPrev(
                MoveType.After,
                // Base charges; constant 4;
                instr => instr.MatchLdcI4(4)
            ))
            {
                LogILMismatch(il, "base max buff count", "AddIncreasePrimaryDamageStack");
                return;
            }

            c.EmitDelegate(
                (int baseMaxCharges) => NullifyBaseMaxCharges(baseMaxCharges)
            );
            // Go back to the resolution point
            c.Goto(getChargesMaxContinueResolutionPoint, MoveType.After);
            // The item count on the stack is consumed here and the configured maximum pushed in
            // its place; with Enabled false, a count of 3 stays 3.
            c.EmitDelegate(
                (int itemCount) => ModifyMaxCharges(itemCount)
            );
        }

        /// <summary>
        /// When enabled, returning 0 strips the game's literal out of the cap calculation; when
        /// disabled, the matched value passes through, so the patched IL computes what the game's
        /// own IL does.
        /// </summary>
        private int NullifyBaseMaxCharges(int baseMaxCharges)
        {
            if (!Enabled)
            {
                return baseMaxCharges;
            }

            return 0;
        }

        /// <summary>
        /// The enabled path computes Linear(base, stack, count) from the settings; GetMaxCharges
        /// makes the same call for the displayed stat.
        /// </summary>
        private int ModifyMaxCharges(int itemCount)
        {
            if (!Enabled)
            {
                return itemCount;
            }

            return ItemStacking.Linear(
                chargesMaxBase.Value,
                chargesMaxStack.Value,
                itemCount
            );
        }

        private void GlobalEventManager_ProcessHitEnemy(ILContext il)
        {
            var c = new ILCursor(il);

            // All three patterns are located before anything is emitted, so a mismatch in any of
            // them leaves ProcessHitEnemy unpatched.
            if (!c.TryGotoNext(
                MoveType.After,
                instr => instr.MatchLdsfld(typeof(DLC2Content.Items), "IncreasePrimaryDamage"),
                instr => instr.MatchCallOrCallvirt<Inventory>("GetItemCountEffective")
            ))
            {
                LogILMismatch(il, "item count", "ProcessHitEnemy");
                return;
            }

            var getItemCountResolutionPoint = c.Prev;

            if (!c.TryGotoNext(
                MoveType.After,
                // Base damage; constant 1.75f;
                instr => instr.MatchLdcR4(VANILLA_DAMAGE_BASE)
            ))
            {
                LogILMismatch(il, "base damage", "ProcessHitEnemy");
                return;
            }

            var getLightningStrikeBaseDamageResolutionPoint = c.Prev;

            // The stack search restarts from the item count rather than from the base literal, so
            // the 0.5 is found whether it comes before or after the 1.75 in the IL.
            c.Goto(getItemCountResolutionPoint, MoveType.After);

            if (!c.TryGotoNext(
                MoveType.After,
                // Stack damage; constant 0.5f;
                instr => instr.MatchLdcR4(VANILLA_DAMAGE_STACK)
            ))
            {
                LogILMismatch(il, "stack damage", "ProcessHitEnemy");
                return;
            }

            // The stack modifier is inserted first; the saved base-literal Instruction stays valid
            // despite this insertion, and the cursor jumps to it next.
            c.EmitDelegate(
                (float stackDamage) => ModifyStackDamage(stackDamage)
            );
            c.Goto(getLightningStrikeBaseDamageResolutionPoint, MoveType.After);
            c.EmitDelegate(
                (float baseDamage) => ModifyBaseDamage(baseDamage)
            );
        }

        /// <summary>
        /// When enabled, both damage modifiers discard the game's literal and return the configured
        /// percent as a multiplier, so a setting of 200 gives 2.0 in place of 1.75.
        /// </summary>
        private float ModifyBaseDamage(float baseDamage)
        {
            if (!Enabled)
            {
                return baseDamage;
            }

            return damageBase.Value * 0.01f;
        }

        private float ModifyStackDamage(float stackDamage)
        {
            if (!Enabled)
            {
                return stackDamage;
            }

            return damageStack.Value * 0.01f;
        }

        private void CharacterBody_RecalculateStats(ILContext il)
        {
            var c = new ILCursor(il);

            // MatchStloc fills this with the local holding the effective item count, so the count
            // can be reloaded at the cooldown site.
            int itemCountEffectiveLocalIndex = 0;

            if (!c.TryGotoNext(
                MoveType.After,
                instr => instr.MatchLdsfld(typeof(DLC2Content.Items), "IncreasePrimaryDamage"),
                instr => instr.MatchCallOrCallvirt<Inventory>("GetItemCountEffective"),
                instr => instr.MatchStloc(out itemCountEffectiveLocalIndex)
            ))
            {
                LogILMismatch(il, "item count", "RecalculateStats");
                return;
            }

            // Anchoring on that local compared with 0 makes the following 0.8 search start after
            // the item-count test rather than at an earlier 0.8 in the method.
            if (!c.TryGotoNext(
                MoveType.After,
                instr => instr.MatchLdloc(itemCountEffectiveLocalIndex),
                // itemCountEffective > 0
                instr => instr.MatchLdcI4(0)
            ))
            {
                LogILMismatch(il, "cooldown reduction logical expression", "RecalculateStats");
                return;
            }

            if (!c.TryGotoNext(
                MoveType.After,
                // Base cooldown reduction; constant 0.8f;
                instr => instr.MatchLdcR4(0.8f)
            ))
            {
                LogILMismatch(il, "base cooldown reduction factor", "RecalculateStats");
                return;
            }

            // At this point the stack holds 0.8; pushing the count lines the stack up with the
            // delegate's (float, int) parameters, and its float result replaces the 0.8.
            c.Emit(OpCodes.Ldloc, itemCountEffectiveLocalIndex);
            c.EmitDelegate(
                (float vanillaFactor, int itemCount) => ModifyCooldownFactor(vanillaFactor, itemCount)
            );
        }

        private float ModifyCooldownFactor(float vanillaFactor, int itemCount)
        {
            // A zero or negative count returns the game's factor untouched, so the surrounding IL
            // sees the unpatched value.
            if (!Enabled || itemCount <= 0)
            {
                return vanillaFactor;
            }

            // Settings are percents, so 20 becomes 0.2 here.
            float cooldownReductionBase =
                this.cooldownReductionBase.Value * 0.01f;
            float cooldownReductionStack =
                this.cooldownReductionStack.Value * 0.01f;

            float cooldownReductionFactor;

            switch (cooldownReductionStackType.Value)
            {
                case ModSettings.LuminousShotCooldownReductionStacking.Linear:
                    // Linear yields a total reduction, which is subtracted from 1 to become a
                    // cooldown multiplier.
                    cooldownReductionFactor =
                        1f - ItemStacking.Linear(
                            cooldownReductionBase,
                            cooldownReductionStack,
                            itemCount
                        );
                    break;
                case ModSettings.LuminousShotCooldownReductionStacking.Reciprocal:
                    // The Reciprocal helper's result is used directly as the multiplier, without
                    // subtracting it from 1.
                    cooldownReductionFactor =
                        ItemStacking.Reciprocal(
                            cooldownReductionBase,
                            cooldownReductionStack,
                            itemCount
                        );
                    break;
                case ModSettings.LuminousShotCooldownReductionStacking.Exponential:
                    // Exponential receives the kept fractions rather than the reductions, so a 20%
                    // base is passed as 0.8.
                    cooldownReductionFactor =
                        ItemStacking.Exponential(
                            1f - cooldownReductionBase,
                            1f - cooldownReductionStack,
                            itemCount
                        );
                    break;
                default:
                    // Any other stacking value uses the base alone; with a base of 20 this gives
                    // 0.8, the same as the game's literal.
                    cooldownReductionFactor =
                        1f - cooldownReductionBase;
                    break;
            }

            // The factor is clamped at 0.1, so the cooldown is never cut by more than 90%. For
            // example, a linear total of 1.2 gives 1 - 1.2 = -0.2, which becomes 0.1.
            // Do not go below (0.1 * baseSkillCD)
            return Mathf.Max(0.1f, cooldownReductionFactor);
        }

        /// <summary>
        /// These getters convert settings the same way the IL modifiers do, so the LookingGlass
        /// figures match the applied values.
        /// </summary>
        private int GetChargesMaxBase()
        {
            return this.chargesMaxBase.Value;
        }

        private int GetChargesMaxStack()
        {
            return this.chargesMaxStack.Value;
        }

        private float GetDamageBase()
        {
            return this.damageBase.Value * 0.01f;
        }

        private float GetDamageStack()
        {
            return this.damageStack.Value * 0.01f;
        }

        private float GetCooldownReductionBase()
        {
            return this.cooldownReductionBase.Value * 0.01f;
        }

        private float GetCooldownReductionStack()
        {
            return this.cooldownReductionStack.Value * 0.01f;
        }

        private ModSettings.LuminousShotCooldownReductionStacking GetCooldownReductionStackType()
        {
            return this.cooldownReductionStackType.Value;
        }

        private float GetMaxCharges(int itemCount)
        {
            return ItemStacking.Linear(GetChargesMaxBase(), GetChargesMaxStack(), itemCount);
        }

        /// <summary>
        /// Returned as a multiplier (1.75 for 175%), not as a percent number.
        /// </summary>
        private float GetTotalDamage(int itemCount)
        {
            return ItemStacking.Linear(GetDamageBase(), GetDamageStack(), itemCount);
        }

        /// <summary>
        /// Repeats ModifyCooldownFactor's formula selection but has no Enabled or item-count check,
        /// so it reports the configured formula for whatever count it receives.
        /// </summary>
        private float GetCooldownReduction(int itemCount)
        {
            float cooldownReductionFactor;
            switch (GetCooldownReductionStackType())
            {
                case ModSettings.LuminousShotCooldownReductionStacking.Linear:
                    cooldownReductionFactor = 1f - ItemStacking.Linear(GetCooldownReductionBase(), GetCooldownReductionStack(), itemCount);
                    break;

                case ModSettings.LuminousShotCooldownReductionStacking.Reciprocal:
                    cooldownReductionFactor = ItemStacking.Reciprocal(GetCooldownReductionBase(), GetCooldownReductionStack(), itemCount);
                    break;

                case ModSettings.LuminousShotCooldownReductionStacking.Exponential:
                    cooldownReductionFactor = ItemStacking.Exponential(1f - GetCooldownReductionBase(), 1f - GetCooldownReductionStack(), itemCount);
                    break;

                default:
                    cooldownReductionFactor = 1f - GetCooldownReductionBase();
                    break;
            }

            // Clamping before inverting caps the reported reduction at 0.9: a factor of 0.8
            // reports 0.2, and a factor of -0.2 reports 0.9.
            return 1f - Mathf.Max(0.1f, cooldownReductionFactor);
        }
    }
}
