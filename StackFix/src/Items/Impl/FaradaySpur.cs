/*
 * Reworks the Faraday Spur item's numbers from config: movement speed and jump height per charge,
 * discharge damage, discharge distance, and the item's category tag. RegisterSettings must run
 * first, since the constructor's extra action, ApplyHooks and every getter read the ConfigEntry
 * fields it assigns. ApplyHooks splices delegates into three game methods through IL hooks, and
 * those delegates read config on each call, so setting changes take effect on the next call. The
 * base distance instead lives in a static game field, rewritten whenever the plugin switch,
 * FixEnabled or distanceBase changes, while the same config values also feed the options menu,
 * LookingGlass stats and the description text.
 */
using BepInEx.Configuration;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using R2API;
using RoR2;
using StackFix.Compat;
using StackFix.Settings;
using StackFix.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LookingGlassStats = StackFix.Compat.LookingGlassCompat.StatEntry<System.Func<int, float>>;
using ModSettings = StackFix.Settings.ModSettings;

namespace StackFix.Items.Impl
{
    /* Item: Faraday Spur [DLC3JumpDamageStrike]
     * 
     * Moving around builds up charge. Charge builds by running, charge drains while airborne or ground sliding. Jumping at max charge creates an explosion.
     *
     * Movement Speed:
     * +160% Movement Speed
     * 
     * Jump Height:
     * +200% Jump Height
     *
     * Shock Purge:
     * Discharge Damage 400% +280% / Stack
     * Max Discharge Distance 32.3m +7.5m / Stack
     * Discharge at 25% charge
     *
     */

    internal sealed class FaradaySpur : ItemFix
    {
        // vanilla values
        private const float VANILLA_MAX_CHARGE_MOVE_SPEED_BASE            = 1.6f;
        private const float VANILLA_MAX_CHARGE_JUMP_HEIGHT_BASE           = 2.0f;
        /// <summary>
        /// Matched as a literal ldc.r4 in DischargeEffects, so this value and the stack value below
        /// must equal the game's constants exactly or the damage patch logs a mismatch and changes
        /// nothing.
        /// </summary>
        private const float VANILLA_DISCHARGE_DAMAGE_BASE                 = 4.0f;
        private const float VANILLA_DISCHARGE_DAMAGE_STACK                = 2.8f;
        /// <summary>
        /// Shown in the description as the fixed lower end of the discharge area; this class never
        /// writes it into the game.
        /// </summary>
        private const float VANILLA_THRESHOLD_CHARGE_DISCHARGE_DISTANCE_BASE = 5.0f;
        /// <summary>
        /// Subtracted in ApplyBaseDistance to turn a configured max distance into a start-size
        /// offset.
        /// </summary>
        private const float VANILLA_MAX_CHARGE_DISCHARGE_DISTANCE_BASE    = 32.3f;
        /// <summary>
        /// Searched for as a literal in GetRadius; the configured per-stack distance replaces the
        /// value it loads.
        /// </summary>
        private const float VANILLA_MAX_CHARGE_DISCHARGE_DISTANCE_STACK   = 7.5f;
        private const float VANILLA_CHARGE_THRESHOLD_BASE                 = 0.25f;
        private const float VANILLA_CHARGE_THRESHOLD_BASE_PERCENT         = 25f; // CHARGE_THRESHOLD_BASE*100
        /// <summary>
        /// Written back to auraRadiusStartSize whenever the base distance is unapplied.
        /// </summary>
        private const float VANILLA_AURA_RADIUS_START_SIZE                = 5.0f;

        /// <summary>
        /// Tag put back on the item when Enabled is false.
        /// </summary>
        private const ItemTag VANILLA_CATEGORY = ItemTag.Damage;

        // config
        private ConfigEntry<float> moveSpeedBase;
        private ConfigEntry<float> moveSpeedStack;
        private ConfigEntry<float> jumpHeightBase;
        private ConfigEntry<float> jumpHeightStack;
        private ConfigEntry<float> damageBase;
        private ConfigEntry<float> damageStack;
        private ConfigEntry<float> distanceBase;
        private ConfigEntry<float> distanceStack;
        /// <summary>
        /// Choice among the enum values that EnumToEnum maps to ItemTag; ApplyItemCategory treats
        /// every mapped tag as a category slot on the item.
        /// </summary>
        private ConfigEntry<ModSettings.FaradaySpurCategory> category;

