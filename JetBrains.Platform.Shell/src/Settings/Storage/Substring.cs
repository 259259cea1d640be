/*
 * Represents a string together with a ContentSubstring range over it. The default range stands for
 * the whole string. FromSubstring checks the range against the string length when the value is
 * created. ToString and equality work on the text the range selects. Comparing with a plain string
 * treats that string as a whole-string Substring.
 */
using System;

using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Application.Settings.Storage
{
    public partial struct Substring : IEquatable<Substring>, IComparable<Substring>
    {
        public readonly string Content;
        public readonly ContentSubstring ContentSubstring;

        /// <summary>
        /// Private, so instances come only from FromString and FromSubstring, which reject null
        /// content.
        /// </summary>
        private Substring(string content, ContentSubstring substring = default(ContentSubstring))
            : this()
        {
            Content = content;
            ContentSubstring = substring;
        }

        public static Substring FromString([NotNull] string s)
        {
            if (s == null) throw new ArgumentNullException("s");

            // Whole-string form: the default range, with no bounds check needed.
            return new Substring(s, default(ContentSubstring));
        }

        public static Substring FromSubstring([NotNull] string s, int offset = 0, int length = -1)
        {
            if (s == null) throw new ArgumentNullException("s");

            int nContentLength = s.Length;
            ContentSubstring substring;
            // Offset 0 with length -1 keeps the default whole-string range. Otherwise -1 means "to
            // the end": for "settings" with offset 2, the range is (2, 6).
            if (offset == 0 && length == -1)
                substring = default(ContentSubstring);
            else
                substring = new ContentSubstring(offset, length == -1 ? nContentLength - offset : length);

            var result = new Substring(s, substring);
            // Throws through OnError.Throw when the range does not fit the content length, so an
            // invalid Substring is never returned.
            result.ContentSubstring.AssertValid(nContentLength, OnError.Throw);
            return result;
        }

        public override string ToString()
        {
            return string.Format("Substring({0})", CommitToString());
        }

        [NotNull]
        private string CommitToString()
        {
            // The selected text is taken from Content by applying the stored range to it.
            return ContentSubstring.ApplyTo(Content);
        }

        public override bool Equals(object other)
        {
            // Delegates to the typed Equals for another Substring. A string is wrapped as a
            // whole-string Substring first, and any other object compares unequal.
            if (other is Substring)
                return Equals((Substring)other);

            return other is string && Equals(FromString((string)other));
        }
    }
}
