using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using LookingGlass.ItemStatsNameSpace;
using RoR2;
using StackFix.Utils;

namespace StackFix.Compat;

/// <summary>
/// LookingGlass's internal API is much nicer than the ItemStatsDef I conjured up but it is very much internal.
/// Unfortunately for us, LookingGlass does not "require" us and their deps preclude any changes even given our status.
/// So this whole class is made out of hacks to get LookingGlass to display our stats. 
/// <remarks>
/// DO NOT REFERENCE OR USE ANYTHING IN THIS CLASS UNLESS ABSOLUTELY NECESSARY. BY FAR, IT IS NOT OUR JOB TO MANAGE THIS,
/// UNLIKE RISKOFOPTIONS WHICH IS A READILY-SHARED LIBRARY.
/// <br/>
/// IF YOU USE THIS AND LOOKINGGLASS CHANGES THEIR INTERNAL CODE... WELL, I WARNED YOU.
/// </remarks>
/// </summary>
internal class LookingGlassCompat {
  /// <summary>
  /// LookingGlass doesn't define an explicit custom stat parameter type, nor does it define a unit type, so I wrote one.
  /// </summary>
  public enum StatType {
    Healing,
    Damage,
    Utility,
    Health,
    Void,
    HumanObjective,
    LunarObjective,
    Stack,
    WorldEvent,
    Artifact,
    UserSetting,
    Death,
    Sub,
    Mono,
    Shrine,
    Event,
    Gold,
    Armor,
    None
  }

  public enum StatUnits {
    Meters,
    Percentage,
    FlatHealth,
    FlatHealing,
    Number,
    Money,
    Seconds,
    PercentHealth,
    PercentHealing,
    ProcCoeff,
    PlainString,
  }

  /// <summary>
  /// To bypass LookingGlass access level restrictions:
  /// <inheritdoc cref="ItemStatsDef"/>
  /// </summary>
  public record StatEntry<TFunc>(string Label, StatType Type, StatUnits Units, TFunc ValueFn) where TFunc : Delegate;

  public const string GUID = "droppod.lookingglass";
  public static bool Installed => Chainloader.PluginInfos.ContainsKey(GUID);

  /// <summary>
  /// NoInlining keeps each LookingGlass reference inside its own method body, so its types are only
  /// resolved when that method runs. Check Installed before calling anything here.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
  public static void AddItem(ItemDef itemDef, params StatEntry<Func<int, float>>[] stats) {
    var def = InnerStatsManager.Create(stats);
    def.calculateValuesFlat = itemCount => stats.Select(l => l.ValueFn(itemCount)).ToList();
    Register(itemDef, def);
    return;
  }

  [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
  public static void AddProcChanceItem(ItemDef itemDef, params StatEntry<Func<float, int, float>>[] stats) {
    var def = InnerStatsManager.Create(stats);
    def.hasChance = true;
    // Only luck and the stack count reach the entries. The proc chance argument is not passed on.
    def.calculateValuesNew = (luck, itemCount, procChance) => stats.Select(l => l.ValueFn(luck, itemCount)).ToList();
    Register(itemDef, def);
    return;
  }

  [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
  public static void AddMasterItem(ItemDef itemDef, params StatEntry<Func<CharacterMaster, int, float>>[] stats) {
    var def = InnerStatsManager.Create(stats);
    def.calculateValues = (master, itemCount) => stats.Select(l => l.ValueFn(master, itemCount)).ToList();
    Register(itemDef, def);
    return;
  }

  [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
  internal static void RemoveItem(ItemDef itemDef) {
    // A null item or one without an index yet is ignored, as is an index that has no entry.
    if (!itemDef || itemDef.itemIndex == ItemIndex.None) return;
    var idx = (int)itemDef.itemIndex;
    if (!ItemDefinitions.allItemDefinitions.ContainsKey(idx)) return;
    ItemDefinitions.allItemDefinitions.Remove(idx);
  }

  [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
  public static void Register(ItemDef itemDef, ItemStatsDef itemStatsDef) {
    if (!itemDef || itemDef.itemIndex == ItemIndex.None) return;
    var index = (int)itemDef.itemIndex;
    // The indexer overwrites, so registering an item again replaces its earlier stats.
    ItemDefinitions.allItemDefinitions[index] = itemStatsDef;
  }

  private static class InnerStatsManager {
    /// <summary>
    /// Built once, on first use of InnerStatsManager, by converting every StatType member. A new
    /// member must convert too.
    /// </summary>
    private static readonly Dictionary<StatType, ItemStatsDef.ValueType> typeMap
      = typeof(StatType).GetEnumValues().OfType<StatType>().ToDictionary(t => t, EnumUtils.EnumToEnum<StatType, ItemStatsDef.ValueType>);

    private static readonly Dictionary<StatUnits, ItemStatsDef.MeasurementUnits> unitMap
      = typeof(StatUnits).GetEnumValues().OfType<StatUnits>().ToDictionary(t => t, EnumUtils.EnumToEnum<StatUnits, ItemStatsDef.MeasurementUnits>);
    
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public static ItemStatsDef Create<TFunc>(StatEntry<TFunc>[] stats) where TFunc : Delegate {
      var def = new ItemStatsDef();
      // The three lists grow in step, one slot per entry in array order. Each value function's
      // results line up with these slots by index. An empty array gives a def with empty lists.
      foreach (var (name, type, units, _) in stats) {
        // ": " is appended here, so labels should not end with a colon.
        def.descriptions.Add(name + ": ");
        def.valueTypes.Add(typeMap[type]);
        def.measurementUnits.Add(unitMap[units]);
      }

      return def;
    }
  }
}
