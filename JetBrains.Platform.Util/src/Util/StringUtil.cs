/*
 * Static helpers for text: dotted qualified names (prefix tests, splitting, joining, trimming by
 * segment), casing and whitespace clean-up, delimited and quoted formatting, macro substitution,
 * random pronounceable names, hex encoding of pointers, bytes and raw UTF-16 data, and newline
 * detection. Most methods work on their arguments alone. The name helpers build on each other:
 * SplitName feeds GetCommon, FullySplitFQName and MakeFQName feed TrimFQFromStart, and
 * QuoteIfNeeded feeds FormatQuoted and ToThreadString. Static state consists of a lazily built
 * macro regex, one Random shared by GenerateRandomName, read-only tables of newline sequences and
 * title-case prepositions, and a pointer-width hex format string.
 */
#region

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using JetBrains.Annotations;

#endregion

namespace JetBrains.Util
{
    public static class StringUtil
    {
        public const char DOT = '.';
        public const char GENERIC_DELIMETER = '`';
        public const char PLUS = '+';
        public const string SDOT = ".";

        /// <summary>
        /// Each UTF-16 char takes two bytes and each byte takes two hex digits, so the UTF-16 hex
        /// helpers use four hex characters per char.
        /// </summary>
        private const int bytesPerUtf16Char = 2;
        private const int hexcharsPerByte = 2;

        /// <summary>
        /// Built on the first SubstituteMacros call and reused afterwards; it is null until then.
        /// </summary>
        private static Regex ourRegexMacro;

        /// <summary>
        /// NEL, LINE SEPARATOR, PARAGRAPH SEPARATOR, CR and LF; the single-character newline tests
        /// below look for any of these.
        /// </summary>
        public static readonly char[] NEW_LINE_CHARACTERS = new[] {'\u0085', '\u2028', '\u2029', '\r', '\n'};
        /// <summary>
        /// "\r\n" is listed before "\r" and "\n" because String.Split uses the earlier separator
        /// when several match at one position. This makes CRLF count as one break instead of
        /// yielding an empty piece between CR and LF.
        /// </summary>
        public static readonly string[] NEW_LINE_STRINGS = new[] {"\r\n", "\u0085", "\u2028", "\u2029", "\r", "\n"};

        /// <summary>
        /// Namespace-aware prefix test: true only when withWhat covers whole leading segments of
        /// what, so "A.B" starts with "A" but "AB" does not. Null on either side gives false, and
        /// an empty prefix gives true.
        /// </summary>
        public static bool StartsWith([CanBeNull] string what, [CanBeNull] string withWhat, StringComparison comparison)
        {
          if (what == null || withWhat == null)
            return false;
          if (withWhat == string.Empty)
            return true;
          if (!what.StartsWith(withWhat, comparison))
            return false;
          if (what.Length == withWhat.Length)
            return true;
          // what is longer than withWhat here, so this index exists; the character right after the
          // matched prefix must be the dot that ends a segment.
          return what[(withWhat.Length)] == StringUtil.DOT;
        }

        /// <summary>
        /// Joins with a dot, but an empty side yields the other side unchanged, so Combine("", "B")
        /// is "B" and not ".B".
        /// </summary>
        [NotNull] public static string Combine([NotNull] string str1, [NotNull] string str2)
        {
          if (string.IsNullOrEmpty(str1))
            return str2;
          if (string.IsNullOrEmpty(str2))
            return str1;
          return str1 + SDOT + str2;
        }

        /// <summary>
        /// Cuts at the first backtick, then keeps the text after the last dot of what remains:
        /// "Ns.List`1" gives "List".
        /// </summary>
        [CanBeNull]
        public static string ShortName([CanBeNull] string name)
        {
            if (name == null)
                return null;
            return name.Split(GENERIC_DELIMETER).First().Split(DOT).Last();
        }

        /// <summary>
        /// Extends partial by one more dotted segment of full: partial "A" with full "A.B.C" gives
        /// "A.B", and an empty partial gives "A". Returns null when partial equals full, is not a
        /// prefix of full, or does not end on a segment boundary. Returns full itself when only one
        /// segment is left.
        /// </summary>
        [CanBeNull]
        public static string NextQualification(string partial, string full)
        {
            if (partial == null || full == null)
                return null;
            if (partial == full)
                return null;
            if (partial == string.Empty)
            {
                int firstDot = full.IndexOf(DOT);
                if (firstDot < 0)
                    return full;
                return full.Substring(0, firstDot);
            }
            if (!full.StartsWith(partial, StringComparison.Ordinal))
                return null;
            // Since partial differs from full and is a prefix of it, full is longer and this index
            // is valid.
            if (full[partial.Length] != DOT)
                return null;
            // The search starts after the boundary dot. For partial "A" and full "A.B.C",
            // searching from index 2 finds the dot at 3, giving "A.B".
            int nextDot = full.IndexOf(DOT, partial.Length + 1);
            if (nextDot < 0)
                return full;
            return full.Substring(0, nextDot);
        }

        /// <summary>
        /// Splits at the last dot: "A.B.C" returns "C" with prefix "A.B". A name without a dot
        /// returns itself with a null prefix.
        /// </summary>
        [CanBeNull]
        public static string SplitName([CanBeNull] string name, out string qualificationPrefix)
        {
            return SplitNameInternal(name, new[] {DOT}, out qualificationPrefix);
        }

        /// <summary>
        /// Shared worker that cuts at the last occurrence of any split character; neither the
        /// prefix nor the returned short name contains that separator. Null input gives null for
        /// both.
        /// </summary>
        [CanBeNull]
        private static string SplitNameInternal([CanBeNull] string name, [NotNull] char[] splitChars, out string qualificationPrefix)
        {
            if (name == null)
            {
                qualificationPrefix = null;
                return null;
            }
            int lastIndexOfAny = name.LastIndexOfAny(splitChars);
            if (lastIndexOfAny == -1)
            {
                qualificationPrefix = null;
                return name;
            }
            qualificationPrefix = name.Substring(0, lastIndexOfAny);
            return name.Substring(lastIndexOfAny + 1);
        }

        /// <summary>
        /// Like SplitName but also treats '+' as a separator, so "N.Outer+Inner" returns "Inner"
        /// with prefix "N.Outer".
        /// </summary>
        [CanBeNull]
        public static string SplitCLRName([CanBeNull] string name, out string qualificationPrefix)
        {
            return SplitNameInternal(name, new[] { DOT, PLUS }, out qualificationPrefix);
        }

