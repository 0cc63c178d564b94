using System;
using ConfigEntryExt;

namespace StackFix.Utils;

/// <summary>
/// Identifies a setting by its section and key; equal pairs name the same config file entry.
/// </summary>
internal record SectionKeyPair(string Section, string Key)
{
    public static SectionKeyPair From<T>(ConfigEntryExt<T> entry) where T : IComparable => new(entry.Section, entry.Name);
}
