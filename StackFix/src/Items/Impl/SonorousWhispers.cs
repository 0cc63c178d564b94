/*
 * Replaces the elite item-drop chance of the ItemDropChanceOnKill item inside the game's
 * character-death handler with values from config. RegisterSettings binds the config entries, and
 * the menu, stat display and description overlay methods then read those entries. The IL hook
 * finds the local holding the effective item count. It zeroes the vanilla per-stack constant and
 * routes the vanilla base constant plus that count through ModifyEliteDropChancePercent. Both
 * injected delegates check Enabled on each call and pass the vanilla values through when the fix
 * is off.
 */
#pragma warning disable Publicizer001

using BepInEx;
using BepInEx.Configuration;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using R2API;
using ConfigEntryExt;
using RoR2;
using StackFix.Compat;
using StackFix.Settings;
using StackFix.Utils;
using System;
using System.Collections.Generic;

namespace StackFix.Items.Impl
{
    internal sealed class SonorousWhispers : ItemFix
    {
        private const float VANILLA_CHANCE_BASE_PERCENT = 4.0f;
        /// <summary>
        /// With one item, vanilla linear stacking gives base plus one stack: 4 + 1 = 5 percent.
        /// </summary>
        private const float VANILLA_ACTUAL_CHANCE_BASE_PERCENT = VANILLA_CHANCE_BASE_PERCENT + 1.0f;
        private const float VANILLA_CHANCE_STACK_PERCENT = 1.0f;

        /// <summary>
        /// These are fractional forms of the percent constants, for example 4 / 100 = 0.04.
        /// </summary>
        private const float VANILLA_CHANCE_BASE = VANILLA_CHANCE_BASE_PERCENT / 100f;
        /// <summary>
        /// This can refer to VANILLA_CHANCE_STACK declared below because C# resolves constants
        /// regardless of order: 0.04 + 0.01 = 0.05.
        /// </summary>
        private const float VANILLA_ACTUAL_CHANCE_BASE = VANILLA_CHANCE_BASE + VANILLA_CHANCE_STACK;
        private const float VANILLA_CHANCE_STACK = VANILLA_CHANCE_STACK_PERCENT / 100f;

        /// <summary>
        /// Passed to ItD.Stack as the vanilla stacking type when building the description text.
        /// </summary>
        private const ModSettings.SonorousWhispersChanceStacking VANILLA_CHANCE_STACK_TYPE = ModSettings.SonorousWhispersChanceStacking.Linear;

        public override ItemDef ItemDef => DLC2Content.Items.ItemDropChanceOnKill;


        /// <summary>
        /// These hold percent values, not fractions. Every use reads .Value at call time, so config
        /// edits apply to the next kill or description build without rehooking.
        /// </summary>
        private ConfigEntry<float> chanceBase;
        private ConfigEntry<float> chanceStack;
        private ConfigEntry<ModSettings.SonorousWhispersChanceStacking> chanceStackType;


        public override void RegisterSettings(BaseUnityPlugin plugin)
        {
            // This must run before any other member here, because they all dereference these
            // entries.
            FixEnabled = RegisterSetting(plugin, ModSettings.SonorousWhispersFixEnabled);
            chanceBase = RegisterSetting(plugin, ModSettings.SonorousWhispersChanceBase);
            chanceStack = RegisterSetting(plugin, ModSettings.SonorousWhispersChanceStack);
            chanceStackType = RegisterSetting(plugin, ModSettings.SonorousWhispersChanceStackType);
        }

        public override void RegisterRiskOfOptionsSettings()
        {
            RiskOfOptionsCompat.AddCheckboxOption(ModSettings.SonorousWhispersFixEnabled);
            // The base slider shows up to two decimals with a percent suffix. The stack slider
            // below adds a "+" prefix to mark it as per-stack.
            RiskOfOptionsCompat.AddSliderOption(ModSettings.SonorousWhispersChanceBase, new RiskOfOptionsCompat.AddFloatSliderOptionConfig(
                FormatString: "{0:0.##}",
                Prefix: "",
                Suffix: "%"
            ));
            RiskOfOptionsCompat.AddSliderOption(ModSettings.SonorousWhispersChanceStack, new RiskOfOptionsCompat.AddFloatSliderOptionConfig(
                FormatString: "{0:0.##}",
                Prefix: "+",
                Suffix: "%"
            ));
            RiskOfOptionsCompat.AddChoiceOption(ModSettings.SonorousWhispersChanceStackType);
        }

