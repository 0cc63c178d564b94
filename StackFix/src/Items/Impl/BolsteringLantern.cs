/*
 * Changes one item's attack-speed-per-nearby-character bonus and its cap on counted characters,
 * replacing fixed constants with config values. RegisterSettings binds the config entries, and the
 * base class then calls ApplyHooks and the description and stat methods when the fix turns on. Two
 * IL hooks insert delegate calls after the constants in RecalculateStats and after the count sum
 * in UpdateValues. Those delegates read the config on every call, so a changed slider takes effect
 * without re-hooking. The description text and the LookingGlass stats are built from the same
 * config values.
 */
using BepInEx;
using BepInEx.Configuration;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using R2API;
using R2API.Utils;
using RoR2;
using StackFix.Compat;
using StackFix.Settings;
using StackFix.Utils;
using System;
using System.Collections.Generic;
using static StackFix.Compat.RiskOfOptionsCompat;

namespace StackFix.Items.Impl
{
    internal sealed class BolsteringLantern : ItemFix
    {
        /// <summary>
        /// Entered as percentages, for example 6.5 meaning 6.5%; the getters and modifiers multiply
        /// by 0.01 before use.
        /// </summary>
        private ConfigEntry<float> attackSpeedBase;
        private ConfigEntry<float> attackSpeedStack;

        private ConfigEntry<int> characterCountMaxBase;
        private ConfigEntry<int> characterCountMaxStack;

        private const float VANILLA_ATTACK_SPEED_BASE = 0.065f;
        private const float VANILLA_ATTACK_SPEED_STACK = 0.035f;

        private const int VANILLA_CHARACTER_COUNT_MAX_BASE = 3;
        private const int VANILLA_CHARACTER_COUNT_MAX_STACK = 1;

        /// <summary>
        /// Only used for the description text; the range itself is never changed.
        /// </summary>
        private const int VANILLA_RANGE_BASE = 20;

        public override ItemDef ItemDef => DLC2Content.Items.AttackSpeedPerNearbyAllyOrEnemy;

        public override void RegisterSettings(BaseUnityPlugin plugin)
        {
            // Each call goes through RegisterSetting, which also records the entry so the base
            // class re-evaluates the fix whenever it changes. FixEnabled must be assigned here
            // before Enabled is read.
            FixEnabled = RegisterSetting(plugin, ModSettings.BolsteringLanternFixEnabled);
            attackSpeedBase = RegisterSetting(plugin, ModSettings.BolsteringLanternAttackSpeedBase);
            attackSpeedStack = RegisterSetting(plugin, ModSettings.BolsteringLanternAttackSpeedStack);
            characterCountMaxBase = RegisterSetting(plugin, ModSettings.BolsteringLanternCharacterCountMaxBase);
            characterCountMaxStack = RegisterSetting(plugin, ModSettings.BolsteringLanternCharacterCountMaxStack);
        }

        public override void RegisterRiskOfOptionsSettings()
        {
            RiskOfOptionsCompat.AddCheckboxOption(ModSettings.BolsteringLanternFixEnabled);
            // The base slider appends "%" as a suffix, while the stack slider puts the "+" and "%"
            // inside the format string, matching the "+x%" stack notation used in the description.
            RiskOfOptionsCompat.AddSliderOption(ModSettings.BolsteringLanternAttackSpeedBase, new AddFloatSliderOptionConfig(FormatString: "{0:0.##}", Prefix: "", Suffix: "%", Step: 0.01f));
            RiskOfOptionsCompat.AddSliderOption(ModSettings.BolsteringLanternAttackSpeedStack, new AddFloatSliderOptionConfig(FormatString: "+{0:0.##}%", Prefix: "", Suffix: "", Step: 0.01f));
            RiskOfOptionsCompat.AddSliderOption(ModSettings.BolsteringLanternCharacterCountMaxBase);
            RiskOfOptionsCompat.AddSliderOption(ModSettings.BolsteringLanternCharacterCountMaxStack, new AddIntSliderOptionConfig(FormatString: "{0}", Prefix: "+", Suffix: ""));
        }

