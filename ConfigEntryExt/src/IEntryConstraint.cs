/*
 * Requires the BepInEx AcceptableValueBase that is attached at binding, plus typed clamping and
 * validity checks.
 */
using System;
using BepInEx.Configuration;

namespace ConfigEntryExt;

public interface IEntryConstraint<TValue> where TValue : IComparable
{
    AcceptableValueBase AcceptableValue { get; }

    TValue Clamp(TValue value);

    bool IsValid(object value);
}
