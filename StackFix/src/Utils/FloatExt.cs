/*
 * Approximate float equality: an exact match, or a difference within the tolerance.
 */
using System;

namespace StackFix.Utils;

static class FloatExt
{
    public static bool AboutEquals(this float self, float other, float tolerance = 0.000001f)
    {
        return (self == other) || Math.Abs(self - other) <= tolerance;
    }
}