        protected override void RegisterLookingGlassStats()
        {
            // Each stat is a function of the stack count that reads the live config, so the values
            // shown follow setting changes. Max Attack Speed is the per-character bonus times the
            // character cap at that stack count.
            LookingGlassCompat.AddItem(ItemDef,
                new LookingGlassCompat.StatEntry<Func<int, float>>("Attack Speed per Nearby Character", LookingGlassCompat.StatType.Damage, LookingGlassCompat.StatUnits.Percentage,
                    (itemCount) => ItemStacking.Linear(GetAttackSpeedBase(), GetAttackSpeedStack(), itemCount)),
                new LookingGlassCompat.StatEntry<Func<int, float>>("Max Character Count", LookingGlassCompat.StatType.Utility, LookingGlassCompat.StatUnits.Number,
                    (itemCount) => ItemStacking.Linear(GetCharacterCountMaxBase(), GetCharacterCountMaxStack(), itemCount)),
                new LookingGlassCompat.StatEntry<Func<int, float>>("Max Attack Speed", LookingGlassCompat.StatType.Damage, LookingGlassCompat.StatUnits.Percentage,
                    (itemCount) => ItemStacking.Linear(GetAttackSpeedBase(), GetAttackSpeedStack(), itemCount) * ItemStacking.Linear(GetCharacterCountMaxBase(), GetCharacterCountMaxStack(), itemCount)));
        }

