/*
 * Extension helpers that search and compare IBuffer text one character at a time through its
 * Length and indexer. IndexOfAny and IndexOf scan forward, LastIndexOf scans backward, and
 * CompareBufferText checks a range against a string, optionally ignoring case.
 */
using System;
using System.Globalization;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Text
{
    public static class BufferUtil
    {
        /// <summary>
        /// Returns the first position at or after startIndex whose character is in chars, or -1
        /// when none matches or startIndex is at or beyond Length.
        /// </summary>
        public static int IndexOfAny(this IBuffer buffer, char[] chars, int startIndex = 0)
        {
            var length = buffer.Length;
            for (var i = startIndex; i < length; i++)
            {
                if(Array.IndexOf(chars, buffer[i]) >= 0)
                    return i;
            }

            return -1;
        }

        public static int IndexOf([NotNull] this IBuffer buffer, string pattern, int startIndex = 0)
        {
            var patternLength = pattern.Length;
            // The bound keeps every candidate inside the buffer; an empty pattern matches at
            // startIndex whenever startIndex is at most Length.
            for (var i = startIndex; i <= buffer.Length-patternLength; i++)
            {
                for (var j = 0; j < patternLength; j++)
                {
                    // The goto leaves the inner loop and continues the outer one with the next
                    // start position.
                    if (buffer[i + j] != pattern[j])
                        goto contunue;
                }

                return i;
            contunue: ;
            }

            return -1;
        }

        public static int LastIndexOf([NotNull] this IBuffer buffer, string pattern, int startIndex = int.MaxValue)
        {
            var patternLength = pattern.Length;

            // Tries only starts below startIndex where the pattern still fits: for "abcab" and
            // "ab", the default gives i = 3 and returns 3, while startIndex 3 begins at i = 2 and
            // returns 0.
            for (var i = Math.Min(startIndex - 1, buffer.Length - patternLength); 0 <= i; i--)
            {
                for (var j = 0; j < patternLength; j++)
                {
                    if (buffer[i + j] != pattern[j])
                        goto contunue;
                }

                return i;
            contunue: ;
            }

            return -1;
        }

        public static bool CompareBufferText([NotNull] this IBuffer buffer, TextRange range, [CanBeNull] string str, bool caseSensitive = true)
        {
            if (str == null)
                return false;

            var len = str.Length;
            if (len != range.Length)
                return false;

            var start = range.StartOffset;
            // A range past the buffer end yields false rather than an out-of-bounds read.
            if (start + len > buffer.Length)
                return false;

            for (var i = 0; i < len; i++)
            {
                if (caseSensitive)
                {
                    if (str[i] != buffer[start])
                        return false;
                }
                else
                {
                    if (char.ToLower(str[i], CultureInfo.InvariantCulture) != char.ToLower(buffer[start], CultureInfo.InvariantCulture))
                        return false;
                }

                start++;
            }

            return true;
        }
    }
}
