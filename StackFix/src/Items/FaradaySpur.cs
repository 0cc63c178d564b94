/*
 * Replaces the JumpDamageStrike item's per-charge movement speed, per-charge jump height and
 * discharge damage coefficients with values from the plugin's config. It injects delegates into
 * two game methods through MonoMod IL hooks. Every delegate checks Enabled when the game runs, so
 * while the fix is off the game's own value passes through unchanged. The item description is
 * rebuilt whenever one of the related settings changes. When the fix is off, the description uses
 * the vanilla constants instead.
 */
using MonoMod.Cil;
using R2API;
using RoR2;
using RoR2.Items;
using Mono.Cecil.Cil;
using StackFix.Exceptions;
using StackFix.Utils;

namespace StackFix.Items
{
    internal sealed class FaradaySpur : IItemFix
    {
        #region Vanilla Constants
        /// <summary>
        /// These constants feed only the description text in RegisterItemText; the IL patches never
        /// read them.
        /// </summary>
        private const float VANILLA_MAX_CHARGE_MOVE_SPEED_BASE_PERCENT = 160f; // +160% movement speed at full charge
        private const float VANILLA_MAX_CHARGE_JUMP_HEIGHT_BASE_PERCENT = 200f; // +200% jump height at full charge
        private const float VANILLA_EXPLOSION_DAMAGE_BASE_PERCENT = 400f; // base explosion damage
        private const float VANILLA_EXPLOSION_DAMAGE_STACK_PERCENT = 280f; // explosion damage increase per extra stack
        private const float VANILLA_THRESHOLD_CHARGE_DISTANCE_BASE = 5; // minimum radius for explosion blast
        private const float VANILLA_MAX_CHARGE_DISTANCE_BASE = 32.3f; // maximum radius for explosion blast (base)
        private const float VANILLA_MAX_CHARGE_DISTANCE_STACK = 7.5f; // maximum radius for explosion blast (per-stack)
        private const float VANILLA_CHARGE_THRESHOLD_BASE_PERCENT = 25f; // charge required for effect (base, in %)
        #endregion

        /// <summary>
        /// Both the global switch and this item's switch must be on.
        /// </summary>
        public bool Enabled => Plugin.Enabled.Value && Plugin.FaradaySpurFixEnabled.Value;

        public void ApplyFix()
        {
            // If an expected IL pattern is missing, the manipulator throws ILSeekException rather
            // than leaving a partial patch.
            IL.RoR2.CharacterBody.RecalculateStats += CharacterBody_RecalculateStats;
            IL.RoR2.Items.JumpDamageStrikeBodyBehavior.DischargeEffects += JumpDamageStrikeBodyBehavior_DischargeEffects;

            // Runtime values are read from config on each call, so these handlers only need to
            // refresh the description text.
            Plugin.Enabled.SettingChanged += FaradaySpur_SettingChanged;
            Plugin.FaradaySpurFixEnabled.SettingChanged += FaradaySpur_SettingChanged;
            Plugin.FaradaySpurMoveSpeedBase.SettingChanged += FaradaySpur_SettingChanged;
            Plugin.FaradaySpurMoveSpeedStack.SettingChanged += FaradaySpur_SettingChanged;
            Plugin.FaradaySpurJumpHeightBase.SettingChanged += FaradaySpur_SettingChanged;
            Plugin.FaradaySpurJumpHeightStack.SettingChanged += FaradaySpur_SettingChanged;
            Plugin.FaradaySpurDamageBase.SettingChanged += FaradaySpur_SettingChanged;
            Plugin.FaradaySpurDamageStack.SettingChanged += FaradaySpur_SettingChanged;

            RegisterItemText();
        }

