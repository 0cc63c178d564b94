/*
 * Binds a config entry together with its constraint's AcceptableValue, so BepInEx checks and
 * clamps the setting against that constraint.
 */
using System;
using BepInEx;
using BepInEx.Configuration;

namespace ConfigEntryExt;

public sealed class ConstrainedConfigEntry<TValue, TConstraint> : ConfigEntryExt<TValue>
    where TValue : IComparable
    where TConstraint : IEntryConstraint<TValue>
{
    public ConstrainedConfigEntry(string section, string key, string description, TValue defaultValue, TConstraint constraint) : base(section, key, description, defaultValue)
    {
        Constraint = constraint;
    }

    public TConstraint Constraint { get; }

    /// <summary>
    /// Matches the base binding, except that the ConfigDescription carries
    /// Constraint.AcceptableValue instead of null.
    /// </summary>
    public override ConfigEntry<TValue> RegisterFor(BaseUnityPlugin plugin)
    {
        return ConfigEntry = plugin.Config.Bind(Section, Name, Default, new ConfigDescription(DescriptionModifiers.Apply(Description), Constraint.AcceptableValue));
    }
}
