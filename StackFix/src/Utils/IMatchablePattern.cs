/*
 * Contract for matching a pattern in a string from a start index, returning a MatchResult.
 */
namespace StackFix.Utils
{
    internal interface IMatchablePattern
    {
        MatchResult Match(string input, int startIndex = 0);
    }

    internal record MatchResult(bool Success, int Index, int Length);
}
