/*
 * Holds a setting's section, key, description and default before it exists. RegisterFor binds
 * these into a plugin's BepInEx config, and callers can then attach or detach change handlers on
 * the bound entry.
 */
using System;
using BepInEx;
using BepInEx.Configuration;

namespace ConfigEntryExt;

public class ConfigEntryExt<TValue> : IConfigEntryChangeObserver
    where TValue : IComparable
{
    public ConfigEntryExt(string section, string key, string description, TValue defaultValue)
    {
        this.Section = section;
        this.Name = key;
        this.Description = description;
        this.Default = defaultValue;
    }

    public string Section { get; }
    public string Name { get; }
    public string Description { get; }
    public TValue Default { get; }

    /// <summary>
    /// The entry bound by the last RegisterFor; null until then.
    /// </summary>
    public ConfigEntry<TValue>? ConfigEntry { get; protected set; }

    /// <summary>
    /// Binds the entry, stores it in ConfigEntry and returns it; the description passes through
    /// DescriptionModifiers.Apply and no acceptable-value constraint is attached.
    /// </summary>
    public virtual ConfigEntry<TValue> RegisterFor(BaseUnityPlugin plugin)
    {
        return ConfigEntry = plugin.Config.Bind(Section, Name, Default, new ConfigDescription(DescriptionModifiers.Apply(Description), null));
    }

    /// <summary>
    /// RegisterFor must run first: before that ConfigEntry is null and both handler methods throw.
    /// </summary>
    public void ObserveConfigEntryChanged(EventHandler handler) => ConfigEntry!.SettingChanged += handler;

    public void UnobserveConfigEntryChanged(EventHandler handler) => ConfigEntry!.SettingChanged -= handler;
}
