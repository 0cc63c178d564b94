/*
 * Replaces the chance that the Shrine of Chance item gives higher-rarity rewards with a
 * configurable base, per-stack amount and stacking type. The shrine hook finds the local that
 * holds the player's effective item count, then the float chance just before the Util.CheckRoll
 * call, and passes both to a delegate. When the fix is enabled and the item is held, the delegate
 * returns the configured chance. The same settings drive the LookingGlass stat line and the
 * description overlay.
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
using System;
using System.Collections.Generic;

namespace StackFix.Items.Impl
{
	internal sealed class ChanceDoll : ItemFix
	{
		/// <summary>
		/// Vanilla chance in whole percents. The float versions convert these to fractions, and the
		/// vanilla stacking type is passed to the description builder.
		/// </summary>
		private const int VANILLA_CHANCE_BASE_PERCENT          = 40;
		private const int VANILLA_CHANCE_STACK_PERCENT         = 10;
		private const float VANILLA_CHANCE_BASE                = VANILLA_CHANCE_BASE_PERCENT * 0.01f;
		private const float VANILLA_CHANCE_STACK               = VANILLA_CHANCE_STACK_PERCENT * 0.01f;
		private const ModSettings.ChanceDollChanceStacking VANILLA_CHANCE_STACK_TYPE = ModSettings.ChanceDollChanceStacking.Linear;

		/// <summary>
		/// Both chance settings hold whole percents, such as 40 for 40%.
		/// </summary>
		private ConfigEntry<float> chanceBase;
		private ConfigEntry<float> chanceStack;
		private ConfigEntry<ModSettings.ChanceDollChanceStacking> chanceStackType;

		public override ItemDef ItemDef => DLC2Content.Items.ExtraShrineItem;

		public override void RegisterSettings(BaseUnityPlugin plugin)
		{
			FixEnabled      = RegisterSetting<bool>(plugin, ModSettings.ChanceDollFixEnabled);
			chanceBase      = RegisterSetting<float>(plugin, ModSettings.ChanceDollChanceBase);
			chanceStack     = RegisterSetting<float>(plugin, ModSettings.ChanceDollChanceStack);
			chanceStackType = RegisterSetting<ModSettings.ChanceDollChanceStacking>(plugin, ModSettings.ChanceDollChanceStackType);
		}

		public override void RegisterRiskOfOptionsSettings()
		{
			RiskOfOptionsCompat.AddCheckboxOption(ModSettings.ChanceDollFixEnabled);
			RiskOfOptionsCompat.AddSliderOption(ModSettings.ChanceDollChanceBase,   new RiskOfOptionsCompat.AddFloatSliderOptionConfig(FormatString: "{0:0.##}", Suffix: "%", Step: 0.01f));
			RiskOfOptionsCompat.AddSliderOption(ModSettings.ChanceDollChanceStack,  new RiskOfOptionsCompat.AddFloatSliderOptionConfig(FormatString: "{0:0.##}", Prefix: "+", Suffix: "%", Step: 0.01f));
			RiskOfOptionsCompat.AddChoiceOption(ModSettings.ChanceDollChanceStackType);
		}

		protected override void RegisterLookingGlassStats()
		{
			LookingGlassCompat.AddProcChanceItem(
				ItemDef,
				new LookingGlassCompat.StatEntry<Func<float, int, float>>(
					"Chance",
					LookingGlassCompat.StatType.Utility, // Under normal circumstances it doesn't scale, so call it a utility stat
					LookingGlassCompat.StatUnits.Percentage,
					(luck, itemCount) =>
					{
						// LookingGlass works in fractions, so this uses Hyperbolic on values
						// scaled by 0.01. The shrine hook instead uses the percent values with
						// HyperbolicPercent.
						float baseChance = this.chanceBase.Value  * 0.01f;
						float stackChance = this.chanceStack.Value * 0.01f;
						float adjustedChance = this.chanceStackType.Value switch
						{
							ModSettings.ChanceDollChanceStacking.Linear     => ItemStacking.Linear(    baseChance, stackChance, itemCount),
							ModSettings.ChanceDollChanceStacking.Hyperbolic => ItemStacking.Hyperbolic(baseChance, stackChance, itemCount),
							_ => baseChance
						};
						// Luck is applied only to the displayed chance. The hook leaves luck to
						// the game's CheckRoll.
						return RoR2Utils.LuckChance(luck, adjustedChance);
					}
				)
			);
		}

		protected override List<LanguageAPI.LanguageOverlay> GetDescriptionOverlays()
		{
			float chanceBase = this.chanceBase.Value;
			float chanceStack = this.chanceStack.Value;
			ModSettings.ChanceDollChanceStacking rawChanceStackType = this.chanceStackType.Value;
			ItemStacking.Type chanceStackType = ItemStacking.FromEnum(rawChanceStackType);

			// One string serves both the base overlay and the quality overlays, so the quality
			// versions carry the same numbers.
			string text =  $"On Shrine of Chance success, {ItD.Utility($"{ItD.V<float>(chanceBase)}%")}{ItD.Stack<ModSettings.ChanceDollChanceStacking>(chanceStack, chanceStackType, "+{0:0.##}%", VANILLA_CHANCE_STACK_TYPE, 0.1f)} chance to get higher rarity items.";

			LanguageAPI.LanguageOverlay baseOverlay = LanguageAPI.AddOverlay(ItemDef.descriptionToken, text);

			if (ItemQualitiesCompat.Installed)
			{
				List<LanguageAPI.LanguageOverlay> qualityOverlays = ItemQualitiesCompat.ApplyQualityDescriptionOverlays(ItemDef, text);
				return [baseOverlay, .. qualityOverlays];
			}

			return [baseOverlay];
		}

		protected override void ApplyHooks()
		{
			IL.RoR2.ShrineChanceBehavior.AddShrineStack += ShrineChanceBehavior_AddShrineStack;
		}

		protected override void UnapplyHooks()
		{
			IL.RoR2.ShrineChanceBehavior.AddShrineStack -= ShrineChanceBehavior_AddShrineStack;
		}

		private void ShrineChanceBehavior_AddShrineStack(ILContext il)
		{
			ILCursor c = new ILCursor(il);

			// Filled by MatchStloc, which records the local index where the game stores the
			// effective item count.
			int itemCountEffectiveLocalIndex = 0;

			if (!c.TryGotoNext(MoveType.After,
				instr => instr.MatchLdsfld(typeof(DLC2Content.Items), nameof(DLC2Content.Items.ExtraShrineItem)),
				instr => instr.MatchCallOrCallvirt<Inventory>(nameof(Inventory.GetItemCountEffective)),
				instr => instr.MatchStloc(out itemCountEffectiveLocalIndex)))
			{
				LogILMismatch(il, "itemCountEffective assignment", nameof(ShrineChanceBehavior.AddShrineStack));
				return;
			}

			// Stops before the ldloc, get_master and CheckRoll sequence, so the conv.r4 found next
			// is the last one emitted before the roll.
			if (!c.TryGotoNext(MoveType.Before,
				instr => instr.MatchLdloc(out _),
				instr => instr.MatchCallOrCallvirt(typeof(CharacterBody), "get_master"),
				instr => instr.MatchCallOrCallvirt(typeof(Util).FullName, nameof(Util.CheckRoll))))
			{
				LogILMismatch(il, "CheckRoll call", nameof(ShrineChanceBehavior.AddShrineStack));
				return;
			}

			// The conv.r4 turns the jackpot chance into a float; patching right after it means the
			// delegate both receives and returns a float percent.
			if (!c.TryGotoPrev(MoveType.After,
				instr => instr.MatchConvR4()))
			{
				LogILMismatch(il, "jackpot chance f32 conversion", nameof(ShrineChanceBehavior.AddShrineStack));
				return;
			}

			// Pushes the saved item count as the delegate's second argument.
			c.Emit(OpCodes.Ldloc, itemCountEffectiveLocalIndex);

			// Add extra propensity item chance
			c.EmitDelegate(ModifyJackpotChancePercent);
		}

		private float ModifyJackpotChancePercent(float jackpotChancePercent, int itemCount)
		{
			// Without the item, or with the fix off, the game's converted chance passes through
			// unchanged.
			if (!Enabled || itemCount <= 0)
			{
				return jackpotChancePercent;
			}

			float chanceBase = this.chanceBase.Value;
			float chanceStack = this.chanceStack.Value;
			ModSettings.ChanceDollChanceStacking chanceStackType = this.chanceStackType.Value;

			// The value goes straight to CheckRoll, which takes a percent, so no 0.01 scaling is
			// applied. The game's incoming chance is discarded, and an unknown stacking choice
			// falls back to the base chance.
			float adjustedChance = chanceStackType switch
			{
				ModSettings.ChanceDollChanceStacking.Linear     => ItemStacking.    Linear(chanceBase, chanceStack, itemCount),
				ModSettings.ChanceDollChanceStacking.Hyperbolic => ItemStacking.HyperbolicPercent(chanceBase, chanceStack, itemCount),
				_ => chanceBase
			};

			return adjustedChance;
		}
	}
}