        protected override void RegisterLookingGlassStats()
        {
            // The large-monster entry ignores luck and count and reports 1, a certain drop,
            // matching the description's "always drop".
            LookingGlassCompat.AddProcChanceItem(ItemDef, [
                new LookingGlassCompat.StatEntry<Func<float, int, float>>(
                    "Large Monster Drop Chance",
                    LookingGlassCompat.StatType.Utility,
                    LookingGlassCompat.StatUnits.Percentage,
                    (_, _) => 1f
                ),
                new LookingGlassCompat.StatEntry<Func<float, int, float>>(
                    "Elite Drop Chance",
                    LookingGlassCompat.StatType.Utility,
                    LookingGlassCompat.StatUnits.Percentage,
                    (float luck, int itemCount) =>
                    {
                        // Config stores percents, while this stat works in fractions, so a base of
                        // 4 becomes 0.04.
                        float baseChance = chanceBase.Value * 0.01f;
                        float stackChance = chanceStack.Value * 0.01f;

                        float dropChance;
                        // Any enum value other than the two handled falls back to the base chance,
                        // whatever the item count.
                        switch (chanceStackType.Value)
                        {
                            case ModSettings.SonorousWhispersChanceStacking.Linear:
                                dropChance = ItemStacking.Linear(baseChance, stackChance, itemCount);
                                break;
                            case ModSettings.SonorousWhispersChanceStacking.Hyperbolic:
                                // This uses the fractional Hyperbolic helper. The IL path works in
                                // percents and uses HyperbolicPercent instead.
                                dropChance = ItemStacking.Hyperbolic(baseChance, stackChance, itemCount);
                                break;
                            default:
                                dropChance = baseChance;
                                break;
                        }

                        // Luck is applied only to the displayed elite chance, via
                        // RoR2Utils.LuckChance.
                        return RoR2Utils.LuckChance(luck, dropChance);
                    }
                )
            ]);
        }

