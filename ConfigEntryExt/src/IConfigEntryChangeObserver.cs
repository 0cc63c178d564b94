using System;

namespace ConfigEntryExt;

/// <summary>
/// Follows the changes of a setting's bound entry.
/// </summary>
public interface IConfigEntryChangeObserver
{
    void ObserveConfigEntryChanged(EventHandler handler);

    void UnobserveConfigEntryChanged(EventHandler handler);
}
