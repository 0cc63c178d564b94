/*
 * Replaces the fixed numbers in Chronic Expansion's multi-kill damage formula with configured
 * ones. RegisterSettings assigns the ConfigEntry fields, and every other member reads them, so it
 * has to run first. Those values feed the Risk of Options sliders, the LookingGlass stat functions
 * and the item text rebuilt by the description overlays. ApplyHooks attaches two IL manipulators.
 * Each finds vanilla float constants in a CharacterBody method and appends a delegate that swaps
 * the loaded constant for the configured value every time the method runs.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using R2API;
using RoR2;
using StackFix.Compat;
using StackFix.Settings;
using StackFix.Utils;
using static StackFix.Compat.LookingGlassCompat;
using static StackFix.Compat.RiskOfOptionsCompat;

namespace StackFix.Items.Impl;

sealed class ChronicExpansion : ItemFix
{
	/// <summary>
	/// The first four constants are the ldc.r4 operands the IL hooks search for, so they must equal
	/// the game's values or the matches fail. Duration is never searched for and only appears in
	/// the description text.
	/// </summary>
	const float VANILLA_DAMAGE_BASE = 0.035f;
	const float VANILLA_DAMAGE_STACK = 0.01f;
	/// <summary>
	/// Integer constants passed to MatchLdcR4 are widened to float, so 10 matches an ldc.r4 10.
	/// </summary>
	const int VANILLA_COMBO_MAX_BASE = 10;
	const int VANILLA_COMBO_MAX_STACK = 5;
	const float VANILLA_DURATION_BASE = 7f;

	public override ItemDef ItemDef => DLC2Content.Items.IncreaseDamageOnMultiKill;

	/// <summary>
	/// Damage settings hold percentages and are scaled by 0.01 wherever used, so 3.5 becomes 0.035.
	/// The combo settings are used as they are.
	/// </summary>
	ConfigEntry<float> damageBase;
	ConfigEntry<float> damageStack;
	ConfigEntry<int> comboMaxBase;
	ConfigEntry<int> comboMaxStack;

	public override void RegisterSettings(BepInEx.BaseUnityPlugin plugin)
	{
		FixEnabled = RegisterSetting(plugin, ModSettings.ChronicExpansionFixEnabled);
		damageBase = RegisterSetting(plugin, ModSettings.ChronicExpansionDamageBase);
		damageStack = RegisterSetting(plugin, ModSettings.ChronicExpansionDamageStack);
		comboMaxBase = RegisterSetting(plugin, ModSettings.ChronicExpansionComboMaxBase);
		comboMaxStack = RegisterSetting(plugin, ModSettings.ChronicExpansionComboMaxStack);
	}

	public override void RegisterRiskOfOptionsSettings()
	{
		AddCheckboxOption(ModSettings.ChronicExpansionFixEnabled);

		AddSliderOption(ModSettings.ChronicExpansionDamageBase, new AddFloatSliderOptionConfig()
		{
			FormatString = "{0:0.##}%",
		});
		AddSliderOption(ModSettings.ChronicExpansionDamageStack, new AddFloatSliderOptionConfig()
		{
			FormatString = "+{0:0.##}%",
		});

		AddSliderOption(ModSettings.ChronicExpansionComboMaxBase);
		AddSliderOption(ModSettings.ChronicExpansionComboMaxStack, new AddIntSliderOptionConfig()
		{
			FormatString = "{0}",
			Prefix = "+"
		});
	}

	protected override void RegisterLookingGlassStats()
	{
		// The percent settings are scaled here, so a base of 3.5 and a stack of 1 reach
		// ItemStacking.Linear as 0.035 and 0.01.
		float CalcDamage(int itemCount)
			=> ItemStacking.Linear(damageBase.Value * 0.01f, damageStack.Value * 0.01f, itemCount);

		// The maximum bonus is the per-kill damage times the combo cap at the same stack count.
		// For example, 0.035 per kill with a cap of 10 gives 0.35.
		float CalcMaxDamage(int itemCount)
			=> CalcDamage(itemCount) * ItemStacking.Linear(comboMaxBase.Value, comboMaxStack.Value, itemCount);

		float CalcMaxCombo(int itemCount)
			=> ItemStacking.Linear(comboMaxBase.Value, comboMaxStack.Value, itemCount);

		AddItem(ItemDef,
			new StatEntry<Func<int, float>>("Damage per Kill", StatType.Damage, StatUnits.Percentage, CalcDamage),
			new StatEntry<Func<int, float>>("Max Damage Increase", StatType.Damage, StatUnits.Percentage, CalcMaxDamage),
			new StatEntry<Func<int, float>>("Max Combo", StatType.Damage, StatUnits.Number, CalcMaxCombo)
		);
	}

	protected override List<LanguageAPI.LanguageOverlay> GetDescriptionOverlays()
	{
		// Each setting is read once, so the text shows the values in effect when the overlays are
		// built. Duration is not configurable and always shows the vanilla 7s.
		float dmgBase = damageBase.Value;
		float dmgStack = damageStack.Value;
		int comboBase = comboMaxBase.Value;
		int comboStack = comboMaxStack.Value;
		float duration = VANILLA_DURATION_BASE;

		LanguageAPI.LanguageOverlay cxOverlay = LanguageAPI.AddOverlay(ItemDef.descriptionToken,
			$"Killing an enemy increases your damage by {ItD.Damage($"{ItD.V(dmgBase, "{0:0.##}")}%")}{ItD.Stack(dmgStack, "+{0:0.##}%", 0.1f)}, up to {ItD.Utility(comboBase)}{ItD.Stack(comboStack, "{0:+0.##;-0.##}", 0.1f)}, for {ItD.Utility($"{ItD.V(duration, "{0:0.##}")}s")}. Dealing damage refreshes the timer.");

		if (ItemQualitiesCompat.Installed)
		{
			// Each pattern pairs the vanilla wording for damage or combo cap with text built from
			// the configured values. Quality descriptions that contain the vanilla wording then
			// show the same numbers as the main overlay.
			List<LanguageAPI.LanguageOverlay> qualityOverlays = ItemQualitiesCompat.ApplyQualityDescriptionOverlays(ItemDef, new ReplacementPattern[] {
				new(string.Concat(
					ItD.Damage("3.5%"),
					" ",
					ItD.Stack("(+1% per stack)")),
				string.Concat(
					ItD.Damage(ItD.V(dmgBase, "{0:0.##}") + "%"),
					ItD.Stack(dmgStack, "+{0:0.##}%", 0.1f))),
				new(string.Concat(
					ItD.Utility(VANILLA_COMBO_MAX_BASE),
					" ",
					ItD.Stack("(+5 per stack)")),
				string.Concat(
					ItD.Utility(comboBase),
					ItD.Stack(comboStack, "{0:+0.##;-0.##}", 0.1f))) });

			// The main overlay goes first, followed by the quality overlays, in a list sized
			// exactly for them.
			List<LanguageAPI.LanguageOverlay> overlays = new(1 + qualityOverlays.Count) { cxOverlay };
			overlays.AddRange(qualityOverlays);
			return overlays;
		}

		return new List<LanguageAPI.LanguageOverlay>(1) { cxOverlay };
	}

	protected override void ApplyHooks()
	{
		IL.RoR2.CharacterBody.GetIncreasedDamageFromMultiKillBuffsForCharacter += CharacterBody_GetIncreasedDamageFromMultiKillBuffsForCharacter;
		IL.RoR2.CharacterBody.GetMaxIncreasedDamageMultiKillBuffsForCharacter += CharacterBody_GetMaxIncreasedDamageMultiKillBuffsForCharacter;
	}
	protected override void UnapplyHooks()
	{
		IL.RoR2.CharacterBody.GetMaxIncreasedDamageMultiKillBuffsForCharacter -= CharacterBody_GetMaxIncreasedDamageMultiKillBuffsForCharacter;
		IL.RoR2.CharacterBody.GetIncreasedDamageFromMultiKillBuffsForCharacter -= CharacterBody_GetIncreasedDamageFromMultiKillBuffsForCharacter;
	}

	void CharacterBody_GetIncreasedDamageFromMultiKillBuffsForCharacter(ILContext il)
	{
		ILCursor c = new(il);

		static bool isVanillaBaseDamagePattern(Instruction instr) => instr.MatchLdcR4(VANILLA_DAMAGE_BASE);

		// MoveType.After leaves the cursor just past the 0.035 load, where an emitted delegate can
		// take that float off the stack and push its replacement.
		if (!c.TryGotoNext(MoveType.After,
			isVanillaBaseDamagePattern
		))
		{
			LogILMismatch(il, "base damage", "GetIncreasedDamageFromMultiKillBuffsForCharacter");

			return;
		}

		// The Instruction itself is kept rather than the cursor index, because emitting the stack
		// delegate inserts instructions and shifts indices while this reference stays valid.
		Instruction baseFactorLoad = c.Prev;

		// Start over from the beginning, look for the next one to change the initial ldc.r4 0.01 * num3 to "stack Damage (x) * num3"
		c.Index = 0;

		// The search restarts from index 0, so the result does not depend on which constant
		// appears first in the method.
		static bool isVanillaStackDamagePattern(Instruction instr) => instr.MatchLdcR4(VANILLA_DAMAGE_STACK);

		if (!c.TryGotoNext(MoveType.After,
			isVanillaStackDamagePattern
		))
		{
			// Both searches finish before anything is emitted, so a failed match leaves the method
			// fully vanilla rather than half patched.
			LogILMismatch(il, "stack damage", "GetIncreasedDamageFromMultiKillBuffsForCharacter");

			return;
		}

		// As a Func<float, float>, the delegate consumes the loaded 0.01 and pushes the configured
		// factor, which the following multiply then uses.
		c.EmitDelegate(ModifyStackDamage);

		// Change base damage 
		c.Goto(baseFactorLoad, MoveType.After); // Go back to right after (originally) ldc.r4 0.035f;
		c.EmitDelegate(ModifyBaseDamage);
	}

	/// <summary>
	/// This runs on every call of the patched method. While disabled it passes the vanilla constant
	/// through, so the hook can stay attached. A setting of 5 yields 0.05.
	/// </summary>
	float ModifyBaseDamage(float baseDamage)
	{
		if (!Enabled)
			return baseDamage;

		return damageBase.Value * 0.01f;
	}
	float ModifyStackDamage(float stackDamage)
	{
		if (!Enabled)
			return stackDamage;

		return damageStack.Value * 0.01f;
	}

	/// <summary>
	/// This follows the same find, restart and emit order as the damage hook, but applies it to the
	/// combo cap constants.
	/// </summary>
	void CharacterBody_GetMaxIncreasedDamageMultiKillBuffsForCharacter(ILContext il)
	{
		ILCursor c = new(il);

		static bool isVanillaBaseMaxComboPattern(Instruction instr) => instr.MatchLdcR4(VANILLA_COMBO_MAX_BASE);

		if (!c.TryGotoNext(MoveType.After,
			isVanillaBaseMaxComboPattern
		))
		{
			LogILMismatch(il, "base max combo", "GetMaxIncreasedDamageMultiKillBuffsForCharacter");

			return;
		}

		Instruction baseMaxComboFactorLoad = c.Prev;

		// Start over from the beginning, look for the next one to change the initial ldc.r4 5 to "stack Max Combo (x)"
		c.Index = 0;

		static bool isVanillaStackMaxComboPattern(Instruction instr) => instr.MatchLdcR4(VANILLA_COMBO_MAX_STACK);

		if (!c.TryGotoNext(MoveType.After,
			isVanillaStackMaxComboPattern
		))
		{
			LogILMismatch(il, "stack max combo", "GetMaxIncreasedDamageMultiKillBuffsForCharacter");

			return;
		}

		c.EmitDelegate(ModifyStackMaxCombo);

		// Change base max combo
		c.Goto(baseMaxComboFactorLoad, MoveType.After); // Go back to right after (originally) ldc.r4 10f;
		c.EmitDelegate(ModifyBaseMaxCombo);
	}

	/// <summary>
	/// The integer setting is returned as a float because it replaces a float load, so 12 becomes
	/// 12f.
	/// </summary>
	float ModifyBaseMaxCombo(float baseMaxCombo)
	{
		if (!Enabled)
			return baseMaxCombo;

		return comboMaxBase.Value;
	}

	float ModifyStackMaxCombo(float stackMaxCombo)
	{
		if (!Enabled)
			return stackMaxCombo;

		return comboMaxStack.Value;
	}
}