        public override ItemDef ItemDef => DLC3Content.Items.JumpDamageStrike;
        
        public FaradaySpur()
        {
            // The lambda reads category when it runs, after RegisterSettings has assigned it.
            // Either switch turning the fix off unapplies it, and the undo puts the vanilla Damage
            // tag back.
            AddExtraFix(() =>
            {
                // Both events go to one handler because the resulting tag depends on Enabled and
                // on the chosen category together.
                FixEnabled.SettingChanged += OnItemCategoryChanged;
                category.SettingChanged += OnItemCategoryChanged;
                // Runs once straight away so the tag matches settings already loaded, not only
                // after the next change.
                ApplyItemCategory();
            }, () =>
            {
                // Handlers come off before the final ApplyItemCategory, so a later setting change
                // cannot reassign a category once this action is undone.
                category.SettingChanged -= OnItemCategoryChanged;
                FixEnabled.SettingChanged -= OnItemCategoryChanged;
                ApplyItemCategory();
            });
        }

        private void OnItemCategoryChanged(object sender, System.EventArgs e)
        {
            ApplyItemCategory();
        }

        /// <summary>
        /// Overwrites one category tag in place on the ItemDef. Example: with tags {Damage,
        /// AIBlacklist}, Damage among the mapped tags and Utility chosen, the array becomes
        /// {Utility, AIBlacklist}; if no tag is among the mapped ones, nothing changes.
        /// </summary>
        private void ApplyItemCategory()
        {
            ItemTag toItemTag(ModSettings.FaradaySpurCategory value) => EnumUtils.EnumToEnum<ModSettings.FaradaySpurCategory, ItemTag>(value);

            ModSettings.FaradaySpurCategory[] values = EnumUtils.GetEnumValues<ModSettings.FaradaySpurCategory>();
            // Deferred query: each Contains call in the loop below reruns the conversion over all
            // enum values.
            IEnumerable<ItemTag> itemTags = values.Select(toItemTag);

            // Fix off by either switch: use vanilla category
            ItemTag newTag = Enabled ? toItemTag(category.Value) : VANILLA_CATEGORY;

            // The writes below go straight into the array held by the item definition.
            ItemTag[] tags = ItemDef.tags;

            for (int i = 0; i < tags.Length; i++)
            {
                // Only the first matching tag is replaced; the break leaves any later mapped tag
                // on the item as it was.
                if (itemTags.Contains(tags[i]))
                {
                    tags[i] = newTag;
                    break;
                }
            }

            // Unity's bool check also treats a destroyed run as absent; drop tables are rebuilt
            // only while a run exists so the new tag is reflected in them.
            if (Run.instance)
            {
                PickupDropTable.RegenerateAll(Run.instance);
            }
        }

        /// <summary>
        /// Must run before the constructor's extra action or ApplyHooks fire, since both
        /// dereference these fields, which stay null until assigned here.
        /// </summary>
        public override void RegisterSettings(BepInEx.BaseUnityPlugin plugin)
        {
            FixEnabled            = RegisterSetting(plugin, ModSettings.FaradaySpurFixEnabled);
            moveSpeedBase         = RegisterSetting(plugin, ModSettings.FaradaySpurMoveSpeedBase);
            moveSpeedStack        = RegisterSetting(plugin, ModSettings.FaradaySpurMoveSpeedStack);
            jumpHeightBase        = RegisterSetting(plugin, ModSettings.FaradaySpurJumpHeightBase);
            jumpHeightStack       = RegisterSetting(plugin, ModSettings.FaradaySpurJumpHeightStack);
            damageBase            = RegisterSetting(plugin, ModSettings.FaradaySpurDamageBase);
            damageStack           = RegisterSetting(plugin, ModSettings.FaradaySpurDamageStack);
            distanceBase          = RegisterSetting(plugin, ModSettings.FaradaySpurDistanceBase);
            distanceStack         = RegisterSetting(plugin, ModSettings.FaradaySpurDistanceStack);
            category              = RegisterSetting(plugin, ModSettings.FaradaySpurSelectedCategory);
        }

