/*
 * Replaces Warped Echo's fixed damage reduction, damage-spread hit count and recharge time with
 * values driven by configuration and item count. IL hooks on HealthComponent.TakeDamageProcess and
 * CharacterBody.UpdateDelayedDamage send the vanilla value through the Modify* methods. Those
 * methods read the current config entries on every call and return the vanilla value when the fix
 * is disabled or the body holds no stacks. The LookingGlass stat functions and the generated
 * description repeat the same formulas and settings, so displayed numbers follow gameplay. The
 * config entries must be registered before any hook, stat or description reads them.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using R2API;
using RoR2;
using RoR2.Items;
using UnityEngine;

using StackFix.Settings;
using StackFix.Compat;
using static StackFix.Utils.ItemStacking;
using static StackFix.Utils.ItD;

using static StackFix.Settings.ModSettings;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using BepInEx.Configuration;

namespace StackFix.Items.Impl
{
    internal sealed class WarpedEcho : ItemFix
    {
        public override ItemDef ItemDef => DLC2Content.Items.DelayedDamage;

        #region Constants

        private const float VANILLA_DAMAGE_REDUCTION_BASE = 0.1f;

        private const int VANILLA_DAMAGE_SPREAD_BASE = 3;
        private const int VANILLA_DAMAGE_SPREAD_STACK = 1;
        
        private const float VANILLA_COOLDOWN_BASE = 15f;

        #endregion

        #region Settings

        private ConfigEntry<float> damageReductionBase;
        private ConfigEntry<float> damageReductionStack;
        private ConfigEntry<WarpedEchoDamageReductionStacking> damageReductionStackType;

        private ConfigEntry<int> damageSpreadBase;
        private ConfigEntry<int> damageSpreadStack;

        private ConfigEntry<float> cooldownBase;
        private ConfigEntry<float> cooldownStack;
        private ConfigEntry<WarpedEchoCooldownStacking> cooldownStackType;

        public override void RegisterSettings(BaseUnityPlugin plugin)
        {
            FixEnabled = RegisterSetting(plugin, WarpedEchoFixEnabled);

            damageReductionBase = RegisterSetting(plugin, WarpedEchoDamageReductionBase);
            damageReductionStack = RegisterSetting(plugin, WarpedEchoDamageReductionStack);
            damageReductionStackType = RegisterSetting(plugin, WarpedEchoDamageReductionStackType);

            damageSpreadBase = RegisterSetting(plugin, WarpedEchoDamageSpreadBase);
            damageSpreadStack = RegisterSetting(plugin, WarpedEchoDamageSpreadStack);

            cooldownBase = RegisterSetting(plugin, WarpedEchoCooldownBase);
            cooldownStack = RegisterSetting(plugin, WarpedEchoCooldownStack);
            cooldownStackType = RegisterSetting(plugin, WarpedEchoCooldownStackType);
        }

        public override void RegisterRiskOfOptionsSettings()
        {
            RiskOfOptionsCompat.AddCheckboxOption(WarpedEchoFixEnabled);
            // Damage reduction settings are stored as whole percentages (10 means 10%), which is
            // why the slider steps in hundredths and shows a % suffix. The code later multiplies
            // them by 0.01.
            RiskOfOptionsCompat.AddSliderOption(WarpedEchoDamageReductionBase,
                new RiskOfOptionsCompat.AddFloatSliderOptionConfig(Step: 0.01f, FormatString: "{0:0.##}", Suffix: "%"));
            RiskOfOptionsCompat.AddSliderOption(WarpedEchoDamageReductionStack,
                new RiskOfOptionsCompat.AddFloatSliderOptionConfig(Prefix: "+", Step: 0.01f, FormatString: "{0:0.##}", Suffix: "%"));
            RiskOfOptionsCompat.AddChoiceOption(WarpedEchoDamageReductionStackType);
            
            RiskOfOptionsCompat.AddSliderOption(WarpedEchoDamageSpreadBase);
            RiskOfOptionsCompat.AddSliderOption(WarpedEchoDamageSpreadStack,
                new RiskOfOptionsCompat.AddIntSliderOptionConfig(Prefix: "+", Suffix: ""));

            // The cooldown base is in seconds, while the cooldown stack below is a percentage like
            // the damage reduction values.
            RiskOfOptionsCompat.AddSliderOption(WarpedEchoCooldownBase,
                new RiskOfOptionsCompat.AddFloatSliderOptionConfig(FormatString: "{0:0.#}s", Suffix: "", Step: 0.1f));
            RiskOfOptionsCompat.AddSliderOption(WarpedEchoCooldownStack,
                new RiskOfOptionsCompat.AddFloatSliderOptionConfig(Prefix: "+", Step: 0.01f, FormatString: "{0:0.##}", Suffix: "%"));
            RiskOfOptionsCompat.AddChoiceOption(WarpedEchoCooldownStackType);
        }
        #endregion

        #region LookingGlass

        protected override void RegisterLookingGlassStats()
        {
            LookingGlassCompat.AddItem(ItemDef, new LookingGlassCompat.StatEntry<Func<int, float>>[]{
                new("Damage Reduction", LookingGlassCompat.StatType.Healing, LookingGlassCompat.StatUnits.Percentage, itemCount => {
                    return DR_StackFunc(itemCount);
                }),
                new("Damage Spread Count", LookingGlassCompat.StatType.Healing, LookingGlassCompat.StatUnits.Number, itemCount => {
                    return DS_StackFunc(itemCount);
                }),
                
                new("Cooldown", LookingGlassCompat.StatType.Utility, LookingGlassCompat.StatUnits.Seconds, itemCount => {
                    return C_StackFunc(itemCount);
                }),
            });

            #region DR
            float DR_Base() => damageReductionBase.Value * 0.01f;
            float DR_Stack() => damageReductionStack.Value * 0.01f;
            WarpedEchoDamageReductionStacking DR_StackType() => damageReductionStackType.Value;

            float DR_StackFunc(int itemCount)
            {
                // Gives the share of damage removed, unlike ModifyDamageFactor, which gives the
                // share kept. Clamp01 keeps the displayed percentage between 0% and 100%.
                return Mathf.Clamp01(DR_StackType() switch
                {
                    WarpedEchoDamageReductionStacking.Linear => Linear(DR_Base(), DR_Stack(), itemCount),
                    WarpedEchoDamageReductionStacking.Hyperbolic => Hyperbolic(DR_Base(), DR_Stack(), itemCount),
                    // Adjust things so that damage reduction values scale in a way that's more indicative of the exponential modifier
                    WarpedEchoDamageReductionStacking.Exponential => 1f - Exponential(1f - DR_Base(), 1f - DR_Stack(), itemCount),
                    _ => DR_Base(),
                });
            }
            #endregion

            #region DS
            int DS_Base() => damageSpreadBase.Value;
            int DS_Stack() => damageSpreadStack.Value;

            float DS_StackFunc(int itemCount)
            {
                return Linear(DS_Base(), DS_Stack(), itemCount);
            }
            #endregion

            #region C
            float C_Base() => cooldownBase.Value;
            float C_Stack() => cooldownStack.Value * 0.01f;
            WarpedEchoCooldownStacking C_StackType() => cooldownStackType.Value;

            float C_StackFunc(int itemCount)
            {
                // Must stay identical to the switch in ModifyCooldown, or the displayed cooldown
                // and the real cooldown drift apart.
                var cooldownMultiplier = C_StackType() switch
                {
                    WarpedEchoCooldownStacking.Linear => Linear(1f, -C_Stack(), itemCount),
                    WarpedEchoCooldownStacking.Reciprocal => Reciprocal(0f, C_Stack(), itemCount),
                    WarpedEchoCooldownStacking.Exponential => Exponential(1f - C_Stack(), itemCount - 1),
                    _ => 1f
                };

                return MathF.Max(0.1f, C_Base() * cooldownMultiplier);
            }
            #endregion
        }
        #endregion

        #region Language

        protected override List<LanguageAPI.LanguageOverlay> GetDescriptionOverlays()
        {
            // The raw percentage values go straight into the text because they are already in
            // percent units; only gameplay code scales them by 0.01.
            var drBase = damageReductionBase.Value;
            var drStack = damageReductionStack.Value;
            var drStackType = FromEnum<WarpedEchoDamageReductionStacking>(damageReductionStackType.Value);

            var dsBase = damageSpreadBase.Value;
            var dsStack = damageSpreadStack.Value;
            
            var cBase = cooldownBase.Value;
            var cStack = cooldownStack.Value;
            var cStackType = FromEnum<WarpedEchoCooldownStacking>(cooldownStackType.Value);

            var description =
                $"The next source of damage is {Healing("reduced")}" +
                $" by {Healing(string.Format("{0:0.##}%", drBase))}{Stack(drStack, drStackType, "+{0:0.##}%", hideThreshold: 0.1f)}" +
                $" and {Healing("spread")} into {Utility($"{dsBase}{Stack(dsStack, "{0:+0.##;-0.##}", 0.1f)} hits")}." +
                $" All echoed damage is {Utility("non-lethal")} except for the final hit." +
                $" Recharges every {Utility(string.Format("{0:0.#}s", cBase))}{Stack(cStack, cStackType, "{0:-0.##;-0.##}%", hideThreshold: 0.1f)}.";

            var descriptionOverlays = new List<LanguageAPI.LanguageOverlay>(){
                LanguageAPI.AddOverlay(ItemDef.descriptionToken, description)
            };

            if (ItemQualitiesCompat.Installed)
            {
                // Rebuilds the list holding only the base overlay, with room for more, and then
                // appends one overlay per quality tier.
                descriptionOverlays = new(1 + descriptionOverlays.Count)
                {
                    descriptionOverlays[0],
                };
                
                // The full base description is passed as the {0} argument that each tier's stored
                // ItemQualities text must contain.
                descriptionOverlays.AddRange(ItemQualitiesCompat.ApplyQualityDescriptionOverlays(ItemDef, description));
            }

            return descriptionOverlays;
        }
        #endregion

        #region Setup

        protected override void ApplyHooks()
        {
            IL.RoR2.HealthComponent.TakeDamageProcess += HealthComponent_TakeDamageProcess;

            // Contains handling for refreshing Warped Echo's stored damage timer
            IL.RoR2.CharacterBody.UpdateDelayedDamage += CharacterBody_UpdateDelayedDamage;
        }

        protected override void UnapplyHooks()
        {
            // Hooks are removed in reverse order of ApplyHooks.
            IL.RoR2.CharacterBody.UpdateDelayedDamage -= CharacterBody_UpdateDelayedDamage;

            IL.RoR2.HealthComponent.TakeDamageProcess -= HealthComponent_TakeDamageProcess;
        }

        private void HealthComponent_TakeDamageProcess(ILContext il)
        {
            var cursor = new ILCursor(il);

            // Locate the Warped Echo item count check.
            if(!cursor.TryGotoNext(MoveType.After, instr =>
                instr.MatchLdsfld(typeof(DLC2Content.Items), nameof(DLC2Content.Items.DelayedDamage)),
                instr => instr.MatchCallOrCallvirt<Inventory>(nameof(Inventory.GetItemCountEffective))))
            {
                LogILMismatch(il, "Warped Echo item count", "TakeDamageProcess");
                return;
            }

            // Locate the damage reduction multiplier
            if (!cursor.TryGotoNext(MoveType.After, instr => instr.MatchLdcR4(0.9f)))
            {
                LogILMismatch(il, "damage reduction multiplier", "TakeDamageProcess");
                return;
            }
            
            // The cursor sits just after 0.9f is pushed. Loading this (the HealthComponent) lets
            // the delegate consume both values and leave its own float where the 0.9f was.
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.EmitDelegate<Func<float, HealthComponent, float>>(ModifyDamageFactor);
            
            // The spread search runs from the top of the method, so it finds the first
            // GetItemCountEffective call followed by add, wherever it lies relative to the 0.9f.
            // If it fails, the damage reduction patch already emitted stays in place.
            cursor.Index = 0; // Reset back to top

            // Locate the damage spread addition
            if (!cursor.TryGotoNext(MoveType.After, instr =>
                instr.MatchCallOrCallvirt<Inventory>(nameof(Inventory.GetItemCountEffective)),
                instr => instr.MatchAdd()))
            {
                LogILMismatch(il, "damage spread calculation", "TakeDamageProcess");
                return;
            }

            // After the add, the vanilla spread count is on the stack. The delegate takes it with
            // the HealthComponent and leaves the replacement count.
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.EmitDelegate<Func<int, HealthComponent, int>>(ModifyDamageSpread);
        }
        /// <summary>
        /// Returns the multiplier applied to incoming damage, that is, the fraction kept: 1 means
        /// no reduction and 0 means full reduction.
        /// </summary>
        private float ModifyDamageFactor(float vanillaFactor, HealthComponent self)
        {            
            if (!Enabled)
                return vanillaFactor;

            // Unity's bool conversion treats a destroyed body as missing as well as a null one.
            if (!self.body)
                return vanillaFactor;

            // A missing inventory counts as zero stacks, so the vanilla factor is kept.
            var itemCount = self.body.inventory?.GetItemCountEffective(DLC2Content.Items.DelayedDamage) ?? 0;
            if (itemCount <= 0) return vanillaFactor;

            var drBase = damageReductionBase.Value * 0.01f;
            var drStack = damageReductionStack.Value * 0.01f;

            float DR_ReductionFactor(int numItems)
            {
                // The Linear and Hyperbolic helpers yield a reduction, so it is subtracted from 1.
                // The Exponential arm already works on kept fractions.
                return damageReductionStackType.Value switch
                {
                    WarpedEchoDamageReductionStacking.Linear => 1f - Linear(drBase, drStack, numItems),
                    WarpedEchoDamageReductionStacking.Hyperbolic => 1f - Hyperbolic(drBase, drStack, numItems),
                    // Adjust things so that damage reduction values scale in a way that's more indicative of the exponential modifier
                    WarpedEchoDamageReductionStacking.Exponential => Exponential(1f - drBase, 1f - drStack, numItems),
                    _ => drBase,
                };
            }
            
            var newFactor = DR_ReductionFactor(itemCount);
            // Clamping keeps the factor within 0 to 1, so a large stack setting cannot turn damage
            // into healing or amplify it.
            return Mathf.Clamp01(newFactor);
        }
        private int ModifyDamageSpread(int vanillaSpread, HealthComponent self)
        {
            if (!Enabled)
                return vanillaSpread;

            if (!self.body)
                return vanillaSpread;

            var itemCount = self.body.inventory?.GetItemCountEffective(DLC2Content.Items.DelayedDamage) ?? 0;
            if (itemCount <= 0) return vanillaSpread;

            var ds_Base = damageSpreadBase.Value;
            var ds_Stack = damageSpreadStack.Value;
            
            // The vanilla spread value is ignored once stacks exist. Only the configured base and
            // stack decide the hit count.
            return Linear(ds_Base, ds_Stack, itemCount); 
        }
        #endregion

        #region Off-cooldown pickup (??)
        private void CharacterBody_UpdateDelayedDamage(ILContext il)
        {
            var cursor = new ILCursor(il);
            var emitted = false;

            // Search for reads of the vanilla cooldown value
            while (cursor.TryGotoNext(MoveType.After, instr => instr.MatchLdfld<CharacterBody>(nameof(CharacterBody.delayedDamageRefreshTime))))
            {
                cursor.Emit(OpCodes.Ldarg_0);
                cursor.EmitDelegate<Func<float, CharacterBody, float>>(ModifyCooldown);
                emitted = true;
            }

            if(!emitted)
            {
                LogILMismatch(il, "delayedDamageRefreshTime", "UpdateDelayedDamage");
            }
        }

        /// <summary>
        /// Replaces the stored refresh time with a value built from the configured base. The
        /// incoming cooldown is only returned when the fix is off, the body is missing or it holds
        /// no stacks.
        /// </summary>
        private float ModifyCooldown(float cooldown, CharacterBody body)
        {
            if (!Enabled)
                return cooldown;

            if (body == null)
                return cooldown;

            var itemCount = body.inventory?.GetItemCountEffective(DLC2Content.Items.DelayedDamage) ?? 0;
            if (itemCount <= 0) return cooldown;

            var cBase = cooldownBase.Value; // eg, 15;
            var cStack = cooldownStack.Value * 0.01f; // eg, 0.5

            // Calculate the multiplier to use when getting the new cooldown time.
            var cooldownMultiplier = cooldownStackType.Value switch
            {
                WarpedEchoCooldownStacking.Linear => Linear(1f, -cStack, itemCount),
                WarpedEchoCooldownStacking.Reciprocal => Reciprocal(0f, cStack, itemCount),
                WarpedEchoCooldownStacking.Exponential => Exponential(1f - cStack, itemCount - 1),
                _ => 1f
            };

            // The 0.1 second floor applies whatever the multiplier is. With a base of 15 and a
            // multiplier of 0 or less, the recharge is 0.1s.
            return MathF.Max(0.1f, cBase * cooldownMultiplier);
        }
        #endregion
    }
}
