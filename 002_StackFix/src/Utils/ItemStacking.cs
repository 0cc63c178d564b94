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
    }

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
    /// Unlike Linear, this counts every stack, including the first.
    /// </summary>
    public static float Reciprocal(float initial, float perStack, int stacks) =>
        initial / (1 + perStack * stacks);

    public static float Exponential(float multiplier, int stacks) =>
        MathF.Pow(multiplier, stacks);
}