        /// <summary>
        /// Percentage sliders show the raw percent value, with per-stack entries prefixed by a
        /// plus; the two distance sliders show up to two decimals with a meter suffix.
        /// </summary>
        public override void RegisterRiskOfOptionsSettings()
        {
            // Enabled
            RiskOfOptionsCompat.AddCheckboxOption(ModSettings.FaradaySpurFixEnabled, null);

            RiskOfOptionsCompat.AddSliderOption(ModSettings.FaradaySpurMoveSpeedBase,
                new RiskOfOptionsCompat.AddFloatSliderOptionConfig(false, "{0:0.#}%", "", "", 0.5f));

            RiskOfOptionsCompat.AddSliderOption(ModSettings.FaradaySpurMoveSpeedStack,
                new RiskOfOptionsCompat.AddFloatSliderOptionConfig(false, "+{0:0.#}%", "", "", 0.5f));

            RiskOfOptionsCompat.AddSliderOption(ModSettings.FaradaySpurJumpHeightBase,
                new RiskOfOptionsCompat.AddFloatSliderOptionConfig(false, "{0:0.#}%", "", "", 0.5f));

            RiskOfOptionsCompat.AddSliderOption(ModSettings.FaradaySpurJumpHeightStack,
                new RiskOfOptionsCompat.AddFloatSliderOptionConfig(false, "+{0:0.#}%", "", "", 0.5f));

            RiskOfOptionsCompat.AddSliderOption(ModSettings.FaradaySpurDamageBase,
                new RiskOfOptionsCompat.AddFloatSliderOptionConfig(false, "{0:0.#}%", "", "", 0.5f));

            RiskOfOptionsCompat.AddSliderOption(ModSettings.FaradaySpurDamageStack,
                new RiskOfOptionsCompat.AddFloatSliderOptionConfig(false, "+{0:0.#}%", "", "", 0.5f));

            RiskOfOptionsCompat.AddSliderOption(ModSettings.FaradaySpurDistanceBase,
                new RiskOfOptionsCompat.AddFloatSliderOptionConfig(false, "{0:0.##}", "", "m", 0.01f));

            RiskOfOptionsCompat.AddSliderOption(ModSettings.FaradaySpurDistanceStack,
                new RiskOfOptionsCompat.AddFloatSliderOptionConfig(false, "{0:0.##}", "+", "m", 0.01f));

            // Category
            RiskOfOptionsCompat.AddChoiceOption<ModSettings.FaradaySpurCategory>(ModSettings.FaradaySpurSelectedCategory, null);
        }

        /// <summary>
        /// Each stat's lambda reads config when it is evaluated, so the shown values follow setting
        /// changes. Percentages go through the 0.01 getters, so a move speed base of 160 becomes
        /// 1.6, while distances stay in meters.
        /// </summary>
        protected override void RegisterLookingGlassStats()
        {
            // Utility
            //  Max Move Speed Increase
            //  Max Jump Height Increase
            // Damage
            //  Base Discharge Damage
            //  Max Discharge Distance

            LookingGlassStats[] stats = new[]
            {
                new LookingGlassStats("Max Movement Speed", LookingGlassCompat.StatType.Utility, LookingGlassCompat.StatUnits.Percentage, (itemCount) => ItemStacking.Linear(GetMoveSpeedBaseMultiplierFromConfig(), GetMoveSpeedStackMultiplierFromConfig(), itemCount)),
                new LookingGlassStats("Max Jump Height", LookingGlassCompat.StatType.Utility, LookingGlassCompat.StatUnits.Percentage, (itemCount) => ItemStacking.Linear(GetJumpHeightBaseMultiplierFromConfig(), GetJumpHeightStackMultiplierFromConfig(), itemCount)),

                new LookingGlassStats("Discharge Damage", LookingGlassCompat.StatType.Damage, LookingGlassCompat.StatUnits.Percentage, (itemCount) => ItemStacking.Linear(GetDamageBaseMultiplierFromConfig(), GetDamageStackMultiplierFromConfig(), itemCount)),
                new LookingGlassStats("Max Discharge Distance", LookingGlassCompat.StatType.Damage, LookingGlassCompat.StatUnits.Meters, (itemCount) => ItemStacking.Linear(GetDistanceBaseFromConfig(), GetDistanceStackFromConfig(), itemCount))
            };

            LookingGlassCompat.AddItem(ItemDef, stats);
        }

