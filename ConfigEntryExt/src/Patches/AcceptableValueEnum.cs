/*
 * Checks values against a fixed list of allowed values for BepInEx. A value is valid only if it is
 * a TValue found in the list; otherwise Clamp replaces it with the first listed value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace ConfigEntryExt.Patches;

internal sealed class AcceptableValueEnum<TValue> : AcceptableValueBase
    where TValue : IComparable
{
    public IReadOnlyList<TValue> AcceptableValues { get; }

    public AcceptableValueEnum(params TValue[] acceptableValues) : base(typeof(TValue))
    {
        if (acceptableValues == null)
        {
            throw new ArgumentNullException(nameof(acceptableValues));
        }

        // Rejecting an empty list guarantees that AcceptableValues[0] exists for Clamp.
        if (acceptableValues.Length == 0)
        {
            throw new ArgumentException("At least one acceptable value is needed.", nameof(acceptableValues));
        }

        AcceptableValues = acceptableValues;
    }

    public override object Clamp(object value)
    {
        // For example, with allowed values {Low, High}, Clamp(Medium) returns Low, while
        // Clamp(High) returns High unchanged.
        return IsValid(value) ? value : AcceptableValues[0];
    }

    public override bool IsValid(object value)
    {
        // Null, or a value of another type, fails the pattern match and counts as invalid.
        if (value is TValue v)
        {
            return AcceptableValues.Contains(v);
        }
        return false;
    }

    public override string ToDescriptionString()
    {
        return "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => x.ToString()).ToArray());
    }
}
