using System;
using BepInEx;
using BepInEx.Configuration;
using R2API.Utils;
using RoR2;
using StackFix.Compat;
using StackFix.Items;
using StackFix.Settings;
using StackFix.Utils;
using UnityEngine;

namespace StackFix;

/// <summary>
/// Risk Of Options is a soft dependency, so the plugin still loads without it and only the options
/// menu is skipped.
/// </summary>
[BepInDependency(RiskOfOptionsCompat.GUID, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(LookingGlassCompat.GUID, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(ItemQualitiesCompat.GUID, BepInDependency.DependencyFlags.SoftDependency)]
[BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
public sealed class StackFixPlugin : BaseUnityPlugin
{
    internal static StackFixPlugin Instance { get; private set; }

    /// <summary>
    /// These fields are static so the item fixes can read the current values without holding a
    /// reference to the plugin.
    /// </summary>
    internal static ConfigEntry<bool> Enabled;

    internal static ConfigEntry<bool> ShowStackingType;
    internal static ConfigEntry<string> StackingFormat;

    /// <summary>
    /// Registered and shown as a choice like the others; nothing shown here reads it.
    /// </summary>
    internal static ConfigEntry<ModSettings.Megu> Megumin;

    /// <summary>
    /// Settings must be registered before the options menu refers to them and before the fixes read
    /// them.
    /// </summary>
    public void Awake()
    {
        Instance = this;
        Log.Init(Logger);
        ModSettingsManager.Initialize();
        ModSettingsManager.TryInitializeRiskOfOptions();
        // The fixes read item definitions, item indices and the language, which the game fills
        // only after the plugins wake.
        RoR2Application.onLoad += OnGameLoaded;
    }

    private void OnGameLoaded()
    {
        ItemFixManager.TryInitializeItemFixes();
        ModSettingsManager.TryRegisterRiskOfOptionsItemSettings();
    }

    public void OnDestroy()
    {
        ItemFixManager.TryCleanupItemFixes();
        ModSettingsManager.Cleanup();
    }
}