        /// <summary>
        /// Registers the item text with current configuration.
        /// </summary>
        private void RegisterItemText()
        {
            // When disabled, movement and jump get vanilla bases with no per-stack bonus, and
            // damage gets both vanilla base and stack values. Radius and threshold are always
            // vanilla because no setting changes them.
            bool enabled = Enabled;
            float moveSpeedBase = enabled ? Plugin.FaradaySpurMoveSpeedBase.Value : VANILLA_MAX_CHARGE_MOVE_SPEED_BASE_PERCENT;
            float moveSpeedStack = enabled ? Plugin.FaradaySpurMoveSpeedStack.Value : 0;
            float jumpHeightBase = enabled ? Plugin.FaradaySpurJumpHeightBase.Value : VANILLA_MAX_CHARGE_JUMP_HEIGHT_BASE_PERCENT;
            float jumpHeightStack = enabled ? Plugin.FaradaySpurJumpHeightStack.Value : 0;
            float explosionDamageBase = enabled ? Plugin.FaradaySpurDamageBase.Value : VANILLA_EXPLOSION_DAMAGE_BASE_PERCENT;
            float explosionDamageStack = enabled ? Plugin.FaradaySpurDamageStack.Value : VANILLA_EXPLOSION_DAMAGE_STACK_PERCENT;
            float minDist = VANILLA_THRESHOLD_CHARGE_DISTANCE_BASE;
            float minDistStack = 0;
            float maxDist = VANILLA_MAX_CHARGE_DISTANCE_BASE;
            float maxDistStack = VANILLA_MAX_CHARGE_DISTANCE_STACK;
            float threshold = VANILLA_CHARGE_THRESHOLD_BASE_PERCENT;
            float thresholdStack = 0;

            // Each call overwrites the overlay for this key, so the latest settings replace
            // earlier text.
            LanguageAPI.AddOverlay("ITEM_JUMPDAMAGESTRIKE_DESC", $"Moving around builds up {ItD.Utility("charge")}, granting up to " +
                $"{ItD.Utility($"+{moveSpeedBase:0}%{ItD.Stack(moveSpeedStack, "+{0:0}%", 0.1f)} movement speed")} and " +
                $"{ItD.Utility($"+{jumpHeightBase:0}%{ItD.Stack(jumpHeightStack, "+{0:0}%", 0.1f)} jump height")} at 100%. At {threshold:0}%{ItD.Stack(thresholdStack, "{+0;-0:0}%", 0.1f)} charge " +
                $"or higher, jumping triggers an {ItD.Damage("explosive discharge")} for {ItD.Damage($"+{explosionDamageBase:0}%{ItD.Stack(explosionDamageStack, "+{0:0}%", 0.1f)} damage")} " +
                $"in a {ItD.Damage($"{minDist:0.#}m{ItD.Stack(minDistStack, "+{0:0.#}m", 0.1f)}")} to {ItD.Damage($"{maxDist:0.#}m{ItD.Stack(maxDistStack, "+{0:0.#}m", 0.1f)}")} area.");
        }

        private void FaradaySpur_SettingChanged(object sender, System.EventArgs e) => RegisterItemText();

        private void CharacterBody_RecalculateStats(ILContext il)
        {
            ILCursor cursor = new(il);

            // =================== movement speed ===================
            if (!cursor.TryGotoNext(MoveType.After, o => o.MatchLdsfld<JumpDamageStrikeBodyBehavior>(nameof(JumpDamageStrikeBodyBehavior.MoveSpeedVelocityPerCharge))))
                throw new ILSeekException($"Failed to match {nameof(JumpDamageStrikeBodyBehavior.MoveSpeedVelocityPerCharge)} IL in CharacterBody.RecalculateStats");

            // After the ldsfld, the static per-charge value sits on the stack. Pushing argument 0,
            // the body instance, supplies the delegate's second parameter, so the delegate gets
            // (float, CharacterBody) in that order. It returns the float that RecalculateStats
            // then uses in place of the field.
            cursor.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0); // public CharacterBody body
            cursor.EmitDelegate(ModifyMoveSpeedPerCharge);

            // ===================== jump height =====================
            cursor.Index = 0;
            if (!cursor.TryGotoNext(MoveType.After, o => o.MatchLdsfld<JumpDamageStrikeBodyBehavior>(nameof(JumpDamageStrikeBodyBehavior.JumpVelocityPerCharge))))
                throw new ILSeekException($"Failed to match {nameof(JumpDamageStrikeBodyBehavior.JumpVelocityPerCharge)} IL in CharacterBody.RecalculateStats");

            cursor.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0); // public CharacterBody body
            cursor.EmitDelegate(ModifyJumpHeightPerCharge);
        }

        private float ModifyMoveSpeedPerCharge(float moveSpeedPerCharge, CharacterBody body)
        {
            if (!Enabled)
                return moveSpeedPerCharge;

            // A body with no inventory counts as zero items and keeps the game's value.
            int itemCount = body.inventory?.GetItemCountEffective(DLC3Content.Items.JumpDamageStrike) ?? 0;

            if (itemCount <= 0)
                return moveSpeedPerCharge;

            float yPerItem = Plugin.FaradaySpurMoveSpeedBase.Value;
            float xPerStackPerItem = Plugin.FaradaySpurMoveSpeedStack.Value;

            // The stacked percentage is scaled by 0.0001f; for example, a result of 160 becomes
            // 0.016.
            return ItemStacking.Linear(yPerItem, xPerStackPerItem, itemCount) * 0.0001f;
        }

        private float ModifyJumpHeightPerCharge(float jumpHeightPerCharge, CharacterBody body)
        {
            if (!Enabled)
                return jumpHeightPerCharge;

            int itemCount = body.inventory?.GetItemCountEffective(DLC3Content.Items.JumpDamageStrike) ?? 0;

            if (itemCount <= 0)
                return jumpHeightPerCharge;

            float yPerItem = Plugin.FaradaySpurJumpHeightBase.Value;
            float xPerStackPerItem = Plugin.FaradaySpurJumpHeightStack.Value;

            return ItemStacking.Linear(yPerItem, xPerStackPerItem, itemCount) * 0.0001f;
        }

        private void JumpDamageStrikeBodyBehavior_DischargeEffects(ILContext il)
        {
            ILCursor cursor = new(il);

            // Matches the first 4f constant in the method. The delegate consumes that constant and
            // pushes its replacement.
            if (!cursor.TryGotoNext(MoveType.After, o => o.MatchLdcR4(4))) // coefficient = 4f
                throw new ILSeekException("Failed to match base damage IL in JumpDamageStrikeBodyBehavior.DischargeEffects");

            cursor.EmitDelegate(ModifyBaseDamage);

            // Searching from the start again finds the first 2.8f, whichever order the two
            // constants appear in.
            cursor.Index = 0;
            if (!cursor.TryGotoNext(MoveType.After, o => o.MatchLdcR4(2.8f))) // coefficient += 2.8f
                throw new ILSeekException("Failed to match stack damage IL in JumpDamageStrikeBodyBehavior.DischargeEffects");

            cursor.EmitDelegate(ModifyStackDamage);
        }

        private float ModifyBaseDamage(float baseDamage)
        {
            if (!Enabled)
                return baseDamage;

            // A setting of 400 gives 4.0, the same as the vanilla coefficient.
            return Plugin.FaradaySpurDamageBase.Value * 0.01f; // convert from percentage to float
        }

        private float ModifyStackDamage(float stackDamage)
        {
            if (!Enabled)
                return stackDamage;

            // A setting of 280 gives 2.8, the vanilla per-stack increase.
            return Plugin.FaradaySpurDamageStack.Value * 0.01f; // convert from percentage to float
        }
    }
}
