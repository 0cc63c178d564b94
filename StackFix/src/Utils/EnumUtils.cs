using System;

namespace StackFix.Utils;

static class EnumUtils
{
    /// <summary>
    /// Converts by member name, so the two enums may order their members differently. A name that
    /// TOut lacks throws.
    /// </summary>
    public static TOut EnumToEnum<TIn, TOut>(TIn value) where TIn : struct, Enum where TOut : struct, Enum =>
        (TOut)Enum.Parse(typeof(TOut), value.ToString());

    public static T[] GetEnumValues<T>() where T : struct, Enum =>
        (T[])Enum.GetValues(typeof(T));
}
