/*
 * Gives Substring value equality, ordinal ordering and a hash over the characters of its slice of
 * Content. GetSlice works out that slice on each call and turns a null Content into an empty
 * slice.
 */
using System;

namespace JetBrains.Application.Settings.Storage
{
    // Equality, ordering and hashing of substrings: by the characters of the slice, ordinal.
    public partial struct Substring
    {
        private void GetSlice(out int offset, out int length)
        {
            // This makes a substring over null Content equal to, and sort with, any empty
            // substring.
            if (Content == null)
            {
                offset = length = 0;
                return;
            }
            uint nOffset, nLength;
            ContentSubstring.GetOffsetAndLength(Content.Length, out nOffset, out nLength);
            offset = (int) nOffset;
            length = (int) nLength;
        }

        public bool Equals(Substring other)
        {
            int offset, length, otherOffset, otherLength;
            GetSlice(out offset, out length);
            other.GetSlice(out otherOffset, out otherLength);
            // Lengths are compared first; CompareOrdinal runs only for non-empty slices, where
            // Content is not null.
            return length == otherLength && (length == 0 || string.CompareOrdinal(Content, offset, other.Content, otherOffset, length) == 0);
        }

        public int CompareTo(Substring other)
        {
            int offset, length, otherOffset, otherLength;
            GetSlice(out offset, out length);
            other.GetSlice(out otherOffset, out otherLength);
            // Only the common prefix is compared; if it matches, the shorter sorts first: "ab"
            // against "abc" gives 2 - 3 = -1.
            int result = string.CompareOrdinal(Content ?? "", offset, other.Content ?? "", otherOffset, Math.Min(length, otherLength));
            return result != 0 ? result : length - otherLength;
        }

        public override int GetHashCode()
        {
            int offset, length;
            GetSlice(out offset, out length);
            int hash = 0;
            unchecked
            {
                // Equal slices give equal hashes; for "ab" the hash is 97, then 97 * 31 + 98 =
                // 3105, and overflow wraps under unchecked.
                for (int i = 0; i < length; i++)
                    hash = hash * 31 + Content[offset + i];
            }
            return hash;
        }
    }
}
