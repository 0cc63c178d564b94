/*
 * Rewrites a description by going through an ordered list of patterns from left to right and
 * replacing each match with a string formatted under the invariant culture. Each pattern searches
 * from where the previous match ended, so patterns must follow the order in which their text
 * appears. A pattern that isn't found is logged and skipped, and the search position stays where
 * it was. Plain strings and regexes are wrapped into one matcher shape that reports success, index
 * and length.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MonoMod.RuntimeDetour;

namespace StackFix.Utils;

internal record ReplacementPattern(IMatchablePattern Pattern, string ReplacementFormat,
	params IEnumerable<object> ReplacementArgs)
{
	public ReplacementPattern(string searchPattern, string formatString, params IEnumerable<object> arguments) : this(
		new StringPattern(searchPattern), formatString, arguments)
	{
	}

	public ReplacementPattern(Regex searchPattern, string formatString, params IEnumerable<object> arguments) :
		this(new RegexPattern(searchPattern), formatString, arguments)
	{
	}

	/// <summary>
	/// Example: on "a 5 b 7", the pattern "5"→"{0}" with 10 and then "7"→"{0}" with 20 give "a 10 b
	/// 20"; any text after the last match is copied unchanged.
	/// </summary>
	public static string ApplyOrdered(string originalDescription, IEnumerable<ReplacementPattern> patterns)
	{
		StringBuilder strBuilder = new();
		int startIndex = 0;

		foreach (var (pattern, replacementFormat, args) in patterns)
		{
			// Once the whole string has been consumed, the remaining patterns are dropped with a
			// single warning.
			if (startIndex >= originalDescription.Length)
			{
				Log.Warning("Couldn't apply all StackFix pattern replacements before reaching the end of the quality-tiered item description.");
				break;
			}

			if (pattern is null)
			{
				throw new ArgumentNullException(nameof(Pattern));
			}

			MatchResult patternMatches = pattern.Match(originalDescription, startIndex);
			if (!patternMatches.Success)
			{
				Log.Warning($"Couldn't match {pattern} from string index {startIndex}, to apply StackFix replacement.");
				continue;
			}

			string preMatch = originalDescription[startIndex .. patternMatches.Index];
			var replacement = string.Format(CultureInfo.InvariantCulture, replacementFormat, args.ToArray());

			strBuilder.Append(preMatch);
			strBuilder.Append(replacement);

			// Moving past the match means later patterns cannot match text before it or inside it.
			startIndex = patternMatches.Index + patternMatches.Length;
		}
		
		if (startIndex < originalDescription.Length)
		{
			strBuilder.Append(originalDescription[startIndex ..]);
		}

		return strBuilder.ToString();
	}

	private record StringPattern(string MatchString) : IMatchablePattern
	{
		public MatchResult Match(string input, int startIndex)
		{
			// IndexOf with a string and no comparison argument uses a culture-sensitive
			// comparison.
			int index = input.IndexOf(MatchString, startIndex);
			if (index < 0)
			{
				return new MatchResult(false, -1, 0);
			}

			return new MatchResult(true, index, MatchString.Length);
		}

		public override string ToString() => $"[Pattern: \"{MatchString}\"]";
	}

	private record RegexPattern(Regex Matcher) : IMatchablePattern
	{
		public MatchResult Match(string input, int startIndex)
		{
			Match match = Matcher.Match(input, startIndex);

			// The caller checks only Success, so the Index and Length of a failed match are never
			// used.
			return new MatchResult(match.Success, match.Index, match.Length);
		}

		public override string ToString() => $"[Pattern: /{Matcher}/]";

	}
}
