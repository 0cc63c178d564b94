/*
 * Changes the stacking rules of the knock-back item through three IL hooks, driven by nine config
 * entries. When the fix is on, the hooks swap the game's airborne launch counts, per-launch bonus
 * damage and cooldown for configured values. The same entries feed the Risk of Options menu, the
 * LookingGlass stat lines and the item description, so the text and stats follow the current
 * settings. ApplyHooks and UnapplyHooks add and remove the hooks as a pair. Each replacement
 * delegate checks Enabled on every call and returns the game's own value when the fix is off.
 */
using BepInEx;
using BepInEx.Configuration;
using ConfigEntryExt;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using RoR2;
using StackFix.Compat;
using StackFix.Settings;
using StackFix.Utils;
using R2API;
using System.Collections.Generic;
using System;
using System.Text.RegularExpressions;
using UnityEngine;

namespace StackFix.Items.Impl
{
	/// <summary>
	/// Each hook places a delegate right after the game loads one of its KnockbackFinUtil static
	/// fields, so the delegate's return value replaces that field's value on the evaluation stack.
	/// </summary>
	internal class BreachingFin : ItemFix
	{
		private const int VANILLA_AIRBORNE_LAUNCHES_BASE = 2;
		private const int VANILLA_AIRBORNE_LAUNCHES_STACK = 1;
		private const float VANILLA_DAMAGE_BASE = 0.1f;
		private const float VANILLA_DAMAGE_BASE_PERCENT = 10f;
		private const float VANILLA_COOLDOWN_BASE = 15f;

		/// <summary>
		/// Percent-style entries (damage and cooldown stack) hold whole percents such as 10 for
		/// 10%, and every reader multiplies them by 0.01; the cooldown cap is in seconds.
		/// </summary>
		private ConfigEntry<int> airLaunchesBase;
		private ConfigEntry<int> airLaunchesStack;
		private ConfigEntry<float> damageBase;
		private ConfigEntry<float> damageStack;
		private ConfigEntry<float> cooldownBase;
		private ConfigEntry<float> cooldownStack;
		private ConfigEntry<ModSettings.BreachingFinCooldownStacking> cooldownStackType;
		private ConfigEntry<float> cooldownCap;

		public override ItemDef ItemDef => DLC2Content.Items.KnockBackHitEnemies;

		public override void RegisterSettings(BaseUnityPlugin plugin)
		{
			FixEnabled             = RegisterSetting<bool>(plugin, ModSettings.BreachingFinFixEnabled);
			airLaunchesBase        = RegisterSetting<int>(plugin, ModSettings.BreachingFinAirLaunchesBase);
			airLaunchesStack       = RegisterSetting<int>(plugin, ModSettings.BreachingFinAirLaunchesStack);
			damageBase             = RegisterSetting<float>(plugin, ModSettings.BreachingFinDamageBase);
			damageStack            = RegisterSetting<float>(plugin, ModSettings.BreachingFinDamageStack);
			cooldownBase           = RegisterSetting<float>(plugin, ModSettings.BreachingFinCooldownBase);
			cooldownStack          = RegisterSetting<float>(plugin, ModSettings.BreachingFinCooldownStack);
			cooldownStackType      = RegisterSetting<ModSettings.BreachingFinCooldownStacking>(plugin, ModSettings.BreachingFinCooldownStackType);
			cooldownCap            = RegisterSetting<float>(plugin, ModSettings.BreachingFinCooldownCap);
		}

		public override void RegisterRiskOfOptionsSettings()
		{
			RiskOfOptionsCompat.AddCheckboxOption(ModSettings.BreachingFinFixEnabled);
			RiskOfOptionsCompat.AddSliderOption(ModSettings.BreachingFinAirLaunchesBase);
			RiskOfOptionsCompat.AddSliderOption(ModSettings.BreachingFinAirLaunchesStack);
			// Slider steps of 0.01 and the "%" suffix match the whole-percent storage, so a slider
			// reading of 12.5 becomes 0.125 in the hooks.
			RiskOfOptionsCompat.AddSliderOption(ModSettings.BreachingFinDamageBase,          new RiskOfOptionsCompat.AddFloatSliderOptionConfig(FormatString: "{0:0.##}", Suffix: "%", Step: 0.01f));
			RiskOfOptionsCompat.AddSliderOption(ModSettings.BreachingFinDamageStack,         new RiskOfOptionsCompat.AddFloatSliderOptionConfig(FormatString: "{0:0.##}", Prefix: "+", Suffix: "%", Step: 0.01f));
			RiskOfOptionsCompat.AddSliderOption(ModSettings.BreachingFinCooldownBase,        new RiskOfOptionsCompat.AddFloatSliderOptionConfig(FormatString: "{0:0.#}s", Step: 0.1f));
			RiskOfOptionsCompat.AddSliderOption(ModSettings.BreachingFinCooldownStack,       new RiskOfOptionsCompat.AddFloatSliderOptionConfig(FormatString: "{0:0.##}", Prefix: "+", Suffix: "%", Step: 0.01f));
			RiskOfOptionsCompat.AddChoiceOption(ModSettings.BreachingFinCooldownStackType);
			RiskOfOptionsCompat.AddSliderOption(ModSettings.BreachingFinCooldownCap,         new RiskOfOptionsCompat.AddFloatSliderOptionConfig(FormatString: "{0:0.##}", Suffix: "s", Step: 0.01f));
		}

