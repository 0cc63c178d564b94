/*
 * Limits an enum setting to the members of a given enum type, using AcceptableValueEnum.
 */
using System;
using BepInEx.Configuration;
using ConfigEntryExt.Patches;

namespace ConfigEntryExt.Constraints;

public sealed record ListEntryConstraint<TValue>(Type ValuesEnum) : IEntryConstraint<TValue>
    where TValue : struct, Enum
{
    /// <summary>
    /// ValuesEnum must be TValue's own enum type; otherwise the as-cast gives null and the
    /// AcceptableValueEnum constructor throws ArgumentNullException.
    /// </summary>
    public AcceptableValueBase AcceptableValue { get; } = new AcceptableValueEnum<TValue>(Enum.GetValues(ValuesEnum) as TValue[]);

    public TValue Clamp(TValue value)
    {
        return (TValue)AcceptableValue.Clamp(value);
    }

    public bool IsValid(object value) => AcceptableValue.IsValid(value);
}
