using System;
using static UnityEngine.Object;

namespace StackFix.Utils
{
	internal static class RoR2Utils
	{
		// Computes the probability of an effect with a given base chance and amount of luck
		public static float LuckChance(float luck, float chance)
		{

			chance = MathF.Min(chance, 1);

			// Fractional luck rounds up. Luck 1 with chance 0.25 gives 1 - 0.75^2 = 0.4375.
			int itrs = (int)MathF.Ceiling(luck);

			if (itrs > 0)
			{
				return 1 - MathF.Pow(1 - chance, itrs + 1);
			}
			if (itrs < 0)
			{
				return MathF.Pow(chance, -itrs + 1);
			}
			return chance;
		}
	}
}