		protected override void RegisterLookingGlassStats()
		{
			LookingGlassCompat.AddItem(
				ItemDef,
				new LookingGlassCompat.StatEntry<Func<int, float>>(
					"Airborne Launches",
					LookingGlassCompat.StatType.Utility,
					LookingGlassCompat.StatUnits.Number,
					itemCount =>
					{
						float baseLaunches = airLaunchesBase.Value;
						float stackLaunches = airLaunchesStack.Value;
						return ItemStacking.Linear(baseLaunches, stackLaunches, itemCount);
					}
				),
				new LookingGlassCompat.StatEntry<Func<int, float>>(
					"Bonus Damage per Launch",
					LookingGlassCompat.StatType.Damage,
					LookingGlassCompat.StatUnits.Percentage,
					itemCount =>
					{
						// LookingGlass Percentage units take a fraction, so a setting of 10
						// becomes 0.1 here, as in ModifyDamage.
						float baseDamage = damageBase.Value * 0.01f;
						float stackDamage = damageStack.Value * 0.01f;
						return ItemStacking.Linear(baseDamage, stackDamage, itemCount);
					}
				),
				new LookingGlassCompat.StatEntry<Func<int, float>>(
					"Cooldown",
					LookingGlassCompat.StatType.Utility,
					LookingGlassCompat.StatUnits.Seconds,
					itemCount =>
					{
						float cooldownCap = this.cooldownCap.Value;
						float cooldownBase = this.cooldownBase.Value;
						float cooldownStack = this.cooldownStack.Value * 0.01f;
						ModSettings.BreachingFinCooldownStacking cooldownStackType = this.cooldownStackType.Value;

						// Mirrors the formula in ModifyCooldown, so a change to one must be copied
						// to the other or the displayed cooldown will differ from the real one. An
						// unknown stacking choice falls back to a scale of 1, which leaves the
						// base cooldown unchanged.
						float stackScale = cooldownStackType switch
						{
							ModSettings.BreachingFinCooldownStacking.Linear => ItemStacking.Linear(1f, -cooldownStack, itemCount),
							ModSettings.BreachingFinCooldownStacking.Reciprocal => ItemStacking.Reciprocal(0f, cooldownStack, itemCount),
							ModSettings.BreachingFinCooldownStacking.Exponential => ItemStacking.Exponential(1f - cooldownStack, itemCount - 1),
							_ => 1f
						};

						// The cap works as a floor: with a 15s base, a scale of 0.5 and a cap of
						// 10, the result is max(10, 7.5) = 10s.
						return MathF.Max(cooldownCap, cooldownBase * stackScale);
					}
				)
			);
		}

