/*
 * Packs an offset and a length-plus-one into one 32-bit value, so a string can be sliced without
 * copying it; raw value 0 means the whole string. The decoding methods all read the same layout:
 * the offset comes from the low 16 bits and the length-plus-one from the high 16 bits, and zero in
 * the high half means the tail from the offset. They differ on ranges that overrun the string.
 * GetLength clamps, ApplyTo and WriteTo cut to the tail, GetOffsetAndLength falls back to the
 * whole string, and AssertValid reports an error.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Util;
// ReSharper disable InconsistentNaming

namespace JetBrains.Application.Settings.Storage {
  // This struct has a size of exactly two 16-bit words.
  // Raw value 0 is a sentinel that designates a whole string.
  // The stored length is one greater than the actual length of the substring.
  // If RawLengthPlus1 == 0 then the rest of the string after the offset is included.
  [StructLayout(LayoutKind.Explicit)]
  public struct ContentSubstring {
    [FieldOffset(0)] public readonly short RawOffset;
    [FieldOffset(2)] public readonly short RawLengthPlus1;
    [FieldOffset(0)] public readonly int RawValue;  // This single field MUST be default(int) only if whole string is meant!

    public ContentSubstring(int offset, int length) : this() {
      // Example: offset 3 and length 4 give (5 << 16) | 3 = 0x50003. Offset 0 with length -1
      // yields 0, which reads back as Whole.
      RawValue = (length + 1) << 16 | offset;
    }

    public bool IsWhole {
      get { return RawValue == 0; }
    }

    public static ContentSubstring Whole {
      get { return default(ContentSubstring); }
    }

    [System.Diagnostics.Contracts.Pure]
    public int GetLength(int nTotalLen) {
      int rawvalue = RawValue;
      if (rawvalue == 0) return nTotalLen;
      int offset = rawvalue & 0xffff;
      int rawlen = rawvalue >> 16;
      // With total 10 and raw 0x50003 the offset is 3, rawlen is 5 and the length is 4. With
      // rawlen 0 the length is 10 - 3 = 7. The result is then clamped into 0..nTotalLen.
      int len = rawlen == 0 ? nTotalLen - offset : (rawlen - 1);
      if (len < 0) len = 0;
      if (len > nTotalLen) len = nTotalLen;
      return len;
    }

    [System.Diagnostics.Contracts.Pure]
    public bool GetOffsetAndLength(int nTotalLen, out uint nOffset, out uint nLength) {
      // Unsigned, so >> 16 shifts in zeros. Returns true only for a real substring that fits.
      // Whole-string values and any range past nTotalLen come back as offset 0 and the full length
      // with false: raw 0x50003 against length 6 gives 3 + 4 > 6, so (0, 6, false).
      uint rawvalue = unchecked((uint) RawValue);
      if (rawvalue == 0) {
        nOffset = 0;
        nLength = unchecked((uint) nTotalLen);
        return false;
      }
      nLength = rawvalue >> 16;
      if (nLength == 0) {
        nOffset = rawvalue & 0xffffU;
        if (nOffset > nTotalLen) {
          nOffset = 0;
          nLength = unchecked((uint) nTotalLen);
          return false;
        }
        nLength = unchecked((uint) nTotalLen) - nOffset;
        return true;
      }
      nLength = nLength - 1;
      nOffset = rawvalue & 0xffffU;
      if (nOffset + nLength > nTotalLen) {
        nOffset = 0;
        nLength = unchecked((uint) nTotalLen);
        return false;
      }
      return true;
    }

    [NotNull, System.Diagnostics.Contracts.Pure]
    public String ApplyTo([CanBeNull] String content) {
      if (content == null) return "";
      var n = content.Length;
      if (n == 0) return content;
      int rawvalue = RawValue;
      if (rawvalue == 0) return content;
      var offset = rawvalue & 0xffff;
      if (offset < 0) offset = 0;
      if (offset >= n) return "";
      var len = rawvalue >> 16;
      // Setting len to n + 1 makes len - 1 equal n. The overrun branch then returns
      // Substring(offset), which for "abcdef" at offset 2 is "cdef". At offset 0 the full-length
      // Substring returns all of the text. An explicit length that overruns is likewise cut to the
      // tail instead of failing.
      if (len == 0) len = n + 1;
      if (len < 0) return "";
      if (offset + len - 1 > n) return content.Substring(offset);
      return content.Substring(offset, len - 1);
    }

    /// <summary>
    /// Same decoding and bounds handling as ApplyTo, but it appends the chosen characters to sb.
    /// Null, empty or out-of-range input appends nothing.
    /// </summary>
    [System.Diagnostics.Contracts.Pure]
    public void WriteTo([CanBeNull] String content, [NotNull] StringBuilder sb) {
      if (sb == null) throw new ArgumentNullException("sb");
      if (content == null) return;
      var n = content.Length;
      if (n == 0) return;
      int rawvalue = RawValue;
      if (rawvalue == 0) {
        sb.Append(content);
        return;
      }
      var offset = rawvalue & 0xffff;
      if (offset < 0) offset = 0;
      if (offset >= n) return;
      var len = rawvalue >> 16;
      if (len == 0) len = n + 1;
      if (len < 0) return;
      if (offset + len - 1 > n) {
        sb.Append(content, offset, n - (offset));
        return;
      }
      sb.Append(content, offset, len - 1);
    }

    [System.Diagnostics.Contracts.Pure]
    public override string ToString() {
      return String.Format("({0},{1})", RawOffset, RawLengthPlus1);
    }

    [System.Diagnostics.Contracts.Pure]
    public bool AssertValid(int nTotalLen, OnError onerror) {
      int rawvalue = RawValue;
      if (rawvalue == 0) return true;
      int offset = rawvalue & 0xffff;
      int rawlen = rawvalue >> 16;
      // An offset equal to nTotalLen passes, describing an empty tail. A rawlen of 0 (the tail
      // case) skips the length checks. Otherwise a rawlen below 1 can only arise when the
      // arithmetic shift turned the high half negative. Each failure goes to onerror.Handle before
      // false is returned.
      if (offset < 0 || offset > nTotalLen) {
        Exception e = new InvalidOperationException("The content offset is defined and does not fall within the content string length.");
        onerror.Handle(e);
        return false;
      }
      if (rawlen != 0) {
        if (rawlen < 1) {
          Exception e = new InvalidOperationException("The content length must not be negative.");
          onerror.Handle(e);
          return false;
        }
        if (offset+rawlen-1 > nTotalLen) {
          Exception e = new InvalidOperationException("The content offset and length are defined and their range does not fall within the content.");
          onerror.Handle(e);
          return false;
        }
      }
      return true;
    }

    [System.Diagnostics.Contracts.Pure]
    public char GetFirstChar([CanBeNull] String content) {
      // Only the offset is consulted. An offset at or past the end yields '\0', and a zero-length
      // slice still returns the character at its offset.
      if (string.IsNullOrEmpty(content)) return '\0';
      if (RawValue == 0) return content[0];
      var offset = RawValue & 0xffff;
      if (offset >= 0 && offset < content.Length) return content[offset];
      return '\0';
    }
  }
}
