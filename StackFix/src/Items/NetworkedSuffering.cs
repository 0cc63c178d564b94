/*
 * Swaps Networked Suffering's spread cap and pooled-damage share for config-driven linear scaling,
 * and keeps the item description in step. ApplyFix rewrites the private currentMax getter and
 * patches SendToDamagePool so both call back into this class. Those callbacks read config on each
 * call and fall back to vanilla values when the fix is disabled. Setting changes re-register the
 * description overlay, and Dispose undoes the getter hook.
 */
using System;
using System.Reflection;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using Mono.Cecil.Cil;
using R2API;
using RoR2;
using RoR2.Items;
using StackFix.Exceptions;
using StackFix.Utils;
using UnityEngine;

namespace StackFix.Items {
  /// <summary>
  /// Handles the Networked Suffering (DLC3) stack normalizaiton fix.
  ///  - Normalizes spread into linear stacking (base/stack from config)
  ///  - Normalizes overlay damage transfer to linear stacking (base/stack from config)
  /// </summary>
  internal sealed class NetworkedSuffering : IItemFix, IDisposable {
    /// <summary>
    /// Vanilla fallbacks for the description and the spread cap when Enabled is false.
    /// </summary>
    private const int VANILLA_VIRUS_SPREAD_COUNT_BASE = 4;
    private const int VANILLA_VIRUS_SPREAD_COUNT_STACK = 2;
    /// <summary>
    /// Appears only in the description; the disabled runtime path keeps _damageSentToPool.
    /// </summary>
    private const float VANILLA_VIRUS_DAMAGE_BASE_PERCENT = 45f;

    /// <summary>
    /// Kept so Dispose can undo the getter rewrite.
    /// </summary>
    private ILHook? currentMaxHook;

    public bool Enabled => Plugin.Enabled.Value && Plugin.NetworkedSufferingFixEnabled.Value;

    public void ApplyFix() {
      // Throws MissingMethodException if the getter is absent, before any other hook or handler is
      // attached.
      InstallCurrentMaxHook();

      IL.RoR2.SharedSufferingManager.SendToDamagePool += SharedSufferingManager_SendToDamagePool;

      // Each change rebuilds the description to match what the hooks now compute.
      Plugin.Enabled.SettingChanged += NetworkedSuffering_SettingChanged;
      Plugin.NetworkedSufferingFixEnabled.SettingChanged += NetworkedSuffering_SettingChanged;
      Plugin.NetworkedSufferingSpreadBase.SettingChanged += NetworkedSuffering_SettingChanged;
      Plugin.NetworkedSufferingSpreadStack.SettingChanged += NetworkedSuffering_SettingChanged;
      Plugin.NetworkedSufferingDamageBase.SettingChanged += NetworkedSuffering_SettingChanged;
      Plugin.NetworkedSufferingDamageStack.SettingChanged += NetworkedSuffering_SettingChanged;

      RegisterItemText();
    }

    /// <summary>
    /// Reads Enabled at call time, so a disabled fix shows vanilla numbers with zero per-stack
    /// damage.
    /// </summary>
    private void RegisterItemText() {
      var fixEnabled = Enabled;

      var spreadBase = fixEnabled ? Plugin.NetworkedSufferingSpreadBase.Value : VANILLA_VIRUS_SPREAD_COUNT_BASE;
      var spreadStack = fixEnabled ? Plugin.NetworkedSufferingSpreadStack.Value : VANILLA_VIRUS_SPREAD_COUNT_STACK;

      var damageBase = fixEnabled ? Plugin.NetworkedSufferingDamageBase.Value : VANILLA_VIRUS_DAMAGE_BASE_PERCENT;
      var damageStack = fixEnabled ? Plugin.NetworkedSufferingDamageStack.Value : 0f;

      LanguageAPI.AddOverlay("ITEM_SHAREDSUFFERING_DESC",
        $"Infect up to {$"{spreadBase}{spreadStack.Stack("{0:+0;-0}")}".Utility()} enemies with a computer virus that duplicates " +
        $"{$"{damageBase}%{damageStack.Stack("+{0:0.##}%")} of all damage taken".Damage()} and sends it to a global damage pool. " +
        "Every 3 seconds, ALL infected enemies suffer " + "100% pooled damage".Damage() + ".");
    }

    private void NetworkedSuffering_SettingChanged(object sender, EventArgs e) {
      RegisterItemText();
    }

