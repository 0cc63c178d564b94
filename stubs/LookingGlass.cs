// Stand-in for LookingGlass, a mod that shows item stats in the item tooltips: the stat
// definitions it reads per item index, and the table it keeps them in. Nothing is drawn; a host
// lists the table.
using System;
using System.Collections.Generic;
using RoR2;

namespace LookingGlass.ItemStatsNameSpace
{
    /// <summary>
    /// One item's stats: a label, value type and unit per stat, and one of three functions giving
    /// every stat's value for a stack count (plain, with luck and proc chance, or for a master).
    /// </summary>
    public class ItemStatsDef
    {
        public enum ValueType
        {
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
            None,
        }

        public enum MeasurementUnits
        {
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

        public List<string> descriptions = new List<string>();
        public List<ValueType> valueTypes = new List<ValueType>();
        public List<MeasurementUnits> measurementUnits = new List<MeasurementUnits>();

        public Func<int, List<float>> calculateValuesFlat;
        public bool hasChance;
        public Func<float, int, float, List<float>> calculateValuesNew;
        public Func<CharacterMaster, int, List<float>> calculateValues;
    }

    public static class ItemDefinitions
    {
        /// <summary>Stat definitions by item index.</summary>
        public static Dictionary<int, ItemStatsDef> allItemDefinitions = new Dictionary<int, ItemStatsDef>();
    }
}