		protected override List<LanguageAPI.LanguageOverlay> GetDescriptionOverlays()
		{
			int baseLaunches = airLaunchesBase.Value;
			int stackLaunches = airLaunchesStack.Value;
			float baseDamage = damageBase.Value;
			float stackDamage = damageStack.Value;
			float cooldownBase = this.cooldownBase.Value;
			float cooldownStack = this.cooldownStack.Value;
			ModSettings.BreachingFinCooldownStacking rawCooldownStackingType = this.cooldownStackType.Value;
			ItemStacking.Type cooldownStackType = ItemStacking.FromEnum(rawCooldownStackingType);

			// Builds the whole description from the current settings. The launch stack is
			// formatted with an explicit sign. The cooldown stack is shown with a minus for both
			// signs because it reads as a reduction.
			LanguageAPI.LanguageOverlay baseOverlay =
				LanguageAPI.AddOverlay(ItemDef.descriptionToken,
					$"Grounded enemies hit with any {ItD.Utility("skill")} are {ItD.Utility("launched")} and {ItD.Utility("stunned")}. " +
					$"Enemies hit while airborne are {ItD.Utility("launched")} again up to {ItD.Utility($"{baseLaunches} times")}{ItD.Stack(stackLaunches, "{0:+0.##;-0.##}", 0.1f)}. " +
					$"Launched enemies take increased damage by {ItD.Damage($"{baseDamage}%")}{ItD.Stack(stackDamage, "+{0:0.##}%", 0.1f)} from all sources per launch. " +
					$"Recharges after {ItD.Utility($"{cooldownBase}s")}{ItD.Stack(cooldownStack, cooldownStackType, "{0:-0.##;-0.##}%", hideThreshold: 0.1f)}.");

			// With the item-qualities mod present, its quality variants get the same numbers by
			// text replacement instead of a full rewrite.
			if (ItemQualitiesCompat.Installed)
			{
				List<LanguageAPI.LanguageOverlay> qualityOverlays = ItemQualitiesCompat.ApplyQualityDescriptionOverlays(ItemDef,
					new ReplacementPattern(
						searchPattern: $"{ItD.Utility("2 times")} {ItD.Stack("(+1 per stack)")}",
						formatString: "{0}{1}",
						arguments:
						[
							ItD.Utility($"{ItD.V<int>(baseLaunches)} times"),
							ItD.Stack(stackLaunches, "{0:+0.##;-0.##}", 0.1f)
						]), 
					new ReplacementPattern(
						searchPattern: new Regex(@"<style=cIsDamage>(?:\d{1,6})%</style> <style=cStack>\(\+(?:\d{1,6})% per stack\)</style>"),
						formatString: "{0}{1}",
						arguments:
						[
							ItD.Damage($"{ItD.V<float>(baseDamage)}%"),
							ItD.Stack(stackDamage, "+{0:0.##}%", 0.1f)
						]),
					new ReplacementPattern(
						searchPattern: ItD.Utility("15s"),
						formatString: ItD.Utility("{0}s") + "{1}",
						arguments:
						[
							ItD.V<float>(cooldownBase),
							ItD.Stack(cooldownStack, cooldownStackType, "{0:-0.##;-0.##}%", hideThreshold: 0.1f)
						]));
				// The collection expression puts the base overlay first, followed by every quality
				// overlay.
				return [baseOverlay, .. qualityOverlays];
			}

			return new List<LanguageAPI.LanguageOverlay> { baseOverlay };
		}

		protected override void ApplyHooks()
		{
			// The TakeDamageProcess hook sets the launch counts, ModifyDamageInfo sets the
			// per-launch damage, and GetCooldown sets the cooldown.
			IL.RoR2.HealthComponent.TakeDamageProcess += HealthComponent_TakeDamageProcess;
			IL.RoR2.KnockbackFinUtil.ModifyDamageInfo += KnockbackFinUtil_ModifyDamageInfo;
			IL.RoR2.KnockbackFinUtil.GetCooldown      += KnockbackFinUtil_GetCooldown;
		}

		protected override void UnapplyHooks()
		{
			// Removes exactly the three handlers added in ApplyHooks, in reverse order.
			IL.RoR2.KnockbackFinUtil.GetCooldown      -= KnockbackFinUtil_GetCooldown;
			IL.RoR2.KnockbackFinUtil.ModifyDamageInfo -= KnockbackFinUtil_ModifyDamageInfo;
			IL.RoR2.HealthComponent.TakeDamageProcess -= HealthComponent_TakeDamageProcess;
		}

		private void HealthComponent_TakeDamageProcess(ILContext il)
		{
			ILCursor c = new ILCursor(il);

			if (!c.TryGotoNext(MoveType.After,
				instr => instr.MatchLdsfld(typeof(KnockbackFinUtil), nameof(KnockbackFinUtil.baseJuggles))))
			{
				LogILMismatch(il, "base juggles", nameof(HealthComponent.TakeDamageProcess));
				return;
			}

			// Keeps the base-juggles load so the cursor can come back to it after patching the
			// later stack-juggles load.
			Instruction anchor = c.Prev;

			// Both loads are found before anything is emitted, so if either pattern is missing,
			// the method is left untouched rather than half patched.
			if (!c.TryGotoNext(MoveType.After,
				instr => instr.MatchLdsfld(typeof(KnockbackFinUtil), nameof(KnockbackFinUtil.jugglesPerStackBeyond1))))
			{
				LogILMismatch(il, "stack juggles", nameof(HealthComponent.TakeDamageProcess));
				return;
			}

			// Replace stack juggles
			c.EmitDelegate(ModifyStackJuggles);

			// Replace base juggles
			c.Goto(anchor, MoveType.After);
			// Emitting after the anchor does not move the stack-juggles patch, which is already in
			// place further down.
			c.EmitDelegate(ModifyBaseJuggles);
		}

		private int ModifyBaseJuggles(int baseJuggles)
		{
			if (!Enabled)
			{
				return baseJuggles;
			}

			// Replaces the game's value entirely rather than adding to it, so a setting of 0 gives
			// no base launches.
			return airLaunchesBase.Value;
		}

		private int ModifyStackJuggles(int stackJuggles)
		{
			if (!Enabled)
			{
				return stackJuggles;
			}

			return airLaunchesStack.Value;
		}

		private void KnockbackFinUtil_ModifyDamageInfo(ILContext il)
		{
			ILCursor c = new ILCursor(il);

			if (!c.TryGotoNext(MoveType.After,
				instr => instr.MatchLdsfld(typeof(KnockbackFinUtil), nameof(KnockbackFinUtil.damageAddPerJuggle))))
			{
				LogILMismatch(il, nameof(KnockbackFinUtil.damageAddPerJuggle), nameof(KnockbackFinUtil.ModifyDamageInfo));
				return;
			}

			// Loads argument slot 1, which the delegate receives as the attacking CharacterBody,
			// so the damage can scale with that attacker's item count.
			c.Emit(OpCodes.Ldarg_1);
			c.EmitDelegate(ModifyDamage);
		}

		private float ModifyDamage(float baseDamage, CharacterBody attacker)
		{
			// A missing attacker or inventory keeps the game's per-juggle value instead of
			// computing from a count of zero.
			if (!Enabled || attacker?.inventory == null)
			{
				return baseDamage;
			}

			if (attacker == null)
			{
				return baseDamage;
			}

			if (attacker.inventory == null)
			{
				return baseDamage;
			}

			// Whole-percent settings become fractions here, so a setting of 10 gives 0.1 as the
			// per-launch damage add.
			float base_ = damageBase.Value  * 0.01f;
			float stack = damageStack.Value * 0.01f;
			// Uses the effective item count, the same count the game's inventory reports for this
			// item.
			int itemCount = attacker.inventory.GetItemCountEffective(DLC2Content.Items.KnockBackHitEnemies);

			return ItemStacking.Linear(base_, stack, itemCount);
		}

		private void KnockbackFinUtil_GetCooldown(ILContext il)
		{
			ILCursor c = new ILCursor(il);

			// GetCooldown reads both minCooldown and maxCooldown, and both are replaced with the
			// same configured cooldown. Whatever the game computes between them then collapses to
			// a single value.
			if (!c.TryGotoNext(MoveType.After,
				instr => instr.MatchLdsfld(typeof(KnockbackFinUtil), nameof(KnockbackFinUtil.minCooldown))))
			{
				LogILMismatch(il, nameof(KnockbackFinUtil.minCooldown), nameof(KnockbackFinUtil.GetCooldown));
				return;
			}

			// Same two-step pattern as the launch hook: find both loads first, patch the later
			// one, then return to the first.
			Instruction anchor = c.Prev;

			if (!c.TryGotoNext(MoveType.After,
				instr => instr.MatchLdsfld(typeof(KnockbackFinUtil), nameof(KnockbackFinUtil.maxCooldown))))
			{
				LogILMismatch(il, nameof(KnockbackFinUtil.maxCooldown), nameof(KnockbackFinUtil.GetCooldown));
				return;
			}

			// Replace min cooldown
			c.Emit(OpCodes.Ldarg_0);
			// Argument 0 of GetCooldown is passed as the item count that ModifyCooldown scales by.
			c.EmitDelegate(ModifyCooldown);

			// Replace max cooldown
			c.Goto(anchor, MoveType.After);
			c.Emit(OpCodes.Ldarg_0);
			c.EmitDelegate(ModifyCooldown);
		}

		private float ModifyCooldown(float cooldown, int itemCount)
		{
			// Zero or negative counts keep the game's own value, so no scaling runs without the
			// item.
			if (!Enabled || itemCount <= 0)
			{
				return cooldown;
			}

			float cooldownBase       = this.cooldownBase.Value;
			float cooldownStack      = this.cooldownStack.Value * 0.01f;
			// The cap setting is in seconds, like the stat display's floor.
			float cooldownMin        = cooldownCap.Value;
			ModSettings.BreachingFinCooldownStacking cooldownStackType  = this.cooldownStackType.Value;

			// Linear subtracts the stack fraction per item from 1, and Exponential multiplies by
			// (1 − stack) for each item past the first. For example, with a 20% stack and 3 items,
			// Exponential gives 0.8² = 0.64. Reciprocal uses the stack fraction as its rate.
			float stackScale = cooldownStackType switch
			{
				ModSettings.BreachingFinCooldownStacking.Linear => ItemStacking.Linear(1f, -cooldownStack, itemCount),
				ModSettings.BreachingFinCooldownStacking.Reciprocal => ItemStacking.Reciprocal(0f, cooldownStack, itemCount),
				ModSettings.BreachingFinCooldownStacking.Exponential => ItemStacking.Exponential(1f - cooldownStack, itemCount - 1),
				_ => 1f
			};

			// Example: with a 15s base, a 0.64 scale and a 2s cap, the cooldown is max(2, 9.6) =
			// 9.6s.
			return MathF.Max(cooldownMin, cooldownBase * stackScale);
		}
	}
}