        protected override List<LanguageAPI.LanguageOverlay> GetDescriptionOverlays()
        {
            // The description uses the raw percent values, unlike the fractional stat display.
            float baseChance = chanceBase.Value;
            float stackChance = chanceStack.Value;
            var stackingType = ItemStacking.FromEnum(chanceStackType.Value);

            string description = $"When a large monster is killed, it will always drop an item. "
                + $"All elites have a {ItD.Utility(ItD.V(baseChance, "{0:0.##}") + "%")} chance of dropping an item"
                + $"{ItD.Stack(stackChance, stackingType, "+{0:0.##}%", VANILLA_CHANCE_STACK_TYPE, 0.1f)}.";

            LanguageAPI.LanguageOverlay overlay = LanguageAPI.AddOverlay(ItemDef.descriptionToken, description);
            // When ItemQualities is loaded, its overlays are built from the same description text
            // and returned alongside the base overlay.
            if (ItemQualitiesCompat.Installed)
            {
                return [overlay, .. ItemQualitiesCompat.ApplyQualityDescriptionOverlays(ItemDef, description)];
            }
            else
            {
                return [overlay];
            }
        }

        protected override void ApplyHooks()
        {
            // UnapplyHooks removes this exact delegate, so hooking and unhooking stay symmetric.
            IL.RoR2.GlobalEventManager.OnCharacterDeath += GlobalEventManager_OnCharacterDeath;
        }
        protected override void UnapplyHooks()
        {
            IL.RoR2.GlobalEventManager.OnCharacterDeath -= GlobalEventManager_OnCharacterDeath;
        }


        /// <summary>
        /// Changes:
        /// <list type="number">
        /// <item>
        /// <term>
        /// itemCountEffective
        /// </term>
        /// <description>
        /// Capture the index of the local holding the effective item count.
        /// </description>
        /// </item>
        /// <item>
        /// <term>
        /// eliteDropChancePercent
        /// </term>
        /// <description>
        /// Replace base value with modified value.
        /// Nullify stack value.
        /// </description>
        /// </item>
        /// </list>
        /// </summary>
        private void GlobalEventManager_OnCharacterDeath(ILContext il)
        {
            // The cursor walks forward through the anchors in order. Every failure path returns
            // before anything is emitted, so a mismatch leaves the method unchanged.
            ILCursor c = new ILCursor(il);

            // Find 'int itemCountEffective'
            int itemCountEffectiveLocalIndex = 0;
            // The load of the item definition, the GetItemCountEffective call and the store form
            // one pattern, and the store's local index is captured for later use.
            if (!c.TryGotoNext(MoveType.After,
                instr => instr.MatchLdsfld(typeof(DLC2Content.Items), nameof(DLC2Content.Items.ItemDropChanceOnKill)),
                instr => instr.MatchCallOrCallvirt<Inventory>(nameof(Inventory.GetItemCountEffective)),
                instr => instr.MatchStloc(out itemCountEffectiveLocalIndex)
            ))
            {
                LogILMismatch(il, "itemCountEffective assignment", $"{nameof(GlobalEventManager)}.{nameof(GlobalEventManager.OnCharacterDeath)}");
                return;
            }

            // Find 'bool isElite'
            if (!c.TryGotoNext(MoveType.After,
                instr => instr.MatchCallOrCallvirt<CharacterBody>($"get_{nameof(CharacterBody.isElite)}")
            ))
            {
                LogILMismatch(il, "isElite call", $"{nameof(GlobalEventManager)}.{nameof(GlobalEventManager.OnCharacterDeath)}");
                return;
            }
            // This marks the point just after the isElite getter, where the elite branch begins.
            Instruction prevInsideBranch = c.Prev;

            // Find 'float eliteDropChancePercent'
            if (!c.TryGotoNext(MoveType.After,
                instr => instr.MatchLdcR4(VANILLA_CHANCE_BASE_PERCENT)
            ))
            {
                LogILMismatch(il, "base elite drop chance", $"{nameof(GlobalEventManager)}.{nameof(GlobalEventManager.OnCharacterDeath)}");
                return;
            }
            // This is the ldc.r4 4.0 instruction itself, since the cursor sits after it.
            Instruction nextInsideBranch = c.Prev;


            // The stack search restarts from the isElite call, not from the base constant. This
            // way a 1.0 constant sitting between the two is still found.
            c.Goto(prevInsideBranch, MoveType.After);

            // Find second 'float eliteDropChancePercent'
            if (!c.TryGotoNext(MoveType.After,
                instr => instr.MatchLdcR4(VANILLA_CHANCE_STACK_PERCENT)
            ))
            {
                LogILMismatch(il, "stack elite drop chance", $"{nameof(GlobalEventManager)}.{nameof(GlobalEventManager.OnCharacterDeath)}");
                return;
            }
            // Nullify 'float eliteDropChancePercent' stack value
            c.EmitDelegate<Func<float, float>>(NullifyVanillaStackEliteDropChancePercent);


            // The cursor sits after the 4.0 push. The item count is pushed next, and the delegate
            // turns the pair into the configured chance.
            c.Goto(nextInsideBranch, MoveType.After);

            // Modify 'float eliteDropChancePercent'
            c.Emit(OpCodes.Ldloc, itemCountEffectiveLocalIndex);
            c.EmitDelegate<Func<float, int, float>>(ModifyEliteDropChancePercent);
        }

        private float ModifyEliteDropChancePercent(float baseEliteDropChancePercent, int itemCount)
        {
            // When disabled, or for a count of 0, the vanilla 4.0 passes through untouched.
            if (!Enabled || itemCount <= 0) return baseEliteDropChancePercent;

            float baseChance = chanceBase.Value;
            float stackChance = chanceStack.Value;

            float dropChance;
            switch (chanceStackType.Value)
            {
                case ModSettings.SonorousWhispersChanceStacking.Linear:
                    dropChance = ItemStacking.Linear(baseChance, stackChance, itemCount);
                    break;
                case ModSettings.SonorousWhispersChanceStacking.Hyperbolic:
                    // Values here are percents, for example 4 rather than 0.04, hence the percent
                    // variant of the hyperbolic helper.
                    dropChance = ItemStacking.HyperbolicPercent(baseChance, stackChance, itemCount);
                    break;
                default:
                    dropChance = baseChance;
                    break;
            }

            return dropChance;
        }

        private float NullifyVanillaStackEliteDropChancePercent(float stackEliteDropChancePercent)
        {
            // When disabled, the vanilla 1.0 stays. Combined with the check in
            // ModifyEliteDropChancePercent, the game then sees only vanilla constants.
            if (!Enabled) return stackEliteDropChancePercent;

            return 0;
        }
    }
}
