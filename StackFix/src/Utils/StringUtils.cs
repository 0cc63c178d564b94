using System;

namespace StackFix.Utils
{
	internal static class StringUtils
	{
		public static string ToCapital(this string str)
		{

			// "hELLO" becomes "Hello". An empty string stays empty.
			return str.Length == 0 ? str : str.Substring(0, 1).ToUpper() + str.Substring(1).ToLower();
		}
	}
}