        protected override List<LanguageAPI.LanguageOverlay> GetDescriptionOverlays()
        {
            float attackSpeedBase = this.attackSpeedBase.Value;
            float attackSpeedStack = this.attackSpeedStack.Value;

            int characterCountMaxBase = this.characterCountMaxBase.Value;
            int characterCountMaxStack = this.characterCountMaxStack.Value;

            float range = VANILLA_RANGE_BASE;

            // The range comes from the constant, so the description always shows the default
            // range.
            string description = $"Increase your {ItD.Damage("attack speed")} by {ItD.Damage(ItD.V(attackSpeedBase, "{0:0.##}") + "%")}{ItD.Stack(attackSpeedStack, "+{0:0.##}%", 0.1f)} for up to {ItD.Utility(characterCountMaxBase)}{ItD.Stack(characterCountMaxStack, "{0:+0.##;-0.##}", 0.1f)} enemies and allies within {ItD.Utility(ItD.V(range, "{0:0.##}"))} meters.";

            LanguageAPI.LanguageOverlay baseOverlay = LanguageAPI.AddOverlay(ItemDef.descriptionToken, description);

            // Quality overlays are built from the same description and appended after the base
            // overlay, so the base class can later remove all of them together.
            if (ItemQualitiesCompat.Installed)
            {
                List<LanguageAPI.LanguageOverlay> qualityOverlays = ItemQualitiesCompat.ApplyQualityDescriptionOverlays(ItemDef, description);
                List<LanguageAPI.LanguageOverlay> overlays = new List<LanguageAPI.LanguageOverlay>(1 + qualityOverlays.Count)
                {
                    baseOverlay,
                };
                overlays.AddRange(qualityOverlays);
                return overlays;
            }
            else
            {
                return new List<LanguageAPI.LanguageOverlay>(1)
                {
                    baseOverlay,
                };
            }
        }

        protected override void ApplyHooks()
        {
            IL.RoR2.CharacterBody.RecalculateStats += CharacterBody_RecalculateStats;
            IL.RoR2.AttackSpeedPerNearbyCollider.UpdateValues += AttackSpeedPerNearbyCollider_UpdateValues;
        }

        protected override void UnapplyHooks()
        {
            // Hooks are removed in reverse order of ApplyHooks.
            IL.RoR2.AttackSpeedPerNearbyCollider.UpdateValues -= AttackSpeedPerNearbyCollider_UpdateValues;
            IL.RoR2.CharacterBody.RecalculateStats -= CharacterBody_RecalculateStats;
        }

        private void CharacterBody_RecalculateStats(ILContext il)
        {
            ILCursor c = new ILCursor(il);

            // Anchors on the buff-count read so the later constant searches start inside the
            // attack-speed calculation for this buff and skip unrelated uses of the same float
            // values.
            if (!c.TryGotoNext(MoveType.After,
                instr => instr.MatchLdsfld(typeof(DLC2Content.Buffs), "AttackSpeedPerNearbyAllyOrEnemyBuff"),
                instr => instr.MatchCallOrCallvirt<CharacterBody>("GetBuffCount")))
            {
                LogILMismatch(il, "GetBuffCount(AttackSpeedPerNearbyAllyOrEnemyBuff)", "RecalculateStats");
                return;
            }

            // Both constant searches start from this index, so the order of the two constants in
            // the IL does not matter.
            int origIndex = c.Index;

            if (!c.TryGotoNext(MoveType.After,
                instr => instr.MatchLdcR4(VANILLA_ATTACK_SPEED_BASE)))
            {
                LogILMismatch(il, "initial attack speed", "RecalculateStats");
                return;
            }

            // Assume no IL labels.
            Instruction origLocation = c.Prev;

            c.Index = origIndex;

            if (!c.TryGotoNext(MoveType.After,
                instr => instr.MatchLdcR4(VANILLA_ATTACK_SPEED_STACK)))
            {
                LogILMismatch(il, "attack speed per stack", "RecalculateStats");
                return;
            }

            // The cursor sits just after the stack constant, so the delegate takes that constant
            // from the stack and pushes its replacement in its place.
            c.EmitDelegate<Func<float, float>>(ModifyStackAttackSpeed);

            c.Goto(origLocation, MoveType.After);
            // Same pattern for the base constant: ldc.r4 0.065 is followed by a call that turns it
            // into the configured value.
            c.EmitDelegate<Func<float, float>>(ModifyBaseAttackSpeed);
        }

        /// <summary>
        /// When the fix is disabled the constant passes through unchanged. Otherwise a config value
        /// of 6.5 returns 0.065.
        /// </summary>
        private float ModifyBaseAttackSpeed(float baseAttackSpeed)
        {
            if (!Enabled)
                return baseAttackSpeed;

            return attackSpeedBase.Value * 0.01f;
        }

        private float ModifyStackAttackSpeed(float stackAttackSpeed)
        {
            if (!Enabled)
                return stackAttackSpeed;

            return attackSpeedStack.Value * 0.01f;
        }

        private void AttackSpeedPerNearbyCollider_UpdateValues(ILContext il)
        {
            ILCursor c = new ILCursor(il);

            // Matches the sum 2 + itemCount, which gives 3 characters at one stack and one more
            // per extra stack, the same as the vanilla constants 3 and 1.
            if (!c.TryGotoNext(MoveType.After,
                instr => instr.MatchLdcI4(2),
                instr => instr.MatchLdarg(1),
                instr => instr.MatchAdd()))
            {
                LogILMismatch(il, "max character count", "UpdateValues");
                return;
            }

            // Pushes the item count again so the delegate receives both the computed cap and the
            // stack count.
            c.Emit(OpCodes.Ldarg_1);
            c.EmitDelegate<Func<int, int, int>>(ModifyCharacterCountMax);
        }

        /// <summary>
        /// Ignores the computed cap when enabled and rebuilds it from the configured base and stack
        /// values through ItemStacking.Linear.
        /// </summary>
        private int ModifyCharacterCountMax(int characterCountMax, int itemCount)
        {
            if (!Enabled)
                return characterCountMax;

            return ItemStacking.Linear(characterCountMaxBase.Value, characterCountMaxStack.Value, itemCount);
        }

        private float GetAttackSpeedBase() => attackSpeedBase.Value * 0.01f;

        private float GetAttackSpeedStack() => attackSpeedStack.Value * 0.01f;

        private int GetCharacterCountMaxBase() => characterCountMaxBase.Value;
        private int GetCharacterCountMaxStack() => characterCountMaxStack.Value;
    }
}
