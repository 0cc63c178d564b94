using System;

namespace StackFix.Utils;

static class ItemStacking
{
    public enum Type
    {
        Linear,
        Hyperbolic,
        Reciprocal,
        Exponential,
        NEGATIVE_RECIPROCAL,
    }

    /// <summary>
    /// Converts a setting's stacking enum by member name.
    /// </summary>
    public static Type FromEnum<TEnum>(TEnum value) where TEnum : struct, Enum =>
        EnumUtils.EnumToEnum<TEnum, Type>(value);

    /// <summary>
    /// The first stack gets only the initial value; each later stack adds perStack. For example,
    /// initial 3, perStack 2 and 4 stacks give 3 + 2*3 = 9. With zero stacks the result is initial
    /// - perStack.
    /// </summary>
    public static int Linear(int initial, int perStack, int stacks) =>
        initial + perStack * (stacks - 1);

    public static float Linear(float initial, float perStack, int stacks) =>
        initial + perStack * (stacks - 1f);

    /// <summary>
    /// This approaches 1 but never reaches it for positive input. For example, 0.1 with 5 stacks
    /// gives 0.5/1.5 ≈ 0.333.
    /// </summary>
    public static float Hyperbolic(float normal, int stacks) =>
        normal * stacks / (1 + normal * stacks);

    /// <summary>
    /// Equals initial at one stack and approaches 1 as stacks grow: 1 minus the Reciprocal of the
    /// same values. For example, 0.4 with 0.1 per stack gives 0.4, then 1 - 0.6/1.1 ≈ 0.4545.
    /// </summary>
    public static float Hyperbolic(float initial, float perStack, int stacks) =>
        1 - Reciprocal(initial, perStack, stacks);

    /// <summary>
    /// Hyperbolic in percent units: 40 with 10 per stack gives 40, then ≈ 45.45.
    /// </summary>
    public static float HyperbolicPercent(float initial, float perStack, int stacks) =>
        100f * Hyperbolic(initial * 0.01f, perStack * 0.01f, stacks);

    /// <summary>
    /// Like Linear, the first stack gets only the fraction kept, 1 - initial; each later stack
    /// divides it further by perStack. For example, 0 with 0.1 per stack and 3 stacks gives
    /// 1/1.2 ≈ 0.833.
    /// </summary>
    public static float Reciprocal(float initial, float perStack, int stacks) =>
        (1 - initial) / (1 + perStack * (stacks - 1));

    public static float Exponential(float baseValue, int exponent) =>
        MathF.Pow(baseValue, exponent);

    /// <summary>
    /// The first stack gets initial; each later stack multiplies by perStack. For example, 0.9 with
    /// 0.95 per stack and 3 stacks gives 0.9 × 0.95² ≈ 0.812.
    /// </summary>
    public static float Exponential(float initial, float perStack, int stacks) =>
        initial * MathF.Pow(perStack, stacks - 1);
}
