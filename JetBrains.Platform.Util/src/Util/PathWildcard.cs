/*
 * Matches paths against a pattern parsed once by AntPatternUtil; Matches feeds path segments,
 * split on either slash with empty ones dropped, into a fresh AntPatternState on each call.
 */
using System;

namespace JetBrains.Util
{
    public class PathWildcard
    {
        private readonly Wildcard[] myWildcards;

        public PathWildcard(string pattern, bool caseSensitive)
        {
            myWildcards = AntPatternUtil.ParsePattern(pattern, caseSensitive);
        }

        public bool Matches(string path)
        {
            var state = new AntPatternState(myWildcards);
            AntPatternState.MatchResult matchResult = AntPatternState.MatchResult.NO;

            var segments = path.Split(new string[]{"/", "\\"}, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < segments.Length; i++)
            {
                // A "." segment is skipped unless it is last, so "a/./b" is matched as "a/b".
                if (segments[i] == "." && i < segments.Length - 1)
                {
                    //skipping current directory reference
                    continue;
                }
                state = state.Enter(segments[i], out matchResult);
            }

            // Only the last segment's result counts; an empty path leaves NO, so it returns false.
            return matchResult == AntPatternState.MatchResult.YES;
        }
    }
}
