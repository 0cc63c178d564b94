/*
 * Replaces the fixed base damage, per-stack damage and recharge time used by the drone dynamite
 * behaviour's per-tick update with configurable values, through an IL hook. Settings are bound
 * once in RegisterSettings, then shown in Risk of Options sliders, Looking Glass stats and the
 * item description overlay. The hook finds the IsEnemyNearby call first, then each float constant
 * after it, and wraps those constants with delegates that return the configured values while the
 * fix is enabled. The Looking Glass cooldown lambda repeats the formula in ModifyCooldown, so both
 * must be changed together.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using R2API;
using RoR2;
using RoR2.Items;
using StackFix.Compat;
using StackFix.Settings;
using StackFix.Utils;
using UnityEngine;

namespace StackFix.Items.Impl
{
    internal sealed class BoxOfDynamite : ItemFix
    {
        public override ItemDef ItemDef => DLC3Content.Items.DronesDropDynamite;
        /// <summary>
        /// Stored as fractions because MatchLdcR4 compares the float exactly; these must equal the
        /// game's literals bit for bit or the hook logs a mismatch.
        /// </summary>
        private const float VANILLA_DAMAGE_BASE = 240.0f / 100.0f;
        private const float VANILLA_DAMAGE_STACK = 85.0f / 100.0f;
        /// <summary>
        /// Percent forms feed only the description text shown when the fix is disabled.
        /// </summary>
        private const float VANILLA_DAMAGE_BASE_PERCENT = VANILLA_DAMAGE_BASE * 100.0f;
        private const float VANILLA_DAMAGE_STACK_PERCENT = 85f;
        private const float VANILLA_COOLDOWN_BASE = 10.0f;

        /// <summary>
        /// Assigned in RegisterSettings; the null-forgiving initialisers mean any property read
        /// before that call throws.
        /// </summary>
        private ConfigEntry<float> damageBase = null!;
        private ConfigEntry<float> damageStack = null!;
        private ConfigEntry<float> cooldownBase = null!;
        private ConfigEntry<float> cooldownStack = null!;
        private ConfigEntry<ModSettings.BoxOfDynamiteCooldownStacking> cooldownStackType = null!;
        private ConfigEntry<float> cooldownCap = null!;

        public override void RegisterSettings(BaseUnityPlugin plugin)
        {
            FixEnabled = RegisterSetting(plugin, ModSettings.BoxOfDynamiteFixEnabled);
            damageBase = RegisterSetting(plugin, ModSettings.BoxOfDynamiteDamageBase);
            damageStack = RegisterSetting(plugin, ModSettings.BoxOfDynamiteDamageStack);
            cooldownBase = RegisterSetting(plugin, ModSettings.BoxOfDynamiteCooldownBase);
            cooldownStack = RegisterSetting(plugin, ModSettings.BoxOfDynamiteCooldownStack);
            cooldownStackType = RegisterSetting(plugin, ModSettings.BoxOfDynamiteCooldownStackType);
            cooldownCap = RegisterSetting(plugin, ModSettings.BoxOfDynamiteCooldownCap);
        }

        public override void RegisterRiskOfOptionsSettings()
        {
            RiskOfOptionsCompat.AddCheckboxOption(ModSettings.BoxOfDynamiteFixEnabled);
            // The last argument is the slider step, so damage moves in half-percent steps and the
            // cooldown stack in hundredths of a percent.
            RiskOfOptionsCompat.AddSliderOption(ModSettings.BoxOfDynamiteDamageBase, new(false, "{0:0.#}%", "", "", 0.5f));
            RiskOfOptionsCompat.AddSliderOption(ModSettings.BoxOfDynamiteDamageStack, new(false, "+{0:0.#}%", "", "", 0.5f));
            RiskOfOptionsCompat.AddSliderOption(ModSettings.BoxOfDynamiteCooldownBase, new(false, "{0:0.#}s", "", "", 0.1f));
            RiskOfOptionsCompat.AddSliderOption(ModSettings.BoxOfDynamiteCooldownStack, new(false, "{0:0.##}", "+", "%", 0.01f));
            RiskOfOptionsCompat.AddChoiceOption(ModSettings.BoxOfDynamiteCooldownStackType);
            RiskOfOptionsCompat.AddSliderOption(ModSettings.BoxOfDynamiteCooldownCap, new(false, "{0:0.##}", "", "s", 0.01f));
        }

        protected override void RegisterLookingGlassStats()
        {
            LookingGlassCompat.AddItem(ItemDef, new(
                "Damage",
                LookingGlassCompat.StatType.Damage,
                LookingGlassCompat.StatUnits.Percentage,
                (int itemCount) => ItemStacking.Linear(
                    initial: DamageBase,
                    perStack: DamageStack,
                    stacks: itemCount
                )
            ), new(
                "Cooldown",
                LookingGlassCompat.StatType.Utility,
                LookingGlassCompat.StatUnits.Seconds,
                (int itemCount) =>
                {
                    // Settings are read on every call, so changed options show up in the stats
                    // without re-registering.
                    float cooldownCap = CooldownCap;
                    float cooldownBase = CooldownBase;

                    float cooldownMultiplier;

                    // Must stay identical to the switch in ModifyCooldown, or the displayed
                    // cooldown will differ from the real one.
                    switch (CooldownStackType)
                    {
                        case ModSettings.BoxOfDynamiteCooldownStacking.Linear:
                            cooldownMultiplier = ItemStacking.Linear(
                                initial: 1.0f,
                                perStack: -CooldownStack,
                                stacks: itemCount
                            );
                            break;

                        case ModSettings.BoxOfDynamiteCooldownStacking.Reciprocal:
                            cooldownMultiplier = ItemStacking.Reciprocal(
                                initial: 0.0f,
                                perStack: CooldownStack,
                                stacks: itemCount
                            );
                            break;

                        case ModSettings.BoxOfDynamiteCooldownStacking.Exponential:
                            cooldownMultiplier = ItemStacking.Exponential(
                                baseValue: (1.0f - CooldownStack),
                                exponent: (itemCount - 1)
                            );
                            break;

                        // An unrecognised stacking choice leaves the base cooldown unscaled.
                        default:
                            cooldownMultiplier = 1.0f;
                            break;
                    }

                    // The cap is a floor, not a ceiling. With cap 2s, base 10s and multiplier 0.1,
                    // the product is 1s and Max returns 2s.
                    return MathF.Max(cooldownCap, cooldownBase * cooldownMultiplier);
                }
            ));
        }

        protected override List<LanguageAPI.LanguageOverlay> GetDescriptionOverlays()
        {
            // When disabled, the text shows vanilla numbers so the tooltip matches the untouched
            // game logic.
            bool enabled = Enabled;
            // The raw setting is already a percentage (for example 240), so it is used directly
            // here, unlike the DamageBase property, which scales it by 0.01.
            float damageBase = enabled ? this.damageBase.Value : VANILLA_DAMAGE_BASE_PERCENT;
            float damageStack = enabled ? this.damageStack.Value : VANILLA_DAMAGE_STACK_PERCENT;
            float cooldownBase = enabled ? this.cooldownBase.Value : VANILLA_COOLDOWN_BASE;
            float cooldownStack = enabled ? this.cooldownStack.Value : 0.0f;
            ItemStacking.Type cooldownStackType = enabled ? ItemStacking.FromEnum(this.cooldownStackType.Value) : ItemStacking.Type.NEGATIVE_RECIPROCAL;

            string description = (
                $"Gain {ItD.Damage("Lt.Droneboy")}. While in combat, your drones drop sticks of dynamite " +
                $"that detonate for {ItD.Damage($"{damageBase}% damage{ItD.Stack(damageStack, "+{0:0.#}%", 0.1f)}")}, stunning enemies. " +
                $"Recharges after {ItD.Utility(cooldownBase)} seconds{ItD.Stack(cooldownStack, cooldownStackType, "{0:-0.##;-0.##}%", hideThreshold: 0.1f)}."
            );

            var baseOverlay = LanguageAPI.AddOverlay(
                ItemDef.descriptionToken,
                description
            );

            // Quality overlays are built from the same description string and are returned after
            // the base overlay.
            if (ItemQualitiesCompat.Installed)
            {
                var qualityOverlays = ItemQualitiesCompat.ApplyQualityDescriptionOverlays(
                    ItemDef,
                    description
                );

                return [
                    baseOverlay,
                    .. qualityOverlays,
                ];
            }

            return [
                baseOverlay,
            ];
        }

        /// <summary>
        /// Converts the percent settings to multipliers, for example 240 becomes 2.4 and 85 becomes
        /// 0.85, the same units as the constants they replace in IL.
        /// </summary>
        private float DamageBase => damageBase.Value * 0.01f;
        private float DamageStack => damageStack.Value * 0.01f;

        /// <summary>
        /// Cooldown base and cap are already in seconds and are used without scaling.
        /// </summary>
        private float CooldownBase => cooldownBase.Value;
        private float CooldownCap => cooldownCap.Value;
        /// <summary>
        /// A stack setting of 10 becomes 0.1. The Exponential mode uses 1 minus this value as its
        /// base.
        /// </summary>
        private float CooldownStack => cooldownStack.Value * 0.01f;
        private ModSettings.BoxOfDynamiteCooldownStacking CooldownStackType => cooldownStackType.Value;

        /// <summary>
        /// The same method is added here and removed in UnapplyHooks, so toggling re-patches
        /// cleanly.
        /// </summary>
        protected override void ApplyHooks()
        {
            IL.RoR2.Items.DroneDynamiteBehaviour.FixedUpdate += DroneDynamiteBehaviour_FixedUpdate;
        }

        protected override void UnapplyHooks()
        {
            IL.RoR2.Items.DroneDynamiteBehaviour.FixedUpdate -= DroneDynamiteBehaviour_FixedUpdate;
        }

        private void DroneDynamiteBehaviour_FixedUpdate(ILContext il)
        {
            var c = new ILCursor(il);

            if (!c.TryGotoNext(MoveType.After,
                instr => instr.MatchCallOrCallvirt<DroneDynamiteBehaviour>(nameof(DroneDynamiteBehaviour.IsEnemyNearby))
            ))
            {
                LogILMismatch(il, "IsEnemyNearby call", "FixedUpdate");
                return;
            }

            // Anchor for all later searches: each constant is looked for only after this call, so
            // matching literals earlier in the method are ignored.
            var isEnemyNearbyCall = c.Prev;

            if (!c.TryGotoNext(MoveType.After,
                instr => instr.MatchLdcR4(VANILLA_DAMAGE_BASE)
            ))
            {
                LogILMismatch(il, "base damage", "FixedUpdate");
                return;
            }

            // The instruction is kept rather than the cursor position, so the code can return to
            // it after emitting elsewhere.
            var baseDamageLoad = c.Prev;

            // reset cursor to the position right after IsEnemyNearby
            c.Goto(isEnemyNearbyCall, MoveType.After);

            if (!c.TryGotoNext(MoveType.After,
                instr => instr.MatchLdcR4(VANILLA_DAMAGE_STACK)
            ))
            {
                LogILMismatch(il, "stack damage", "FixedUpdate");
                return;
            }

            var stackDamageLoad = c.Prev;

            // reset cursor to the position right after IsEnemyNearby
            c.Goto(isEnemyNearbyCall, MoveType.After);

            // All three searches finish before anything is emitted, so a mismatch returns with the
            // method body unchanged.
            if (!c.TryGotoNext(MoveType.After,
                instr => instr.MatchLdcR4(VANILLA_COOLDOWN_BASE)
            ))
            {
                LogILMismatch(il, "cooldown", "FixedUpdate");
                return;
            }

            // After the constant, the stack holds the cooldown float. Pushing the instance here
            // lets the delegate take (float, behaviour) in push order and leave one float in the
            // constant's place.
            c.Emit(OpCodes.Ldarg_0);
            c.EmitDelegate((float cooldown, DroneDynamiteBehaviour behavior) => ModifyCooldown(cooldown, behavior));

            // Jumping to the saved instruction still works after the insertion above, because it
            // refers to an instruction object and not to an index.
            c.Goto(baseDamageLoad, MoveType.After);

            // Consumes the loaded base-damage constant and pushes its replacement.
            c.EmitDelegate((float baseDamage) => ModifyBaseDamage(baseDamage));

            c.Goto(stackDamageLoad, MoveType.After);

            // Same pattern for the per-stack damage constant.
            c.EmitDelegate((float stackDamage) => ModifyStackDamage(stackDamage));
        }

        float ModifyBaseDamage(float baseDamage)
        {
            // The hook stays applied when disabled, so each delegate passes the original constant
            // through unchanged.
            if (!Enabled) return baseDamage;
            // The IL value is ignored while enabled, and the configured multiplier takes its
            // place.
            return DamageBase;
        }

        float ModifyStackDamage(float stackDamage)
        {
            if (!Enabled) return stackDamage;
            return DamageStack;
        }

        float ModifyCooldown(float cooldown, DroneDynamiteBehaviour behavior)
        {
            if (!Enabled) return cooldown;

            // Falls back to the vanilla constant if no behaviour instance is available.
            if (behavior == null) return cooldown;

            // The per-stack scaling below is driven by this count read from the behaviour.
            var itemCount = behavior.stack;

            // Zero or negative counts keep the vanilla cooldown instead of feeding a stack count
            // below one into the stacking formulas.
            if (itemCount <= 0)
            {
                return cooldown;
            }

            float cooldownCap = CooldownCap;
            float cooldownBase = CooldownBase;
            float cooldownStack = CooldownStack;

            float cooldownMultiplier;

            switch (CooldownStackType)
            {
                case ModSettings.BoxOfDynamiteCooldownStacking.Linear:
                    cooldownMultiplier = ItemStacking.Linear(
                        initial: 1.0f,
                        perStack: -cooldownStack,
                        stacks: itemCount
                    );
                    break;

                case ModSettings.BoxOfDynamiteCooldownStacking.Reciprocal:
                    cooldownMultiplier = ItemStacking.Reciprocal(
                        initial: 0.0f,
                        perStack: cooldownStack,
                        stacks: itemCount
                    );
                    break;

                case ModSettings.BoxOfDynamiteCooldownStacking.Exponential:
                    // The exponent is the count minus one, so a single item gives exponent 0.
                    cooldownMultiplier = ItemStacking.Exponential(
                        baseValue: (1.0f - cooldownStack),
                        exponent: (itemCount - 1)
                    );
                    break;

                default:
                    cooldownMultiplier = 1.0f;
                    break;
            }

            // Same floor as the displayed stat: the result never drops below the configured cap.
            return MathF.Max(cooldownCap, cooldownBase * cooldownMultiplier);
        }
    }
}
