/*
 * Limits a comparable setting to the range from min to max using BepInEx's AcceptableValueRange.
 */
using System;
using BepInEx.Configuration;

namespace ConfigEntryExt.Constraints;

public sealed record RangeEntryConstraint<TValue>(TValue min, TValue max) : IEntryConstraint<TValue>
    where TValue : IComparable
{
    public AcceptableValueBase AcceptableValue { get; } = new AcceptableValueRange<TValue>(min, max);

    /// <summary>
    /// Clamp and IsValid both use the same AcceptableValueRange instance that is attached when the
    /// entry is bound.
    /// </summary>
    public TValue Clamp(TValue value) => (TValue)AcceptableValue.Clamp(value);

    public bool IsValid(object value) => AcceptableValue.IsValid(value);
}
