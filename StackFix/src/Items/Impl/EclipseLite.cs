/*
 * Reworks Eclipse Lite's barrier-per-cooldown-second factor from configured base and stack
 * percentages and a choice of stacking type. One IL hook on CharacterBody.OnSkillCooldown sets the
 * vanilla stack factor to zero. It then replaces the vanilla base factor with a value computed
 * from the body's effective item count. The LookingGlass stat and the description text repeat the
 * same base, stack and type choice, so what is displayed matches what is applied.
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

sealed class EclipseLite : ItemFix
{
	/// <summary>
	/// These must equal the ldc.r4 operands in OnSkillCooldown for the hook to find them.
	/// </summary>
	const float VANILLA_BARRIER_BASE = 0.01f;
	const float VANILLA_BARRIER_STACK = 0.0025f;

	public override ItemDef ItemDef => DLC3Content.Items.BarrierOnCooldown;

	ConfigEntry<float> barrierBase;
	ConfigEntry<float> barrierStack;
	/// <summary>
	/// Linear and Hyperbolic select an ItemStacking formula. Any other value leaves the base factor
	/// unchanged.
	/// </summary>
	ConfigEntry<ModSettings.EclipseLiteBarrierStacking> barrierStackType;

	public override void RegisterSettings(BepInEx.BaseUnityPlugin plugin)
	{
		FixEnabled = RegisterSetting(plugin, ModSettings.EclipseLiteFixEnabled);
		barrierBase = RegisterSetting(plugin, ModSettings.EclipseLiteBarrierBase);
		barrierStack = RegisterSetting(plugin, ModSettings.EclipseLiteBarrierStack);
		barrierStackType = RegisterSetting(plugin, ModSettings.EclipseLiteBarrierStackType);
	}

	public override void RegisterRiskOfOptionsSettings()
	{
		AddCheckboxOption(ModSettings.EclipseLiteFixEnabled);

		AddSliderOption(ModSettings.EclipseLiteBarrierBase, new AddFloatSliderOptionConfig()
		{
			FormatString = "{0:0.##}",
			Suffix = "%",
		});
		AddSliderOption(ModSettings.EclipseLiteBarrierStack, new AddFloatSliderOptionConfig()
		{
			FormatString = "{0:0.##}",
			Prefix = "+",
			Suffix = "%",
		});

		AddChoiceOption(ModSettings.EclipseLiteBarrierStackType);
	}

	protected override void RegisterLookingGlassStats()
	{
		AddItem(ItemDef,
			new StatEntry<Func<int, float>>("Barrier per Cooldown Second", StatType.Healing, StatUnits.PercentHealth, (int itemCount) =>
			{
				// This mirrors the switch in ModifyBaseBarrierFactor, with the same
				// percent-to-fraction scaling, so a base of 1 is shown as 0.01 of health.
				return barrierStackType.Value switch
				{
					ModSettings.EclipseLiteBarrierStacking.Linear => ItemStacking.Linear(barrierBase.Value * 0.01f, barrierStack.Value * 0.01f, itemCount),
					ModSettings.EclipseLiteBarrierStacking.Hyperbolic => ItemStacking.Hyperbolic(barrierBase.Value * 0.01f, barrierStack.Value * 0.01f, itemCount),
					_ => barrierBase.Value * 0.01f
				};
			})
		);
	}

	protected override List<LanguageAPI.LanguageOverlay> GetDescriptionOverlays()
	{
		float barBase = barrierBase.Value;
		float barStack = barrierStack.Value;
		// The enum is converted to ItemStacking.Type so ItD.Stack can word the per-stack part to
		// match the chosen formula.
		ItemStacking.Type stackType = ItemStacking.FromEnum(barrierStackType.Value);

		string exOverlayText = $"When a skill comes off cooldown, gain a {ItD.Damage("temporary barrier")} for {ItD.Healing($"{ItD.V(barBase, "{0:0.##}")}%")}{ItD.Stack(barStack, stackType, "{0:+0.##;-0.##}%", ItemStacking.Type.Linear, 0.1f)} of your maximum health per second of the skill's base cooldown.";

		LanguageAPI.LanguageOverlay exOverlay = LanguageAPI.AddOverlay(ItemDef.descriptionToken, exOverlayText);

		if (ItemQualitiesCompat.Installed)
		{
			// Quality descriptions receive the whole rebuilt text instead of replacement patterns.
			List<LanguageAPI.LanguageOverlay> qualityOverlays = ItemQualitiesCompat.ApplyQualityDescriptionOverlays(ItemDef, exOverlayText);
			List<LanguageAPI.LanguageOverlay> overlays = new(1 + qualityOverlays.Count) { exOverlay };
			overlays.AddRange(qualityOverlays);
			return overlays;
		}

		return new List<LanguageAPI.LanguageOverlay>(1) { exOverlay };
	}

	protected override void ApplyHooks()
	{
		IL.RoR2.CharacterBody.OnSkillCooldown += CharacterBody_OnSkillCooldown;
	}
	protected override void UnapplyHooks()
	{
		IL.RoR2.CharacterBody.OnSkillCooldown -= CharacterBody_OnSkillCooldown;
	}

	void CharacterBody_OnSkillCooldown(ILContext il)
	{
		ILCursor c = new(il);

		static bool isEclipseLiteItemPattern(Instruction instr) => instr.MatchLdsfld(typeof(DLC3Content.Items), nameof(DLC3Content.Items.BarrierOnCooldown));
		static bool isGetItemCountEffectivePattern(Instruction instr) => instr.MatchCallOrCallvirt<Inventory>(nameof(Inventory.GetItemCountEffective));

		// Anchoring on the BarrierOnCooldown item-count call makes the next search land on the
		// 0.01 that follows it, not on an earlier unrelated one.
		if (!c.TryGotoNext(MoveType.After,
			isEclipseLiteItemPattern,
			isGetItemCountEffectivePattern))
		{
			LogILMismatch(il, "Eclipse Lite item count", "OnSkillCooldown");

			return;
		}

		static bool isVanillaBaseBarrierPattern(Instruction instr) => instr.MatchLdcR4(VANILLA_BARRIER_BASE);

		if (!c.TryGotoNext(MoveType.After,
			isVanillaBaseBarrierPattern))
		{
			LogILMismatch(il, "base barrier", "OnSkillCooldown");

			return;
		}

		// The Instruction is kept rather than the index, since emitting the stack delegate shifts
		// indices.
		Instruction baseBarrierFactorLoad = c.Prev;

		// Start over from the beginning, look for the next one to change the initial ldc.r4 0.0025f * num3 to "stack Barrier (x) * num3"
		c.Index = 0;

		// This search runs from the start and is not anchored, so it takes the first 0.0025 in the
		// method.
		static bool isVanillaStackBarrierPattern(Instruction instr) => instr.MatchLdcR4(VANILLA_BARRIER_STACK);

		if (!c.TryGotoNext(MoveType.After,
			isVanillaStackBarrierPattern))
		{
			LogILMismatch(il, "stack barrier", "OnSkillCooldown");

			return;
		}

		// Zeroing the vanilla stack factor removes that term, leaving the replaced base factor to
		// carry the whole stacked value.
		c.EmitDelegate(NullifyVanillaStackBarrierFactor);

		// Change base barrier
		c.Goto(baseBarrierFactorLoad, MoveType.After); // Go back to right after (originally) ldc.r4 0.01f;
		// Ldarg_0 pushes the CharacterBody instance, so the delegate receives the factor and the
		// body and can read the item count itself.
		c.Emit(OpCodes.Ldarg_0);
		c.EmitDelegate(ModifyBaseBarrierFactor);
	}

	float ModifyBaseBarrierFactor(float baseBarrierFactor, CharacterBody body)
	{
		if (!Enabled)
			return baseBarrierFactor;

		// With no body, no inventory or no items, the vanilla base factor is returned, but the
		// stack term is still zeroed.
		if (body == null)
			return baseBarrierFactor;

		if (body.inventory == null)
			return baseBarrierFactor;

		int itemCount = body.inventory.GetItemCountEffective(DLC3Content.Items.BarrierOnCooldown);

		if (itemCount <= 0)
			return baseBarrierFactor;

		float barrierBase = this.barrierBase.Value * 0.01f;
		float barrierStack = this.barrierStack.Value * 0.01f;

		// For example, with Linear stacking, a base of 1 and a stack of 0.25 are passed as 0.01
		// and 0.0025 with the item count. An unrecognized type keeps the vanilla base factor.
		return barrierStackType.Value switch
		{
			ModSettings.EclipseLiteBarrierStacking.Linear => ItemStacking.Linear(barrierBase, barrierStack, itemCount),
			ModSettings.EclipseLiteBarrierStacking.Hyperbolic => ItemStacking.Hyperbolic(barrierBase, barrierStack, itemCount),
			_ => baseBarrierFactor
		};
	}

	/// <summary>
	/// This returns 0 only while enabled. While disabled, the original stack factor passes through
	/// unchanged.
	/// </summary>
	float NullifyVanillaStackBarrierFactor(float stackBarrierFactor)
	{
		if (!Enabled)
			return stackBarrierFactor;

		return 0.0f;
	}
}
