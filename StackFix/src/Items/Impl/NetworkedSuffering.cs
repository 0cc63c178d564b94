/*
 * Retunes the SharedSuffering item by rewriting game IL. The infection cap read through currentMax
 * in SharedSufferingItemBehaviour.TryAdd and UpdateStocks, and the _damageSentToPool factor read
 * in SharedSufferingManager.SendToDamagePool, are each replaced by values that ItemStacking.Linear
 * computes from four config entries. RegisterSettings binds those entries. The description
 * overlay, the LookingGlass stats and the IL delegates read them at the time they run, so a
 * changed value shows up on the next read. ApplyHooks subscribes the three IL manipulators and
 * UnapplyHooks removes them.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using ConfigEntryExt;
using JetBrains.Annotations;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using R2API;
using RoR2;
using RoR2.Items;
using StackFix.Compat;
using StackFix.Settings;
using StackFix.Utils;

namespace StackFix.Items.Impl
{
    // Fix scaling of damage based damage sent to pool of infected
    // Default: 0.45f
    internal sealed class NetworkedSuffering : ItemFix
    {
        // Enemy Spread (Default: baseCount_BaseMax = 4, baseCount_StackMax = 2)
        // Example: Base 4, Stack 6: 4 Infections → +6 Infections → +6 Infections → ...
        //          Base 4, Stack 2 (equivalent to vanilla): 4 Infections → +2 Infections → +2 Infections → ...
        private const int VANILLA_VIRUS_SPREAD_COUNT_BASE = 4;
        private const int VANILLA_VIRUS_SPREAD_COUNT_STACK = 2;

        // Global Damage (Default: base = 45%, stack = 0%)
        // Example: Base 45, Stack 0: 45% → 45% → 45% → ...
        //          Base 20, Stack 20: 20% → 40% → 60% → ...
        private const float VANILLA_VIRUS_DAMAGE_BASE = 0.45f;

        /// <summary>
        /// Spread entries are plain enemy counts; damage entries hold percentages, so 45 means 45%.
        /// All four are assigned in RegisterSettings.
        /// </summary>
        private ConfigEntry<int> spreadBase = null!;
        private ConfigEntry<int> spreadStack = null!;
        private ConfigEntry<float> damageBase = null!;
        private ConfigEntry<float> damageStack = null!;

        public override ItemDef ItemDef => DLC3Content.Items.SharedSuffering;

        public override void RegisterSettings(BaseUnityPlugin plugin)
        {
            FixEnabled = RegisterSetting(plugin, ModSettings.NetworkedSufferingFixEnabled);
            spreadBase = RegisterSetting(plugin, ModSettings.NetworkedSufferingSpreadBase);
            spreadStack = RegisterSetting(plugin, ModSettings.NetworkedSufferingSpreadStack);
            damageBase = RegisterSetting(plugin, ModSettings.NetworkedSufferingDamageBase);
            damageStack = RegisterSetting(plugin, ModSettings.NetworkedSufferingDamageStack);
        }

        public override void RegisterRiskOfOptionsSettings()
        {
            RiskOfOptionsCompat.AddCheckboxOption(ModSettings.NetworkedSufferingFixEnabled);
            RiskOfOptionsCompat.AddSliderOption(ModSettings.NetworkedSufferingSpreadBase);
            RiskOfOptionsCompat.AddSliderOption(ModSettings.NetworkedSufferingSpreadStack, new RiskOfOptionsCompat.AddIntSliderOptionConfig(false, "{0}", "+", ""));
            RiskOfOptionsCompat.AddSliderOption(ModSettings.NetworkedSufferingDamageBase, new RiskOfOptionsCompat.AddFloatSliderOptionConfig(false, "{0:0.#}%", "", "", 0.5f));
            RiskOfOptionsCompat.AddSliderOption(ModSettings.NetworkedSufferingDamageStack, new RiskOfOptionsCompat.AddFloatSliderOptionConfig(false, "{0:0.##}", "+", "%", 0.01f));
        }

        protected override void RegisterLookingGlassStats()
        {
            // Both stat lambdas use the fraction properties, so damage base 45 with stack 0
            // reports 0.45 at any item count.
            LookingGlassCompat.AddItem(ItemDef,
                new LookingGlassCompat.StatEntry<Func<int, float>>("Max Infected Enemies Count", LookingGlassCompat.StatType.Utility, LookingGlassCompat.StatUnits.Number, itemCount => ItemStacking.Linear(SpreadBase, SpreadStack, itemCount)),
                new LookingGlassCompat.StatEntry<Func<int, float>>("Damage Sent to Pool", LookingGlassCompat.StatType.Damage, LookingGlassCompat.StatUnits.Percentage, itemCount => ItemStacking.Linear(DamageBase, DamageStack, itemCount)));
        }

        protected override List<LanguageAPI.LanguageOverlay> GetDescriptionOverlays()
        {
            int spreadBase = this.spreadBase.Value;
            int spreadStack = this.spreadStack.Value;
            float damageBase = this.damageBase.Value;
            float damageStack = this.damageStack.Value;

            // Damage values are printed as stored, so base 45 with stack 0 reads "45%". The stack
            // format also gives negative spread stacks their own minus sign.
            string desc = $"Infect up to {ItD.Utility(spreadBase)}{ItD.Stack(spreadStack, "{0:+0.##;-0.##}", 0.1f)} enemies with a computer virus that duplicates {ItD.Damage($"{damageBase}%{ItD.Stack(damageStack, "+{0:0.##}%", 0.1f)} of all damage taken")} and sends it to a global damage pool. Every 3 seconds, ALL infected enemies suffer {ItD.Damage("100% pooled damage")}.";
            LanguageAPI.LanguageOverlay langOverlay = LanguageAPI.AddOverlay(ItemDef.descriptionToken, desc);
            if (ItemQualitiesCompat.Installed)
            {
                // reuse old desc since it's the same
                List<LanguageAPI.LanguageOverlay> qualityLangOverlay = ItemQualitiesCompat.ApplyQualityDescriptionOverlays(ItemDef, desc);
                // The plain description overlay goes first, followed by the quality overlays built
                // from the same text; the capacity is sized to hold both.
                List<LanguageAPI.LanguageOverlay> result = new(1 + qualityLangOverlay.Count) { langOverlay };
                result.AddRange(qualityLangOverlay);
                return result;
            }
            return new(1) { langOverlay };
        }

        protected override void ApplyHooks()
        {
            IL.RoR2.Items.SharedSufferingItemBehaviour.TryAdd += SharedSufferingItemBehaviour_TryAdd;
            IL.RoR2.Items.SharedSufferingItemBehaviour.UpdateStocks += SharedSufferingItemBehaviour_UpdateStocks;
            IL.RoR2.SharedSufferingManager.SendToDamagePool += SharedSufferingManager_SendToDamagePool;
        }
        protected override void UnapplyHooks()
        {
            // Each handler is removed as the same method group it was added with, which is what
            // lets the -= match the earlier +=.
            IL.RoR2.SharedSufferingManager.SendToDamagePool -= SharedSufferingManager_SendToDamagePool;
            IL.RoR2.Items.SharedSufferingItemBehaviour.UpdateStocks -= SharedSufferingItemBehaviour_UpdateStocks;
            IL.RoR2.Items.SharedSufferingItemBehaviour.TryAdd -= SharedSufferingItemBehaviour_TryAdd;
        }

        [UsedImplicitly]
        private void SharedSufferingItemBehaviour_TryAdd(ILContext il)
        {
            ILCursor c = new(il);
            // MoveType.After leaves the cursor just past the getter call, with its int on the
            // stack. Ldarg_0 then pushes the behaviour instance, and the delegate pops both and
            // pushes the replacement cap. Only the first currentMax read in TryAdd is rewritten.
            if (!c.TryGotoNext(MoveType.After, instr => instr.MatchCall<SharedSufferingItemBehaviour>("get_currentMax")))
            {
                LogILMismatch(il, "currentMax", "TryAdd");
                return;
            }

            c.Emit(OpCodes.Ldarg_0);
            c.EmitDelegate<Func<int, SharedSufferingItemBehaviour, int>>(ModifyCurrentMax);
        }

        [UsedImplicitly]
        private void SharedSufferingItemBehaviour_UpdateStocks(ILContext il)
        {
            ILCursor c = new(il);
            bool hasAdded = false;
            // Every currentMax read in UpdateStocks is rewritten. Each search resumes after the
            // inserted delegate, which is not a getter call, so no read is matched twice.
            while (c.TryGotoNext(MoveType.After, instr => instr.MatchCall<SharedSufferingItemBehaviour>("get_currentMax")))
            {
                c.Emit(OpCodes.Ldarg_0);
                c.EmitDelegate<Func<int, SharedSufferingItemBehaviour, int>>(ModifyCurrentMax);
                hasAdded = true;
            }

            // A mismatch is logged only when not a single read was found.
            if (!hasAdded)
            {
                LogILMismatch(il, "currentMax", "UpdateStocks");
            }
        }

        /// <summary>
        /// Ignores the vanilla cap and recomputes it from the owning behaviour's stack count. Per
        /// the example above, base 4 and stack 2 with three stacks gives 4 + 2 + 2 = 8 enemies. A
        /// null or destroyed behaviour fails Unity's bool check and keeps the vanilla value.
        /// </summary>
        private int ModifyCurrentMax(int currentMax, SharedSufferingItemBehaviour self)
        {
            if (!self)
            {
                return currentMax;
            }

            int baseCount = SpreadBase;
            int stackCount = SpreadStack;
            return ItemStacking.Linear(baseCount, stackCount, self.stack);
        }

        [UsedImplicitly]
        private void SharedSufferingManager_SendToDamagePool(ILContext il)
        {
            ILCursor c = new(il);
            // After ldfld, the stored damage factor is on the stack. Argument slot 1 is pushed
            // next, which the delegate takes as the DamageReport.
            if (!c.TryGotoNext(MoveType.After, instr => instr.MatchLdfld<SharedSufferingManager>("_damageSentToPool")))
            {
                LogILMismatch(il, "_damageSentToPool", "SendToDamagePool");
                return;
            }

            c.Emit(OpCodes.Ldarg_1);
            c.EmitDelegate<Func<float, DamageReport, float>>(ModifyDamageFactor);
        }

        /// <summary>
        /// Each guard returns the vanilla factor unchanged: when the fix is off, the report is
        /// null, the victim is gone, or the infecting attacker has no effective SharedSuffering
        /// items. Enabled is checked on every call, so toggling it needs no re-hook.
        /// </summary>
        private float ModifyDamageFactor(float damageFactor, DamageReport damageReport)
        {
            if (!Enabled)
            {
                return damageFactor;
            }

            if (damageReport is null)
            {
                return damageFactor;
            }

            CharacterBody victim = damageReport.victimBody;
            if (!victim)
            {
                return damageFactor;
            }

            // The attacker is the one recorded on the victim's SharedSufferingBuffController, not
            // the damage source in the report. A missing controller, attacker or inventory gives a
            // count of 0.
            CharacterBody attacker = victim.GetComponent<SharedSufferingBuffController>()?.attacker;
            int itemCount = attacker?.inventory?.GetItemCountEffective(DLC3Content.Items.SharedSuffering) ?? 0;
            if (itemCount <= 0)
            {
                return damageFactor;
            }

            float damageBase = this.damageBase.Value;
            float damageStack = this.damageStack.Value;

            // With base 20 and stack 20, two items give 40, which is returned as 0.4.
            float newDamage = ItemStacking.Linear(damageBase, damageStack, itemCount); // this is in percent (e.g. 45)
            return newDamage * 0.01f; // convert back to a factor
        }

        /// <summary>
        /// These properties convert the percentage entries to fractions, so 45 becomes 0.45 for the
        /// LookingGlass stat lambdas.
        /// </summary>
        private int SpreadBase => spreadBase.Value;
        private int SpreadStack => spreadStack.Value;

        private float DamageBase => damageBase.Value * 0.01f;
        private float DamageStack => damageStack.Value * 0.01f;
    }
}
