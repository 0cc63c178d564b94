using System;
using BepInEx;
using BepInEx.Configuration;
using R2API.Utils;
using StackFix.Items;
using StackFix.Settings;
using StackFix.Utils;
using UnityEngine;

namespace StackFix;

/// <summary>
/// Risk Of Options is a soft dependency, so the plugin still loads without it and only the options
/// menu is skipped.
/// </summary>
[BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
[BepInPlugin("com.solnoto.stackfix", "Stack Fix", "1.0.1")]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Every fix in this array is applied once at startup, in this order.
    /// </summary>
    private readonly IItemFix[] ItemFixes = [
        new FaradaySpur(),
        new NetworkedSuffering(),
    ];

    /// <summary>
    /// These fields are static so the item fixes can read the current values without holding a
    /// reference to the plugin.
    /// </summary>
    internal static ConfigEntry<bool> Enabled;

    internal static ConfigEntry<bool> FaradaySpurFixEnabled;
    internal static ConfigEntry<bool> NetworkedSufferingFixEnabled;

    internal static ConfigEntry<float> FaradaySpurMoveSpeedBase;
    internal static ConfigEntry<float> FaradaySpurMoveSpeedStack;
    internal static ConfigEntry<float> FaradaySpurJumpHeightBase;
    internal static ConfigEntry<float> FaradaySpurJumpHeightStack;
    internal static ConfigEntry<float> FaradaySpurDamageBase;
    internal static ConfigEntry<float> FaradaySpurDamageStack;
    internal static ConfigEntry<int> NetworkedSufferingSpreadBase;
    internal static ConfigEntry<int> NetworkedSufferingSpreadStack;
    internal static ConfigEntry<float> NetworkedSufferingDamageBase;
    internal static ConfigEntry<float> NetworkedSufferingDamageStack;

    /// <summary>
    /// Registered and shown as a checkbox like the others; nothing shown here reads it.
    /// </summary>
    internal static ConfigEntry<bool> Megumin;

    /// <summary>
    /// Settings must be registered before the options menu refers to them and before the fixes read
    /// them.
    /// </summary>
    public void Awake()
    {
        RegisterSettings();
        TryRegisterRiskOfOptions();
        ApplyItemFixes();
    }

    private void RegisterSettings()
    {
        Enabled = ModSettings.Enabled.RegisterFor(this);

        FaradaySpurFixEnabled = ModSettings.FaradaySpurFixEnabled.RegisterFor(this);
        NetworkedSufferingFixEnabled = ModSettings.NetworkedSufferingFixEnabled.RegisterFor(this);

        FaradaySpurMoveSpeedBase = ModSettings.FaradaySpurMoveSpeedBase.RegisterFor(this);
        FaradaySpurMoveSpeedStack = ModSettings.FaradaySpurMoveSpeedStack.RegisterFor(this);
        FaradaySpurJumpHeightBase = ModSettings.FaradaySpurJumpHeightBase.RegisterFor(this);
        FaradaySpurJumpHeightStack = ModSettings.FaradaySpurJumpHeightStack.RegisterFor(this);
        FaradaySpurDamageBase = ModSettings.FaradaySpurDamageBase.RegisterFor(this);
        FaradaySpurDamageStack = ModSettings.FaradaySpurDamageStack.RegisterFor(this);

        NetworkedSufferingSpreadBase = ModSettings.NetworkedSufferingSpreadBase.RegisterFor(this);
        NetworkedSufferingSpreadStack = ModSettings.NetworkedSufferingSpreadStack.RegisterFor(this);
        NetworkedSufferingDamageBase = ModSettings.NetworkedSufferingDamageBase.RegisterFor(this);
        NetworkedSufferingDamageStack = ModSettings.NetworkedSufferingDamageStack.RegisterFor(this);

        Megumin = ModSettings.Megumin.RegisterFor(this);
    }

    /// <summary>
    /// Any failure while building the menu is logged and swallowed, so a broken options integration
    /// never stops the item fixes from being applied.
    /// </summary>
    private void TryRegisterRiskOfOptions()
    {
        if (!RiskOfOptionsCompatManager.Enabled)
        {
            return;
        }

        try
        {
            RiskOfOptionsCompatManager.SetModDescription("Balances the initial/additional stack behavior of a few items. Configurable.");
            // Throws if the embedded icon is missing or cannot be decoded; the catch below turns
            // that into a warning.
            RiskOfOptionsCompatManager.SetModIcon(ModIcon.Load());
            RiskOfOptionsCompatManager.AddCheckboxOption(Enabled, null);
            RiskOfOptionsCompatManager.AddCheckboxOption(FaradaySpurFixEnabled, null);
            RiskOfOptionsCompatManager.AddCheckboxOption(NetworkedSufferingFixEnabled, null);

            RiskOfOptionsCompatManager.AddSliderOption(FaradaySpurMoveSpeedBase, new RiskOfOptionsCompatManager.AddFloatSliderOptionConfig(false, "{0:0.##}%", 0.5f));
            RiskOfOptionsCompatManager.AddSliderOption(FaradaySpurMoveSpeedStack, new RiskOfOptionsCompatManager.AddFloatSliderOptionConfig(false, "{0:0.##}%", 0.5f));
            RiskOfOptionsCompatManager.AddSliderOption(FaradaySpurJumpHeightBase, new RiskOfOptionsCompatManager.AddFloatSliderOptionConfig(false, "{0:0.##}%", 0.5f));
            RiskOfOptionsCompatManager.AddSliderOption(FaradaySpurJumpHeightStack, new RiskOfOptionsCompatManager.AddFloatSliderOptionConfig(false, "{0:0.##}%", 0.5f));
            RiskOfOptionsCompatManager.AddSliderOption(FaradaySpurDamageBase, new RiskOfOptionsCompatManager.AddFloatSliderOptionConfig(false, "{0:0.##}%", 0.5f));
            RiskOfOptionsCompatManager.AddSliderOption(FaradaySpurDamageStack, new RiskOfOptionsCompatManager.AddFloatSliderOptionConfig(false, "{0:0.##}%", 0.5f));

            // A null config falls back to the options library's default integer slider.
            RiskOfOptionsCompatManager.AddSliderOption(NetworkedSufferingSpreadBase, (RiskOfOptionsCompatManager.AddIntSliderOptionConfig)null);
            RiskOfOptionsCompatManager.AddSliderOption(NetworkedSufferingSpreadStack, (RiskOfOptionsCompatManager.AddIntSliderOptionConfig)null);
            RiskOfOptionsCompatManager.AddSliderOption(NetworkedSufferingDamageBase, new RiskOfOptionsCompatManager.AddFloatSliderOptionConfig(false, "{0:0.##}%", 0.5f));
            // This setting's range is only 0 to 10, so it uses a finer 0.01 step than the 0.5 step
            // of the wider sliders.
            RiskOfOptionsCompatManager.AddSliderOption(NetworkedSufferingDamageStack, new RiskOfOptionsCompatManager.AddFloatSliderOptionConfig(false, "{0:0.##}%", 0.01f));
            
            RiskOfOptionsCompatManager.AddCheckboxOption(Megumin, null);
        }
        catch (Exception e)
        {
            Logger.LogWarning($"Could not register Risk of Options settings: {e}");
        }
    }

    private void ApplyItemFixes()
    {
        foreach (var fix in ItemFixes)
        {
            fix.ApplyFix();
        }
    }
}
