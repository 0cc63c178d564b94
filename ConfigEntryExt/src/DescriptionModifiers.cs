using System;
using System.Collections.Generic;
using System.Linq;

namespace ConfigEntryExt;

/// <summary>
/// Rewrites applied, in the order registered, to every description as it is bound.
/// </summary>
public static class DescriptionModifiers
{
    private static readonly List<Func<string, string>> modifiers = new();

    public static void Register(Func<string, string> modifier) => modifiers.Add(modifier);

    public static void Clear() => modifiers.Clear();

    internal static string Apply(string description) => modifiers.Aggregate(description, (text, modifier) => modifier(text));
}
