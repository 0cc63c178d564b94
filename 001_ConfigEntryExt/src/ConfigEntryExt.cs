using System;
using BepInEx;
using BepInEx.Configuration;

namespace ConfigEntryExt;

/// <summary>
/// Describes one plugin setting; nothing touches the config file until RegisterFor is called, so an
/// instance can be declared ahead of any plugin.
/// </summary>
public class ConfigEntryExt<TValue>
    where TValue : IComparable
{
    public ConfigEntryExt(string section, string name, string description, TValue defaultValue)
    {
        this.Section = section;
        this.Name = name;
        this.Description = description;
        this.Default = defaultValue;
    }

    public string Section { get; }
    public string Name { get; }
    public string Description { get; }
    public TValue Default { get; }

    public virtual ConfigEntry<TValue> RegisterFor(BaseUnityPlugin plugin)
    {
        // Binds with no acceptable-value rule, so any value of the type is accepted.
        return plugin.Config.Bind(Section, Name, Default, new ConfigDescription(Description, null));
    }
}