    private void InstallCurrentMaxHook() {
      // This hooks a private property getter: currentMax
      var prop = typeof(SharedSufferingItemBehaviour)
        .GetProperty("currentMax", BindingFlags.Instance | BindingFlags.NonPublic);

      var getter = prop?.GetGetMethod(true);
      if (getter is null) {
        throw new MissingMethodException(
          typeof(SharedSufferingItemBehaviour).FullName,
          "get_currentMax"
        );
      }

      currentMaxHook = new ILHook(getter, CurrentMax);
    }

    private void CurrentMax(ILContext il) {
      // Drops the whole vanilla body, so the value always comes from OverwriteCurrentMax, even
      // with the fix disabled.
      il.Body.Instructions.Clear();
      var c = new ILCursor(il);

      // Loads the behaviour instance as the delegate's argument; the delegate's int result is
      // returned directly.
      c.Emit(OpCodes.Ldarg_0);
      c.EmitDelegate<Func<SharedSufferingItemBehaviour, int>>(OverwriteCurrentMax);
      c.Emit(OpCodes.Ret);
    }

    /// <summary>
    /// Config is read on every call, so setting changes apply without reinstalling the hook.
    /// </summary>
    private int OverwriteCurrentMax(SharedSufferingItemBehaviour self) {
      var fixEnabled = Enabled;

      // Vanilla: 4 + 2 * (stack - 1)
      var spreadBase = fixEnabled ? Plugin.NetworkedSufferingSpreadBase.Value : VANILLA_VIRUS_SPREAD_COUNT_BASE;
      var spreadStack = fixEnabled ? Plugin.NetworkedSufferingSpreadStack.Value : VANILLA_VIRUS_SPREAD_COUNT_STACK;

      return ItemStacking.Linear(spreadBase, spreadStack, self.stack);
    }

    private void SharedSufferingManager_SendToDamagePool(ILContext il) {
      var c = new ILCursor(il);

      // Finds the point where the damage value on the stack is multiplied by the _damageSentToPool
      // field.
      bool valid = c.TryGotoNext(
        MoveType.Before,
        x => x.MatchLdarg(0),
        x => x.MatchLdfld<SharedSufferingManager>("_damageSentToPool"),
        x => x.MatchMul()
      );
      if (!valid) {
        // Failing loudly avoids rewriting an unrelated multiply if the method's IL does not have
        // this shape.
        throw new ILSeekException("Failed to match damageSentToPool IL inSharedSufferingManager.SendToDamagePool");
      }

      // Remove: ldarg.0 + ldfld _damageSentToPool + mul (3 instructions)
      c.RemoveRange(3);

      // Emit: ModifyDamageMultiplier(manager, report)
      c.Emit(OpCodes.Ldarg_0);
      // Argument 1 feeds the delegate's DamageReport parameter; the restored mul scales the
      // earlier stack value by the delegate's result.
      c.Emit(OpCodes.Ldarg_1);
      c.EmitDelegate<Func<SharedSufferingManager, DamageReport, float>>(ModifyDamageMultiplier);
      c.Emit(OpCodes.Mul);
    }

    private float ModifyDamageMultiplier(SharedSufferingManager manager, DamageReport report) {
      // Every fallback returns the original field value, so disabled or unresolvable cases behave
      // as before the patch.
      if (!Enabled) return manager._damageSentToPool;

      var victim = report.victimBody;
      if (!victim) return manager._damageSentToPool;

      var buff = victim.GetComponent<SharedSufferingBuffController>();
      // The item count comes from the attacker recorded on the victim's buff controller, not from
      // the victim.
      var attacker = buff ? buff.attacker : null;

      var count = attacker?.inventory?.GetItemCountEffective(RoR2.DLC3Content.Items.SharedSuffering) ?? 0;
      if (count <= 0) return manager._damageSentToPool;

      var pct = Plugin.NetworkedSufferingDamageBase.Value;
      var pctStack = Plugin.NetworkedSufferingDamageStack.Value;
      var damagePct = ItemStacking.Linear(pct, pctStack, count);

      // Converts percent to a multiplier: a computed 45 becomes 0.45.
      return damagePct * 0.01f;
    }

    public void Dispose() {
      // Nulling the field makes a second Dispose call do nothing.
      currentMaxHook?.Dispose();
      currentMaxHook = null;
    }
  }
}