        /// <summary>
        /// Returns every dotted segment. The empty name gives an empty array rather than one empty
        /// segment, while inner empty segments from ".." are kept.
        /// </summary>
        [NotNull] public static string[] FullySplitFQName(string fqName)
        {
            if (fqName == string.Empty)
                return EmptyArray<string>.Instance;
            return fqName.Split(DOT);
        }

        /// <summary>
        /// Always returns two elements, the qualifier and the last segment: "A.B.C" gives {"A.B",
        /// "C"} and "C" gives {"C", ""}.
        /// </summary>
        [NotNull] public static string[] SplitFQName(string fqName)
        {
            if (fqName == null)
                throw new ArgumentNullException("fqName");
            int lastDot = fqName.LastIndexOf(DOT);
            if (lastDot >= 0)
                return new[] {fqName.Substring(0, lastDot), fqName.Substring(lastDot + 1)};
            return new[] {fqName, string.Empty};
        }

        /// <summary>
        /// Folds the parts left to right through the two-argument overload, so empty parts are
        /// skipped: {"A", "", "B"} gives "A.B".
        /// </summary>
        [NotNull] public static string MakeFQName(string[] parts)
        {
            string namespaceName = "";
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                namespaceName = MakeFQName(namespaceName, part);
            }
            return namespaceName;
        }

        /// <summary>
        /// An empty namespace returns the class name as is; an empty class name returns the
        /// namespace without a trailing dot.
        /// </summary>
        [NotNull] public static string MakeFQName(string namespaceName, string className)
        {
            if (namespaceName == string.Empty)
                return className;
            return namespaceName + (className == string.Empty ? className : DOT + className);
        }

        [Obsolete("Use 'System.String.Split' overload with parameter 'options'")]
        public static string[] Split(string stringToSplit, string delimChars, bool keepEmpty)
        {
            string[] splitted = stringToSplit.Split(delimChars.ToCharArray());
            if (!keepEmpty)
            {
                // The first pass counts the non-empty pieces to size the result.
                int i = 0;
                const string empty = "";
                foreach (string str in splitted)
                    if (!str.Equals(empty))
                        i++;
                string[] newSplitted = new string[i];
                foreach (string str in splitted)
                    if (!str.Equals(empty))
                        newSplitted[newSplitted.Length - i--] = str;
                splitted = newSplitted;
            }
            return splitted;
        }

        /// <summary>
        /// Keeps only the text before the first CR or LF, marking dropped lines with "...", then
        /// cuts the result to maxLength: "Hello world" with maxLength 8 gives "Hello...", eight
        /// characters.
        /// </summary>
        [NotNull]
        public static string TrimToSingleLineWithMaxLength([NotNull] this string stringToTrim, int maxLength)
        {
            string[] lines = stringToTrim.Split('\r', '\n');
            var firstLine = lines.Length == 1 ? lines[0] : lines[0] + "...";
            // A first line of exactly maxLength is cut as well, so for maxLength of 3 or more the
            // result never exceeds maxLength.
            if (firstLine.Length >= maxLength)
            {
                return firstLine.Substring(0, maxLength - 3) + "...";
            }
            return firstLine;
        }

        /// <summary>
        /// Looks for the longest leading part of qualified2 that equals the trailing segments of
        /// qualified1, dropping the last segment of qualified2 after each failed try. For
        /// qualified1 "X.A.B" and qualified2 "A.B.C", "A.B.C" fails against "X.A.B". "A.B" then
        /// matches the last two segments, so "A.B" is returned with foundIndex 1, the segment index
        /// in qualified1 where the match begins.
        /// </summary>
        [CanBeNull]
        public static string GetCommon([CanBeNull] string qualified1, [CanBeNull] string qualified2, out int foundIndex)
        {
            foundIndex = 0;
            string[] parts1 = FullySplitFQName(qualified1);
            while (!string.IsNullOrEmpty(qualified2))
            {
                string[] parts2 = FullySplitFQName(qualified2);
                // A candidate with more segments than qualified1 cannot be its tail, so it goes
                // straight to shortening.
                if (parts2.Length <= parts1.Length)
                {
                    foundIndex = parts1.Length - parts2.Length;
                    bool fail = false;
                    for (int i = 0; i < parts2.Length; ++i)
                    {
                        string s2 = parts2[i];
                        // Compares segment i of the candidate with the segment at the same
                        // position counted from the end of qualified1.
                        string s1 = parts1[parts1.Length - parts2.Length + i];
                        if (!s2.Equals(s1))
                        {
                            fail = true;
                            break;
                        }
                    }
                    if (!fail)
                        break;
                }
                // Replaces qualified2 with its prefix before the last dot. Once no dot is left
                // this becomes null, the loop ends, and null is returned.
                SplitName(qualified2, out qualified2);
            }
            return qualified2;
        }

        [NotNull]
        private static readonly Random myRandom = new Random();

        /// <summary>
        /// Words that MakeTitle leaves in lower case; the lookup is exact and case-sensitive.
        /// </summary>
        [NotNull]
        private static readonly string[] ourPrepositions = new[]
                                                 {
                                                   "of", "the", "for", "in", "as", "at", "by", "from", "to", "via", "and", "or", "its", "other", "others"
                                                 };

        /// <summary>
        /// Lowers only the first character, using the invariant culture. Returns the same instance
        /// when that character is already lower case or the string is null or empty.
        /// </summary>
        public static string Decapitalize(this string s)
        {
          if (string.IsNullOrEmpty(s))
            return s;
          var lowerFirstChar = char.ToLower(s[0], CultureInfo.InvariantCulture);
          if (s[0] == lowerFirstChar)
            return s;
          return lowerFirstChar + s.Substring(1);
        }

        /// <summary>
        /// Upper-cases only the first character, using the invariant culture. Returns the same
        /// instance when nothing changes.
        /// </summary>
        public static string Capitalize(this string s)
        {
          if (string.IsNullOrEmpty(s))
            return s;
          var upperFirstChar = char.ToUpper(s[0], CultureInfo.InvariantCulture);
          if (s[0] == upperFirstChar)
            return s;
          return upperFirstChar + s.Substring(1);
        }