        /// <summary>
        /// Rebuilds the description from current config. Damage radius and charge threshold are not
        /// configurable, so they come from the vanilla constants and the threshold stack is fixed
        /// at 0.
        /// </summary>
        protected override List<LanguageAPI.LanguageOverlay> GetDescriptionOverlays()
        {
            float moveSpeedBase = this.moveSpeedBase.Value;
            float moveSpeedStack = this.moveSpeedStack.Value;
            float jumpHeightBase = this.jumpHeightBase.Value;
            float jumpHeightStack = this.jumpHeightStack.Value;
            float damageBase = this.damageBase.Value;
            float damageStack = this.damageStack.Value;
            float damageRadius = VANILLA_THRESHOLD_CHARGE_DISCHARGE_DISTANCE_BASE;
            float distanceBase = this.distanceBase.Value;
            float distanceStack = this.distanceStack.Value;
            float threshold = VANILLA_CHARGE_THRESHOLD_BASE_PERCENT;
            float thresholdStack = 0f;

            // The overlay covers the item's description token; config percents are printed as
            // stored, so a damageBase of 400 prints as 400%.
            LanguageAPI.LanguageOverlay overlay = LanguageAPI.AddOverlay(ItemDef.descriptionToken,
                $"Moving around builds up {ItD.Utility("charge")}, granting up to " +
                $"{ItD.Utility($"+{ItD.V(moveSpeedBase, "{0:0.##}")}%{ItD.Stack(moveSpeedStack, "+{0:0.##}%", 0.1f)} movement speed")} and " +
                $"{ItD.Utility($"+{ItD.V(jumpHeightBase, "{0:0.##}")}%{ItD.Stack(jumpHeightStack, "+{0:0.##}%", 0.1f)} jump height")} at 100%. " +
                $"At {ItD.V(threshold, "{0:0.##}")}%{ItD.Stack(thresholdStack, "{0:+0.##;-0.##}%", 0.1f)} charge or higher, jumping triggers an " +
                $"{ItD.Damage("explosive discharge")} for {ItD.Damage($"{ItD.V(damageBase, "{0:0.##}")}%{ItD.Stack(damageStack, "+{0:0.##}%", 0.1f)} damage")} in a " +
                $"{ItD.Damage($"{ItD.V(damageRadius, "{0:0.##}")}m")} to {ItD.Damage($"{ItD.V(distanceBase, "{0:0.##}")}m{ItD.Stack(distanceStack, "+{0:0.#}m", 0.1f)}")} area."
            );

            // check for quality mod
            if (ItemQualitiesCompat.Installed)
            {
                // get quality overlays
                List<LanguageAPI.LanguageOverlay> qualityOverlays = ItemQualitiesCompat.ApplyQualityDescriptionOverlays(ItemDef, new[]
                {
                    new ReplacementPattern(ItD.Utility(@"+160% movement speed"), ItD.Utility("+{0}%{1} movement speed"), new[] { ItD.V(moveSpeedBase, "{0:0.##}"), ItD.Stack(moveSpeedStack, "+{0:0.##}%", 0.1f) }),
                    new ReplacementPattern(ItD.Utility(@"+200% jump height"), ItD.Utility("+{0}%{1} jump height"), new[] { ItD.V(jumpHeightBase, "{0:0.##}"), ItD.Stack(jumpHeightStack, "+{0:0.##}%", 0.1f) }),
                    new ReplacementPattern(ItD.Damage(@"400% <style=cStack>(+280% per stack)</style> damage"), ItD.Damage("{0}%{1} damage"), new[] { ItD.V(damageBase, "{0:0.##}"), ItD.Stack(damageStack, "+{0:0.##}%", 0.1f) }),
                    new ReplacementPattern(@"5m to 32.3m <style=cStack>(+7.5m per stack)</style>", "{0} to {1}{2}", new[] { ItD.Damage(ItD.V(damageRadius, "{0:0.##}") + "m"), ItD.Damage(ItD.V(distanceBase, "{0:0.##}") + "m"), ItD.Stack(distanceStack, "+{0:0.#}m", 0.1f) })
                });

                // merge both overlays
                // This mod's overlay goes first, followed by the quality overlays. Their patterns
                // match the vanilla wording literally, such as "+160% movement speed", so those
                // strings must follow any change to the vanilla text.
                List<LanguageAPI.LanguageOverlay> allOverlays = new List<LanguageAPI.LanguageOverlay>(1 + qualityOverlays.Count) { overlay };

                allOverlays.AddRange(qualityOverlays);

                // Callers receive the main overlay at index 0 whether or not quality overlays
                // follow.
                return allOverlays;
            }
            // otherwise return just the actual mod overlay
            else
            {
                return new List<LanguageAPI.LanguageOverlay> { overlay };
            }
        }

        /// <summary>
        /// The IL hooks are installed once; their delegates check Enabled on each call, so turning
        /// the item off yields vanilla values without reinstalling anything.
        /// </summary>
        protected override void ApplyHooks()
        {
            // charge move speed
            IL.RoR2.CharacterBody.RecalculateStats += CharacterBody_RecalculateStats;

            // discharge damage
            IL.RoR2.Items.JumpDamageStrikeBodyBehavior.DischargeEffects += JumpDamageStrikeBodyBehavior_DischargeEffects;

            // discharge distance
            IL.RoR2.Items.JumpDamageStrikeBodyBehavior.GetRadius += JumpDamageStrikeBodyBehavior_GetRadius;

            // These three subscriptions mean toggling the plugin, FixEnabled or distanceBase
            // rewrites the static field at once.
            StackFixPlugin.Enabled.SettingChanged += OnBaseDistanceChanged;
            FixEnabled.SettingChanged += OnBaseDistanceChanged;
            distanceBase.SettingChanged += OnBaseDistanceChanged;
            // Applied now so the static field reflects config loaded before any event fires.
            ApplyBaseDistance();
        }

        protected override void UnapplyHooks()
        {
            // The static field is restored first, then events are detached and hooks removed in
            // reverse of ApplyHooks, so no handler can rewrite the field after it goes back to 5.
            UnapplyBaseDistance();
            distanceBase.SettingChanged -= OnBaseDistanceChanged;
            FixEnabled.SettingChanged -= OnBaseDistanceChanged;
            StackFixPlugin.Enabled.SettingChanged -= OnBaseDistanceChanged;

            // discharge distance
            IL.RoR2.Items.JumpDamageStrikeBodyBehavior.GetRadius -= JumpDamageStrikeBodyBehavior_GetRadius;

            // discharge damage
            IL.RoR2.Items.JumpDamageStrikeBodyBehavior.DischargeEffects -= JumpDamageStrikeBodyBehavior_DischargeEffects;

            // charge move speed
            IL.RoR2.CharacterBody.RecalculateStats -= CharacterBody_RecalculateStats;
        }

        /// <summary>
        /// Patches the first load of each per-charge static field. c.Index resets to 0 between
        /// searches, so finding the jump field does not depend on its position relative to the move
        /// speed one. If the move speed field is missing neither patch is made; if only the jump
        /// field is missing, move speed stays patched.
        /// </summary>
        private void CharacterBody_RecalculateStats(ILContext il)
        {
            ILCursor c = new ILCursor(il);

            if (!c.TryGotoNext(MoveType.After,
                x => x.MatchLdsfld<RoR2.Items.JumpDamageStrikeBodyBehavior>(nameof(RoR2.Items.JumpDamageStrikeBodyBehavior.MoveSpeedVelocityPerCharge))))
            {
                LogILMismatch(il, nameof(RoR2.Items.JumpDamageStrikeBodyBehavior.MoveSpeedVelocityPerCharge), nameof(RoR2.CharacterBody.RecalculateStats));
                return;
            }

            // The loaded field value is already on the stack; pushing this hands the delegate
            // (value, body), and its float result takes the field's place.
            c.Emit(OpCodes.Ldarg_0); // this
            c.EmitDelegate<Func<float, RoR2.CharacterBody, float>>(ModifyMoveSpeedPerCharge);

            c.Index = 0;

            if (!c.TryGotoNext(MoveType.After,
                x => x.MatchLdsfld<RoR2.Items.JumpDamageStrikeBodyBehavior>(nameof(RoR2.Items.JumpDamageStrikeBodyBehavior.JumpVelocityPerCharge))))
            {
                LogILMismatch(il, nameof(RoR2.Items.JumpDamageStrikeBodyBehavior.JumpVelocityPerCharge), nameof(RoR2.CharacterBody.RecalculateStats));
                return;
            }

            c.Emit(OpCodes.Ldarg_0); // this
            c.EmitDelegate<Func<float, RoR2.CharacterBody, float>>(ModifyJumpHeightPerCharge);
        }

        /// <summary>
        /// Returns the game's value unchanged when disabled, without a body or inventory, or with
        /// no effective stacks. Otherwise the stacked percent is scaled by 0.0001: a Linear result
        /// of 160 gives 0.016, the 1.6 max move speed constant divided by 100.
        /// </summary>
        private float ModifyMoveSpeedPerCharge(float moveSpeedPerCharge, RoR2.CharacterBody body)
        {
            if (!Enabled) return moveSpeedPerCharge;

            if (!body) return moveSpeedPerCharge;

            if (!body.inventory) return moveSpeedPerCharge;

            int count = body.inventory.GetItemCountEffective(ItemDef);

            if (count <= 0)
                return moveSpeedPerCharge;

            float baseValue = moveSpeedBase.Value;
            float stackValue = moveSpeedStack.Value;
            float desired = ItemStacking.Linear(baseValue, stackValue, count);

            return desired * 0.0001f;
        }

        /// <summary>
        /// Same gates and scaling as the move speed delegate; a stacked 200 becomes 0.02, the 2.0
        /// jump height constant divided by 100.
        /// </summary>
        private float ModifyJumpHeightPerCharge(float jumpHeightPerCharge, RoR2.CharacterBody body)
        {
            if (!Enabled) return jumpHeightPerCharge;

            if (!body) return jumpHeightPerCharge;

            if (!body.inventory) return jumpHeightPerCharge;

            int count = body.inventory.GetItemCountEffective(ItemDef);

            if (count <= 0)
                return jumpHeightPerCharge;

            float baseValue = jumpHeightBase.Value;
            float stackValue = jumpHeightStack.Value;
            float desired = ItemStacking.Linear(baseValue, stackValue, count);

            return desired * 0.0001f;
        }

        /// <summary>
        /// Both constants are located before anything is emitted, so a missing one leaves
        /// DischargeEffects unpatched rather than half changed. The base position is kept as an
        /// Instruction, not an index, because emitting the stack delegate shifts indices after it.
        /// </summary>
        private void JumpDamageStrikeBodyBehavior_DischargeEffects(ILContext il)
        {
            ILCursor c = new ILCursor(il);

            if (!c.TryGotoNext(MoveType.After,
                x => x.MatchLdcR4(VANILLA_DISCHARGE_DAMAGE_BASE)))
            {
                LogILMismatch(il, "base damage", nameof(RoR2.Items.JumpDamageStrikeBodyBehavior.DischargeEffects));
                return;
            }

            // save for later
            Mono.Cecil.Cil.Instruction? baseInstruction = c.Prev;

            // Restarting at 0 finds 2.8 even if it comes before 4.0 in the method.
            c.Index = 0;

            if (!c.TryGotoNext(MoveType.After,
                x => x.MatchLdcR4(VANILLA_DISCHARGE_DAMAGE_STACK)))
            {
                LogILMismatch(il, "stack damage", nameof(RoR2.Items.JumpDamageStrikeBodyBehavior.DischargeEffects));
                return;
            }

            c.EmitDelegate<Func<float, float>>(ModifyStackDamage);

            // MoveType.After lands just past the 4.0 load, so the base delegate consumes that
            // constant.
            c.Goto(baseInstruction, MoveType.After);

            c.EmitDelegate<Func<float, float>>(ModifyBaseDamage);
        }

        /// <summary>
        /// Config holds a percent and the game a multiplier: 400 becomes 4.0, matching the vanilla
        /// base.
        /// </summary>
        private float ModifyBaseDamage(float baseDamage)
        {
            if (!Enabled) return baseDamage;

            return damageBase.Value * 0.01f;
        }

        /// <summary>
        /// 280 becomes 2.8, matching the vanilla per-stack constant.
        /// </summary>
        private float ModifyStackDamage(float stackDamage)
        {
            if (!Enabled) return stackDamage;

            return damageStack.Value * 0.01f;
        }

        private void JumpDamageStrikeBodyBehavior_GetRadius(ILContext il)
        {
            ILCursor c = new ILCursor(il);

            // Base is modified in separate functions for static change
            if (!c.TryGotoNext(MoveType.After,
                x => x.MatchLdcR4(VANILLA_MAX_CHARGE_DISCHARGE_DISTANCE_STACK)))
            {
                // On a mismatch nothing is emitted and the radius keeps vanilla per-stack growth.
                LogILMismatch(il, "stack distance", nameof(RoR2.Items.JumpDamageStrikeBodyBehavior.GetRadius));
                return;
            }

            // Consumes the 7.5 just loaded and leaves the configured value in its place.
            c.EmitDelegate<Func<float, float>>(ModifyStackDistance);
        }

        /// <summary>
        /// Distances are meters in both config and game, so no scaling is applied; with Enabled off
        /// the 7.5 passes through.
        /// </summary>
        private float ModifyStackDistance(float stackDistance)
        {
            if (!Enabled) return stackDistance;

            return distanceStack.Value;
        }

        // keeps the base distance in sync with the settings without needing a restart
        private void OnBaseDistanceChanged(object sender, System.EventArgs e)
        {
            ApplyBaseDistance();
        }

        /// <summary>
        /// Writes a static field that every holder of the item reads, which is why the disabled
        /// path puts the vanilla 5 back. Worked number: a base distance of 40 gives 40 - 32.3 + 5 =
        /// 12.7. GetRadius's stack constant is patched separately.
        /// </summary>
        private void ApplyBaseDistance()
        {
            // Enabled is read again on each event, so switching the plugin or FixEnabled off lands
            // here and restores the vanilla start size.
            if (!Enabled)
            {
                UnapplyBaseDistance();
                return;
            }

            // base value subtract vanilla max base, add vanilla start size
            RoR2.Items.JumpDamageStrikeBodyBehavior.auraRadiusStartSize = distanceBase.Value - VANILLA_MAX_CHARGE_DISCHARGE_DISTANCE_BASE + VANILLA_AURA_RADIUS_START_SIZE;
        }

        private void UnapplyBaseDistance()
        {
            // Writes 5 unconditionally, so calling it twice or before any apply has the same
            // result.
            RoR2.Items.JumpDamageStrikeBodyBehavior.auraRadiusStartSize = VANILLA_AURA_RADIUS_START_SIZE;
        }

        #region Config Multiplying
        /// <summary>
        /// Turns percent config into fractional multipliers for LookingGlass percentage stats: 160
        /// gives 1.6.
        /// </summary>
        private float GetMoveSpeedBaseMultiplierFromConfig() => moveSpeedBase.Value * 0.01f;
        private float GetMoveSpeedStackMultiplierFromConfig() => moveSpeedStack.Value * 0.01f;

        private float GetJumpHeightBaseMultiplierFromConfig() => jumpHeightBase.Value * 0.01f;
        private float GetJumpHeightStackMultiplierFromConfig() => jumpHeightStack.Value * 0.01f;

        private float GetDamageBaseMultiplierFromConfig() => damageBase.Value * 0.01f;
        private float GetDamageStackMultiplierFromConfig() => damageStack.Value * 0.01f;

        /// <summary>
        /// Distance getters return meters unchanged, matching the Meters stat unit.
        /// </summary>
        private float GetDistanceBaseFromConfig() => distanceBase.Value;
        private float GetDistanceStackFromConfig() => distanceStack.Value;
        #endregion
    }
}