        //Hack for 'from.EndsWith(what, StringComparison.Ordinal)' 
        [CanBeNull]
        public static string TrimFromEnd([NotNull] this string from, [NotNull] string what)
        {
            return TrimFromEnd(from, what, StringComparison.Ordinal);
        }

        /// <summary>
        /// Removes one occurrence of what from the end when present: "File.cs" minus ".cs" gives
        /// "File". Empty or null arguments return from unchanged.
        /// </summary>
        [Pure, CanBeNull, ContractAnnotation("from:null => null")]
        public static string TrimFromEnd([CanBeNull] this string from, [CanBeNull] string what, StringComparison comparison)
        {
            if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(what))
                return from;
            if (!from.EndsWith(what, comparison))
                return from;
            return from.Substring(0, from.Length - what.Length);
        }

        [Pure, CanBeNull, ContractAnnotation("from:null => null")]
        public static string TrimFromStart([CanBeNull] this string from, [CanBeNull] string what)
        {
            return TrimFromStart(from, what, StringComparison.Ordinal);
        }

        /// <summary>
        /// Removes a single leading occurrence of what, comparing with the given comparison.
        /// </summary>
        [Pure, CanBeNull, ContractAnnotation("from:null => null")]
        public static string TrimFromStart([CanBeNull] this string from, [CanBeNull] string what, StringComparison comparison)
        {
            if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(what))
                return from;
            if (!from.StartsWith(what, comparison))
                return from;
            return from.Substring(what.Length);
        }

        /// <summary>
        /// Strips what as a prefix made of whole dotted segments. For from "A.B.C", what "A.B"
        /// gives "C". "A.BX.C" stays unchanged because "BX" does not equal "B".
        /// </summary>
        [Pure, CanBeNull, ContractAnnotation("from:null => null")]
        public static string TrimFQFromStart([CanBeNull] string from, [CanBeNull] string what, StringComparison comparison)
        {
            if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(what))
                return from;
            string[] fromParts = FullySplitFQName(from);
            string[] whatParts = FullySplitFQName(what);
            string result = "";
            for (int i = 0; i < fromParts.Length; i++)
            {
                string fromPart = fromParts[i];
                if (i < whatParts.Length && !fromPart.Equals(whatParts[i], comparison))
                    return from;
                // Segments beyond the prefix are rejoined with dots; because result starts empty,
                // MakeFQName returns the first such segment alone.
                if (i >= whatParts.Length)
                    result = MakeFQName(result, fromPart);
            }
            return result;
        }

        /// <summary>
        /// Strips one pair of enclosing double quotes: "\"x\"" gives "x" and "\"\"" gives "". Other
        /// strings, including a lone quote, come back as they are.
        /// </summary>
        [CanBeNull]
        public static string Unquote([CanBeNull] string s)
        {
            if (s.Length >= 2 &&
                s[0] == '\"' &&
                s[(s.Length - 1)] == '\"')
                return s.Substring(1, (s.Length - 2));
            return s;
        }

        public static string Escape(string s)
        {
          // Backslashes are doubled first; doing it later would double the backslashes just added
          // in front of quotes.
          return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("'", "\\'");
        }

        /// <summary>
        ///   Makes <paramref name = "text" /> in the Title Case. That is if text contains more than one word, each but first word will be capitalized.
        /// </summary>
        /// <param name = "text">Text to be converted to the Title case.</param>
        /// <returns>Text in the Title case.</returns>
        [CanBeNull]
        public static string MakeTitle([NotNull] string text)
        {
          if (text == null)
            throw new ArgumentNullException("text");
          // Every whitespace character that occurs in the text becomes a split separator, so tabs
          // and newlines separate words too.
          var separators = new List<char>();
          foreach (var ch in text)
          {
            if (char.IsWhiteSpace(ch))
              separators.Add(ch);
          }

          // Adjacent whitespace produces empty words; they survive and become extra spaces after
          // the join.
          var words = text.Split(separators.ToArray());
          for (int i = 0; i < words.Length; i++)
          {
            var word = words[i];

            if (word.StartsWith("\"") && word.EndsWith("\""))
              continue;

            if (word.StartsWith("'") && word.EndsWith("'"))
              continue;

            // The first word is handled like any other, so a leading "of" stays lower case.
            if (Array.IndexOf(ourPrepositions, word) != -1)
              continue;

            words[i] = word.Capitalize();
          }

          // All original separators come back as single spaces, so "a\tb" turns into "A B".
          return string.Join(" ", words);
        }

        /// <summary>
        /// Upper-cases the first character and every character directly after whitespace, using the
        /// invariant culture, and leaves all others as they are: "hELLO wORLD" becomes "HELLO
        /// WORLD".
        /// </summary>
        [CanBeNull]
        public static string CapitalizeWords([CanBeNull] string s)
        {
          char[] capitalized = s.ToCharArray();
          int length = capitalized.Length;
          if (length == 0)
            return s;
          capitalized[0] = char.ToUpper(capitalized[0], CultureInfo.InvariantCulture);
          for (int characterIndex = 1; characterIndex < length; characterIndex++)
          {
            if (char.IsWhiteSpace(capitalized[characterIndex - 1]))
              capitalized[characterIndex] = char.ToUpper(capitalized[characterIndex], CultureInfo.InvariantCulture);
          }
          return new string(capitalized);
        }

        /// <summary>
        /// Drops every whitespace character, not only spaces: "a b\tc" gives "abc".
        /// </summary>
        [CanBeNull]
        public static string CutSpaces([CanBeNull] string s)
        {
            if (s == null)
                return null;
            StringBuilder sb = new StringBuilder();
            CutSpaces(s, sb);
            return sb.ToString();
        }

        /// <summary>
        /// Appends to the caller's builder without clearing it, so the output follows any existing
        /// content.
        /// </summary>
        public static void CutSpaces([NotNull] string s, [NotNull] StringBuilder sb)
        {
            foreach (char ch in s)
                if (!char.IsWhiteSpace(ch))
                    sb.Append(ch);
        }



        /// <summary>
        /// Replaces each tab with spaces up to the next tab stop; startOffset is the column where s
        /// begins. With startOffset 0 and tabsize 4, "ab\tc" gets two spaces, since the column is 2
        /// and 4 - 2 % 4 = 2.
        /// </summary>
        [CanBeNull]
        public static string ExpandTabs([NotNull] string s, int startOffset, uint tabsize)
        {
          var sb = new StringBuilder();
          for (var i = 0; i < s.Length; i++)
          {
            var ch = s[i];
            if (ch == '\t')
              sb.Append(' ', (int)(tabsize - ((startOffset + sb.Length) % tabsize)));
            else
              sb.Append(ch);
          }
          return sb.ToString();
        }

        public static int Count([CanBeNull] string s, char ch)
        {
            if (s == null)
                return 0;
            int count = 0;

            foreach (char c in s)
                if (c == ch)
                    count++;
            return count;
        }

        /// <summary>
        /// Joined with commas and no spaces; a null or empty array gives "".
        /// </summary>
        public static string StringArrayText([CanBeNull] string[] array)
        {
            if (array == null || array.Length == 0)
                return string.Empty;
            return string.Join(",", array);
        }

        /// <summary>
        /// Turns every whitespace character into a space and collapses runs to a single space: "a
        /// \t\nb" becomes "a b". Leading and trailing whitespace shrinks to one space but is not
        /// trimmed.
        /// </summary>
        [NotNull]
        public static string NormalizeWhiteSpace([NotNull] string s)
        {
            StringBuilder sb = new StringBuilder(s);
            for (int i = 0; i < sb.Length; i++)
            {
                if (Char.IsWhiteSpace(sb[i]))
                {
                    // A whitespace character right after a space is removed. i is stepped back so
                    // the character that slid into position i is examined next.
                    if (i > 0 && sb[i - 1] == ' ')
                    {
                        sb.Remove(i, 1);
                        i--;
                    }
                    else
                        sb[i] = ' ';
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the text before the first delim together with its range. Without a delimiter the
        /// range is TextRange.InvalidRange and the result is empty. With the delimiter at 0, the
        /// range is built from offset 0 alone.
        /// </summary>
        [NotNull] public static string GetPrefix(string text, char delim, out TextRange prefixRange)
        {
            int delimPos = text.IndexOf(delim);
            if (delimPos < 0)
            {
                prefixRange = TextRange.InvalidRange;
                return string.Empty;
            }
            if (delimPos == 0)
            {
                prefixRange = new TextRange(0);
                return string.Empty;
            }
            prefixRange = new TextRange(0, delimPos);
            return text.Substring(0, delimPos);
        }

        /// <summary>
        /// Returns the text after the first delim, so "a.b.c" with '.' gives "b.c". Without a
        /// delimiter, the whole text and its full range are returned.
        /// </summary>
        [NotNull] public static string GetSuffix(string text, char delim, out TextRange suffixRange)
        {
            int delimPos = text.IndexOf(delim);
            int length = text.Length;
            if (delimPos < 0)
            {
                suffixRange = new TextRange(0, length);
                return text;
            }
            if (delimPos == (length - 1))
            {
                suffixRange = new TextRange(delimPos + 1);
                return string.Empty;
            }
            suffixRange = new TextRange(delimPos + 1, length);
            return text.Substring(delimPos + 1);
        }

        /// <summary>
        /// Ordinal, case-insensitive comparison; two nulls are equal.
        /// </summary>
        public static bool EqIgnoreCase(string s1, string s2)
        {
            return String.Equals(s1, s2, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Yields "a", "ab", "abc" for "abc" and nothing for the empty string. Runs lazily, so s is
        /// read only when enumeration starts.
        /// </summary>
        [NotNull] public static IEnumerable<string> EnumeratePrefixes(string s)
        {
            for (int i = 1; i <= s.Length; i++)
                yield return s.Substring(0, i);
        }

        /// <summary>
        /// Replaces every "$(name)" in sample with macros[name]. The name is any run of characters
        /// other than ')', including the empty name in "$()". For macros {X: "1"}, "a$(X)b" gives
        /// "a1b".
        /// </summary>
        [NotNull]
        public static string SubstituteMacros([NotNull] IDictionary<string, string> macros, [NotNull] string sample)
        {
            if (macros == null)
            {
                throw new ArgumentNullException("macros");
            }
            if (sample == null)
            {
                throw new ArgumentNullException("sample");
            }
            if (ourRegexMacro == null)
            {
                ourRegexMacro = new Regex(@"\$\((?<MacroName>[^)]*)\)", RegexOptions.Compiled);
            }
            var matches = ourRegexMacro.Matches(sample);
            if (matches.Count == 0)
            {
                return sample;
            }
            var result = new StringBuilder();
            var index = 0;
            foreach (Match match in matches)
            {
                var name = match.Groups["MacroName"].Value;
                // A null lookup result counts as undefined, so a macro that maps to null also
                // throws.
                var replacement = CollectionUtil.TryGetValue(macros, name);
                if (replacement == null)
                {
                    throw new InvalidOperationException(string.Format("Undefined macro “$({0})” in sample “{1}”.", name, sample));
                }
                // Copies the literal text between the previous match and this one before adding
                // the replacement.
                if (match.Index > index)
                {
                    result.Append(sample, index, match.Index - index);
                }
                index = match.Index + match.Length;
                result.Append(replacement);
            }
            // Copies the text after the last match.
            if (index < sample.Length)
            {
                result.Append(sample, index, sample.Length - index);
            }
            return result.ToString();
        }

        /// <summary>
        /// Produces a seven-letter name from the shared Random.
        /// </summary>
        public static string GenerateRandomName()
        {
            return StringUtil.GenerateRandomName(7);
        }

        public static string GenerateRandomName(int length)
        {
            return StringUtil.GenerateRandomName(length, myRandom);
        }

        /// <summary>
        /// Builds a pronounceable name that alternates consonants at even positions with vowels at
        /// odd positions and upper-cases the first letter. Length 5 gives the shape
        /// consonant-vowel-consonant-vowel-consonant. The letters come from rand, so a seeded
        /// Random gives repeatable names.
        /// </summary>
        [NotNull]
        public static string GenerateRandomName(int length, [NotNull] Random rand)
        {
            if (rand == null)
            {
                throw new ArgumentNullException("rand");
            }
            if (length <= 0)
            {
                throw new ArgumentOutOfRangeException("length", length, "The length must be positive.");
            }
            var result = new StringBuilder();
            for (var i = 0; i < length; ++i)
            {
                var step = i % 2 != 0 ? "aeiouy" : "bcdfghjklmnpqrstvwxz";
                var ch = step[rand.Next(step.Length)];
                if (i == 0)
                {
                    ch = char.ToUpperInvariant(ch);
                }
                result.Append(ch);
            }
            return result.ToString();
        }

        /// <summary>
        /// Uses delimiter to concatenate the strings from enumerable.
        /// </summary>
        /// <typeparam name="T">The type of enumeration items.</typeparam>
        /// <param name="builder">The string builder.</param>
        /// <param name="enumerable">The source of strings to concatenate.</param>
        /// <param name="presenter">Converts items to string.</param>
        /// <param name="delimiter">The string to put in between the concatenated strings.</param>
        /// <returns>The string builder provided as a parameter.</returns>
        [NotNull]
        public static StringBuilder AppendDelimited<T>(
          [NotNull] this StringBuilder builder,
          [NotNull] IEnumerable<T> enumerable,
          [NotNull] Func<T, string> presenter,
          [NotNull] string delimiter)
        {
            // The delimiter goes only between items; an empty sequence leaves the builder
            // untouched.
            var first = true;
            foreach (var item in enumerable)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    builder.Append(delimiter);
                }
                builder.Append(presenter(item));
            }
            return builder;
        }

        /// <summary>
        /// Uses delimiter to concatenate the strings from enumerable.
        /// </summary>
        /// <param name="builder">The string builder.</param>
        /// <param name="enumerable">The source of strings to concatenate.</param>
        /// <param name="delimiter">The string to put in between the concatenated strings.</param>
        /// <returns>The string builder provided as a parameter.</returns>
        [NotNull]
        public static StringBuilder AppendDelimited(
          [NotNull] this StringBuilder builder,
          [NotNull] IEnumerable<string> enumerable,
          [NotNull] string delimiter)
        {
            // As in the generic overload, items are appended as they are, with the delimiter only
            // between them.
            var first = true;
            foreach (var item in enumerable)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    builder.Append(delimiter);
                }
                builder.Append(item);
            }
            return builder;
        }

        /// <summary>
        /// Replaces chars in a string.
        /// </summary>
        /// <param name="s">The original string.</param>
        /// <param name="replacer">The func that defines the replacements. Should not return null.</param>
        /// <returns>A new string instance with all chars replaced as defined by the <c>replacer</c>.</returns>
        [NotNull]
        public static string Replace(
          [NotNull] this string s,
          [NotNull] Func<char, char> replacer)
        {
            // The output has the same length as s, so the builder is pre-sized to it.
            var builder = new StringBuilder(s.Length);
            foreach (var ch in s)
            {
                builder.Append(replacer(ch));
            }
            return builder.ToString();
        }

        [Pure, ContractAnnotation("null=>true")]
        public static bool IsEmpty([CanBeNull] this string s)
        {
            return string.IsNullOrEmpty(s);
        }

        [Pure, ContractAnnotation("null=>true")]
        public static bool IsEmpty([CanBeNull] this StringBuilder builder)
        {
            // Null and zero-length builders both count as empty.
            return builder == null || builder.Length == 0;
        }

        /// <summary>
        /// Formats as name:id, passing each part through QuoteIfNeeded: "“Worker 1”:12" for a
        /// thread named "Worker 1". An unnamed thread shows "&lt;NULL&gt;" as its name.
        /// </summary>
        [NotNull, Pure]
        public static string ToThreadString([CanBeNull] this Thread thread)
        {
            if (thread == null)
            {
                return "<NULL>";
            }
            return FormatQuoted("{0}:{1}", thread.Name, thread.ManagedThreadId);
        }

        /// <summary>
        /// The format filled with the arguments, as <see cref="string.Format(string,object[])"/> does.
        /// </summary>
        [NotNull, StringFormatMethod("format")]
        public static string Fmt([NotNull] this string format, [NotNull] params object[] args)
        {
            if (format == null)
            {
                throw new ArgumentNullException("format");
            }
            return string.Format(format, args);
        }

        /// <summary>
        /// Like Fmt, but each argument is first turned into a string and quoted when needed; null
        /// arguments print as "&lt;NULL&gt;".
        /// </summary>
        [NotNull, StringFormatMethod("format")]
        public static string FormatQuoted([NotNull] this string format, [NotNull] params object[] args)
        {
            if (format == null)
            {
                throw new ArgumentNullException("format");
            }
            if (args == null)
            {
                throw new ArgumentNullException("args");
            }
            // The args array is overwritten in place, so an array passed explicitly by the caller
            // holds the quoted strings afterwards.
            for (var i = 0; i < args.Length; ++i)
            {
                if (args[i] == null)
                {
                    args[i] = "<NULL>";
                }
                else
                {
                    var str = args[i] is string ? (string)args[i] : args[i].ToString();
                    args[i] = QuoteIfNeeded(str);
                }
            }
            return string.Format(format, args);
        }

        /// <summary>
        /// Wraps in curly quotes only when the string is empty or contains a plain space: "a b"
        /// becomes "“a b”", "ab" stays, and "" becomes "“”". Text already enclosed in curly quotes
        /// is not wrapped again. Tabs do not count as spaces here.
        /// </summary>
        [Pure, NotNull]
        public static string QuoteIfNeeded([CanBeNull] this string s)
        {
            if (s == null) { return "<NULL>"; }
            if (s.Length != 0 && !s.Contains(' ')) { return s; }
            if (s.Length > 0 && s[0] == '“' && s[s.Length - 1] == '”') { return s; }
            return '“' + s + '”';
        }

        /// <summary>
        /// Copies characters that fall in the accepted ranges and writes every other one as a
        /// hexadecimal character reference with four uppercase digits. U+0001 becomes
        /// "&amp;#x0001;" and U+FFFE becomes "&amp;#xFFFE;".
        /// </summary>
        public static string EncodeStringForSgml(string s)
        {
          StringBuilder sb = new StringBuilder();
          foreach (char c in s)
          {
            int i = c;
            if (i == 9 || i == 10 || i == 13 ||
                32 <= i && i <= 0xFDDF ||
                0x1FFFE <= i && i <= 0x1FFFF ||
                0x2FFFE <= i && i <= 0x2FFFF ||
                0x3FFFE <= i && i <= 0x3FFFF ||
                0x4FFFE <= i && i <= 0x4FFFF ||
                0x5FFFE <= i && i <= 0x5FFFF ||
                0x6FFFE <= i && i <= 0x6FFFF ||
                0x7FFFE <= i && i <= 0x7FFFF ||
                0x8FFFE <= i && i <= 0x8FFFF ||
                0x9FFFE <= i && i <= 0x9FFFF ||
                0xAFFFE <= i && i <= 0xAFFFF ||
                0xBFFFE <= i && i <= 0xBFFFF ||
                0xCFFFE <= i && i <= 0xCFFFF ||
                0xDFFFE <= i && i <= 0xDFFFF ||
                0xEFFFE <= i && i <= 0xEFFFF ||
                0xFFFFE <= i && i <= 0xFFFFF ||
                0x10FFFE <= i && i <= 0x10FFFF)
              sb.Append(c);
            else
            {
              sb.Append("&#x");
              // Writes the high byte, then the low byte, two digits each, giving four digits for
              // any char.
              sb.AppendFormat("{0:X2}", (i>>8) & 0xFF);
              sb.AppendFormat("{0:X2}", i & 0xFF);
              sb.Append(";");
            }
          }
          return sb.ToString();
        }

        /// <summary>
        /// Returns null when ToString yields the full type name, which is what the inherited
        /// object.ToString produces, so the default text is filtered out.
        /// </summary>
        [CanBeNull]
        public static string ToStringIfNonDefault([CanBeNull] this object o)
        {
            if (o == null)
                return null;
            string toString = o.ToString();
            if (toString == o.GetType().FullName)
                return null;
            return toString;
        }

        /// <summary>
        /// Replaces the middle of the string with "«n-MORE-CHARS»", where n is the number of characters missing.
        /// </summary>
        /// <param name="text">The text to shrink.</param>
        /// <param name="nMaxLen">Desired maximum length. Can go shorter when the replacement does go shorter. Supports lengths shorter than 4.</param>
        /// <returns>String shorter than or equal to <paramref name="nMaxLen"/>.</returns>
        [NotNull, Pure]
        public static string DropMiddleIfLong([NotNull] string text, int nMaxLen)
        {
            if (text == null)
            {
                throw new ArgumentNullException("text");
            }
            if (nMaxLen < 0)
            {
                throw new ArgumentOutOfRangeException("nMaxLen", nMaxLen, "Length must be nonnegative.");
            }
            // Only strictly shorter text passes through unchanged; text of exactly nMaxLen is
            // shortened too.
            if (text.Length < nMaxLen)
            {
                return text;
            }
            if (nMaxLen == 0)
            {
                return "";
            }
            // Lengths 1 and 2 cannot hold a marker, so only the start of the text is kept.
            if (nMaxLen < 3)
            {
                return text.Substring(0, nMaxLen);
            }
            // Builds the middle marker: "«…»" (three characters) when nMaxLen is below 16,
            // otherwise one that carries a number.
            Func<int, string> f = n => (nMaxLen < 16) ? "«…»" : string.Format("«{0}-MORE-CHARS»", n);
            // Each kept end gets half of what the marker leaves. For nMaxLen 20, "«20-MORE-CHARS»"
            // is 15 characters, so beginLen is 2. The inserted marker then reads
            // "«16-MORE-CHARS»", and the result is 19 characters. For nMaxLen 10, beginLen is (10
            // - 3) / 2 = 3, and the result is 9 characters.
            var beginLen = (nMaxLen - f(nMaxLen).Length) / 2;
            return text.Substring(0, beginLen) + f(nMaxLen - beginLen - beginLen) + text.Substring(text.Length - beginLen);
        }

        /// <summary>
        /// Gives the same result as string.Join over the sequence, built with one builder; an empty
        /// sequence gives "".
        /// </summary>
        [NotNull]
        public static string Join([NotNull] this IEnumerable<string> strings, [NotNull] string separator)
        {
            var result = new StringBuilder();
            var notFirst = false;
            foreach (var str in strings)
            {
                if (notFirst)
                {
                    result.Append(separator);
                }
                else
                {
                    notFirst = true;
                }
                result.Append(str);
            }
            return result.ToString();
        }

        /// <summary>
        /// "X16" in a 64-bit process and "X8" in a 32-bit one, so pointers print zero-padded to
        /// their full width.
        /// </summary>
        public static readonly string HexDigitsformatString = string.Format("X{0}", IntPtr.Size * 2);

        [NotNull, Pure]
        public static string ToHexString(this IntPtr intptr)
        {
            // For example, 0x1A prints as "000000000000001A" in a 64-bit process.
            return unchecked((ulong)intptr).ToString(HexDigitsformatString);
        }

        [NotNull, Pure]
        public static unsafe string ToHexString(void* intptr)
        {
            return unchecked((ulong)intptr).ToString(HexDigitsformatString);
        }

        [NotNull, Pure]
        public static string ToHexString(this UIntPtr uintptr)
        {
            return unchecked((ulong)uintptr).ToString(HexDigitsformatString);
        }

        /// <summary>
        /// Two uppercase digits per byte: {0x0A, 0xFF} gives "0AFF".
        /// </summary>
        [NotNull, Pure]
        public static string ToHexString([NotNull] byte[] buf)
        {
            if (buf == null)
            {
                throw new ArgumentNullException("buf");
            }
            var builder = new StringBuilder();
            foreach (var item in buf)
            {
                builder.Append(item.ToString("X2"));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Dumps the string's raw in-memory UTF-16 bytes as hex, four digits per char, high nibble
        /// first within each byte. Byte order is the machine's, so on little-endian hardware "A"
        /// (U+0041) gives "4100". FromUtf16HexString reverses this.
        /// </summary>
        [NotNull, Pure]
        public static unsafe string ToUtf16HexString([NotNull] string s)
        {
            if (s == null)
            {
                throw new ArgumentNullException("s");
            }
            if (s.Length == 0)
            {
                return "";
            }
            // The output length is chars × 2 bytes × 2 digits.
            var chars = new char[s.Length * bytesPerUtf16Char * hexcharsPerByte];
            fixed (char* str = s)
            {
                // Viewing the pinned chars as bytes gives each char's two bytes in memory order.
                var source = (byte*)str;
                for (int i = 0, j = 0; i < s.Length * bytesPerUtf16Char; ++i)
                {
                    var value = (byte)((source[i] & 0xF0) >> 4);
                    // Maps 0–9 to '0'–'9' and 10–15 to 'A'–'F'.
                    chars[j++] = unchecked((char)((value < 10) ? (value + '0') : (value - 10 + 'A')));
                    value = (byte)(source[i] & 0x0F);
                    chars[j++] = unchecked((char)((value < 10) ? (value + '0') : (value - 10 + 'A')));
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// Inverse of ToUtf16HexString: trims the input, requires a multiple of four digits, and
        /// writes each digit pair into the next byte of a new char array.
        /// </summary>
        [NotNull, Pure]
        public static unsafe string FromUtf16HexString([NotNull] string hex)
        {
            if (hex == null)
            {
                throw new ArgumentNullException("hex");
            }
            hex = hex.Trim();
            if (hex.Length == 0)
            {
                return "";
            }
            if (hex.Length % (hexcharsPerByte * bytesPerUtf16Char) != 0)
            {
                var ex = new InvalidOperationException(string.Format("The number of characters in a hexadecimal representation of UTF-16 string bytes must be a multiple of {0}.", hexcharsPerByte * bytesPerUtf16Char));
                throw ex;
            }
            // One char per four hex digits: "41004200" gives two chars, "AB" on little-endian
            // hardware.
            var chars = new char[hex.Length / (hexcharsPerByte * bytesPerUtf16Char)];
            // The array is non-empty here, so chars[0] exists to pin.
            fixed (char* str = &chars[0])
            {
                var source = (byte*)str;
                for (int i = 0, j = 0; i < chars.Length * bytesPerUtf16Char; ++i)
                {
                    var c = hex[j++];
                    // Digits and upper-case A–F map to 0–15; lowercase letters and characters
                    // below '0' land outside 0–15 and throw.
                    var value = unchecked((c - '0') < 10 ? (c - '0') : (c - 'A' + 10));
                    if (value < 0 || value > 0xF)
                    {
                        throw new InvalidOperationException(string.Format("Invalid hexadecimal character {0}.", c));
                    }
                    // The new array is zero-filled, so OR-ing in the high nibble and then the low
                    // nibble sets the byte exactly.
                    source[i] |= unchecked((byte)((value & 0xF) << 4));
                    c = hex[j++];
                    value = unchecked((c - '0') < 10 ? (c - '0') : (c - 'A' + 10));
                    if (value < 0 || value > 0xF)
                    {
                        throw new InvalidOperationException(string.Format("Invalid hexadecimal character {0}.", c));
                    }
                    source[i] |= unchecked((byte)(value & 0xF));
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// Pads with leading zeros to the digit count of maxvalue: 7 with maxvalue 100 gives "007",
        /// since floor(log10 100) + 1 = 3. Values at or above maxvalue print without padding.
        /// </summary>
        [NotNull, Pure]
        public static string ToStringWithLeading(this int value, int maxvalue, CultureInfo culture)
        {
            if (value >= maxvalue)
            {
                return value.ToString(culture);
            }
            int length = (int)Math.Floor(Math.Log(maxvalue, 10d)) + 1;
            return value.ToString(string.Format("D{0}", length), culture);
        }

        /// <summary>
        /// Formats into sb, then adds the line terminator that StringBuilder.AppendLine writes, and
        /// returns sb for chaining. The overloads below do the same for one, two and three
        /// arguments.
        /// </summary>
        [NotNull, StringFormatMethod("format")] public static StringBuilder AppendLine([NotNull] this StringBuilder sb, [NotNull] string format, [NotNull] params object[] args)
        {
            if (sb == null)
            {
                throw new ArgumentNullException("sb");
            }
            sb.AppendFormat(format, args);
            sb.AppendLine();
            return sb;
        }

        [NotNull, StringFormatMethod("format")] public static StringBuilder AppendLine([NotNull] this StringBuilder sb, [NotNull] string format, object argA)
        {
            if (sb == null)
            {
                throw new ArgumentNullException("sb");
            }
            sb.AppendFormat(format, argA);
            sb.AppendLine();
            return sb;
        }

        [NotNull, StringFormatMethod("format")] public static StringBuilder AppendLine([NotNull] this StringBuilder sb, [NotNull] string format, object argA, object argB)
        {
            if (sb == null)
            {
                throw new ArgumentNullException("sb");
            }
            sb.AppendFormat(format, argA, argB);
            sb.AppendLine();
            return sb;
        }

        [NotNull, StringFormatMethod("format")] public static StringBuilder AppendLine([NotNull] this StringBuilder sb, [NotNull] string format, object argA, object argB, object argC)
        {
            if (sb == null)
            {
                throw new ArgumentNullException("sb");
            }
            sb.AppendFormat(format, argA, argB, argC);
            sb.AppendLine();
            return sb;
        }

        /// <summary>
        /// Replaces repeatedly until the text stops changing, so replacements that form new
        /// occurrences are handled too. Replacing "ab" with "b" in "aaab" goes "aab", "ab", "b".
        /// </summary>
        [NotNull] public static string FullReplace([NotNull] this string input, [NotNull] string oldValue, [NotNull] string newValue)
        {
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }
            if (oldValue == null)
            {
                throw new ArgumentNullException("oldValue");
            }
            if (newValue == null)
            {
                throw new ArgumentNullException("newValue");
            }
            while (true)
            {
                var result = input.Replace(oldValue, newValue);
                // String equality here compares values, so the loop ends on the first pass that
                // changes nothing.
                if (result == input)
                {
                    break;
                }
                input = result;
            }
            return input;
        }

        /// <summary>
        /// Splits into maximal runs of letters and digits and drops everything else: "foo-bar 42"
        /// gives {"foo", "bar", "42"}. Null or empty text gives an empty array.
        /// </summary>
        [NotNull] public static string[] SplitByWords([CanBeNull] this string text)
        {
            var result = new List<string>();
            if (!string.IsNullOrEmpty(text))
            {
                var wordBuilder = new StringBuilder();
                foreach (var ch in text)
                {
                    if (char.IsLetterOrDigit(ch))
                    {
                        wordBuilder.Append(ch);
                        continue;
                    }
                    if (wordBuilder.Length > 0)
                    {
                        result.Add(wordBuilder.ToString());
                        // Setting Length to 0 clears the builder so it can be reused for the next
                        // word.
                        wordBuilder.Length = 0;
                    }
                }
                if (wordBuilder.Length > 0)
                {
                    result.Add(wordBuilder.ToString());
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Inserts at index 0 and returns the same builder.
        /// </summary>
        [NotNull] public static StringBuilder Prepend([NotNull] this StringBuilder builder, char @char)
        {
            return builder.Insert(0, @char);
        }

        [NotNull] public static StringBuilder Prepend([NotNull] this StringBuilder builder, string text)
        {
            return builder.Insert(0, text);
        }

        /// <summary>
        /// Prefixes the count and pluralises the last word of phrase unless n is 1 or -1, so zero
        /// also gets the plural. The plural form comes from NounUtil.GetPlural.
        /// </summary>
        [NotNull] public static string Times(this int n, [NotNull] string phrase)
        {
            if (phrase == null)
            {
                throw new ArgumentNullException("phrase");
            }

            if (n != 1 && n != -1)
            {
                string[] words = phrase.SplitByWords();
                if (words.Length > 0)
                {
                    string noun = words.Last();
                    // Only non-word characters follow the last word, so its last occurrence is the
                    // word itself and the text around it is kept.
                    int index = phrase.LastIndexOf(noun);

                    phrase = phrase.Substring(0, index) + NounUtil.GetPlural(noun) + phrase.Substring(index + noun.Length);
                }
            }
            return string.Format("{0} {1}", n, phrase);
        }

        public static bool IsWhitespace(this string s)
        {
          // True for the empty string as well, since All over no characters is true.
          return s.All(char.IsWhiteSpace);
        }

        public static char Last(this string s)
        {
          // '\0' stands in for the last character of an empty string.
          return s.Length == 0 ? '\0' : s[s.Length - 1];
        }

        public static bool IsNewLine(this string s)
        {
          // True only for a single line break: "\r\n" or one character from NEW_LINE_CHARACTERS.
          return (string.Equals(s, "\r\n", StringComparison.Ordinal) || s.Length == 1 && NEW_LINE_CHARACTERS.Contains(s[0]));
        }

        public static bool ContainsNewLine(this string s)
        {
          return s.IndexOfAny(NEW_LINE_CHARACTERS) != -1;
        }

        public static bool EndsWithNewLine(this string s)
        {
          return s.Length > 0 && NEW_LINE_CHARACTERS.Contains(s[s.Length - 1]);
        }

        public static bool StartsWithNewLine(this string s)
        {
          return s.Length > 0 && NEW_LINE_CHARACTERS.Contains(s[0]);
        }

        public static string[] SplitByNewLine(this string s, int count = int.MaxValue, StringSplitOptions options = StringSplitOptions.None)
        {
          // count and options are passed to String.Split; with the default None, adjacent breaks
          // yield empty lines.
          return s.Split(NEW_LINE_STRINGS, count, options);
        }

        public static string Multiply(this string source, int multiplier)
        {
          // Concatenates multiplier copies of source; a multiplier of 0 gives "".
          StringBuilder sb = new StringBuilder(multiplier * source.Length);
          for (int i = 0; i < multiplier; i++)
            sb.Append(source);

          return sb.ToString();
        }

        /// <summary>
        /// Rewrites a name into upper camel case in four passes. Long acronyms before a word are
        /// folded, then trailing acronyms are folded, every word start is upper-cased, and finally
        /// everything but letters and digits is dropped. "XMLParser" becomes "XmlParser" and
        /// "my_name" becomes "MyName".
        /// </summary>
        [NotNull] public static string MakeUpperCamelCaseName([NotNull] string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            // One builder is shared by the match callbacks and the final pass, and each clears it
            // before use.
            var sb = new StringBuilder();

            // Matches four or more capitals followed by a lower-case letter. The last capital
            // starts the next word, so it and the lower-case letter are kept while the capitals
            // between the first and the last are lowered. "XMLPa" becomes "XmlPa".
            name = Regex.Replace(name, @"\p{Lu}{4,}\p{Ll}", match => 
            {
                sb.Length = 0;
                var value = match.Value;
                sb.Append(value[0]);
                // The loop stops two characters before the end so the final capital and the
                // lower-case letter are copied unchanged.
                for (var index = 1; index < value.Length - 2; ++index)
                {
                    sb.Append(char.ToLowerInvariant(value[index]));
                }
                sb.Append(value[value.Length - 2]);
                sb.Append(value[value.Length - 1]);
                return sb.ToString();
            });

            // “LibraryXML” → “LibraryXml”
            name = Regex.Replace(name, @"\p{Lu}{3,}(?!\p{Ll})", match => 
            {
                // The first capital of the run is kept and the rest are lowered.
                sb.Length = 0;
                var value = match.Value;
                sb.Append(value[0]);
                for (var index = 1; index < value.Length; ++index)
                {
                    sb.Append(char.ToLowerInvariant(value[index]));
                }
                return sb.ToString();
            });

            // Ensure upper camel case
            name = Regex.Replace(name, @"(?<![\p{Lu}\p{Ll}\p{Lt}\p{Lm}\p{Lo}\p{Nd}])\p{Ll}", match => char.ToUpperInvariant(match.Value[0]).ToString());

          // The previous pass upper-cased each lower-case letter that has no letter or digit
          // before it, turning "my_name" into "My_Name". This pass removes the separators, giving
          // "MyName".
          sb.Length = 0;
          for (int i = 0; i < name.Length; i++)
          {
            if (char.IsLetterOrDigit(name[i]))
              sb.Append(name[i]);
          }
          // A new string is built only when something was removed.
          if (sb.Length != name.Length)
            name = sb.ToString();
          return name;
        }

        /// <summary>
        /// Hashes from the characters alone: start at 19, then result * 31 + char for each char, so
        /// "ab" gives 19 * 31 + 97 = 686, then 686 * 31 + 98 = 21364. Unlike string.GetHashCode,
        /// the case-sensitive form does not vary between runtimes or processes. Null hashes to 0.
        /// With caseSensistive false, each char is first lowered with the current culture, so "AB"
        /// and "ab" match.
        /// </summary>
        public static int GetPlatformIndependentHashCode([CanBeNull] this string s, bool caseSensistive = true)
        {
          if (s == null)
            return 0;

          int result = 19;
          if (caseSensistive)
          {
            for (int i = 0; i < s.Length; ++i)
              result = result * 31 + s[i];
          }
          else
          {
            for (int i = 0; i < s.Length; ++i)
              result = result * 31 + char.ToLower(s[i]);
          }
          return result;
        }
    }
}
