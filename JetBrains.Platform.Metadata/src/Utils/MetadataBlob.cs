/*
 * Gives bounds-checked, offset-based read access to a window of an UnmanagedBlock. Each instance
 * keeps the block, a raw byte pointer to its start, a window start and a window length, and every
 * public offset is relative to the window start. Sub-blobs made through the constructors share the
 * same block and only shift or shrink the window, so no bytes are copied. Fixed-width integers are
 * built little-endian byte by byte. Compressed integers, coded type tokens, length-prefixed
 * strings and zero-terminated UTF-8 strings are decoded on top of those byte reads.
 */
using System;
using System.Linq;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Metadata.Utils {
  public sealed class MetadataBlob {
    /// <summary>
    /// Shared zero-length instance with no backing block; IsEmpty is true for it.
    /// </summary>
    public static readonly MetadataBlob Empty = new MetadataBlob();
    private readonly UnmanagedBlock myBuffer;
    /// <summary>
    /// Points at the start of the whole block, not of the window, so reads index it with
    /// myStartOffset + offset.
    /// </summary>
    private readonly unsafe byte* myBuf;
    /// <summary>
    /// Window length in bytes; the upper bound that the bounds checks compare against.
    /// </summary>
    private readonly int myLimit;
    /// <summary>
    /// Byte position of the window within the block.
    /// </summary>
    private readonly int myStartOffset;

    private unsafe MetadataBlob () {
      myBuffer = null;
      myBuf = null;
      myLimit = 0;
      myStartOffset = 0;
    }

    public unsafe MetadataBlob(UnmanagedBlock block) {
      myBuffer = block;
      myBuf = (byte*)block.Pointer.ToPointer();
      myLimit = block.Length;
      myStartOffset = 0;
    }

    public unsafe MetadataBlob(MetadataBlob source) {
      myBuffer = source.myBuffer;
      myBuf = (byte*)myBuffer.Pointer.ToPointer();
      myLimit = source.myLimit;
      myStartOffset = source.myStartOffset;
    }

    /// <summary>
    /// Drops the first start bytes of the source window: a source window at 10 with length 50 and
    /// start 20 gives a window at 30 with length 30.
    /// </summary>
    public unsafe MetadataBlob(MetadataBlob source, int start) {
      myBuffer = source.myBuffer;
      myBuf = (byte*)myBuffer.Pointer.ToPointer();
      myLimit = source.myLimit - start;
      myStartOffset = source.myStartOffset + start;
    }

    /// <summary>
    /// Like the previous constructor, but with an explicit length that is asserted to fit in what
    /// remains of the source window.
    /// </summary>
    public unsafe MetadataBlob(MetadataBlob source, int start, int length) {
      Assertion.Assert(source.myLimit - start >= length, "source.Length - start >= length");

      myBuffer = source.myBuffer;
      myBuf = (byte*)myBuffer.Pointer.ToPointer();
      myLimit = length;
      myStartOffset = source.myStartOffset + start;
    }

    public bool IsEmpty {
      get { return myLimit == 0; }
    }

    internal IntPtr InternalBuffer {
      get { return myBuffer.Pointer; }
    }

    internal UnmanagedBlock InternalUnmanagedBlock {
      get { return myBuffer; }
    }

    public int Length {
      get { return myLimit; }
    }

    internal int InternalStartOffset {
      get { return myStartOffset; }
    }

    public MetadataBlob Clone () {
      return new MetadataBlob(this);
    }

    /// <summary>
    /// Signed reads reinterpret the unsigned bits, so bytes 0xFF 0xFF read as -1.
    /// </summary>
    public Int16 ReadInt16 (int offset) {
      return (Int16)ReadUInt16(offset);
    }

    public SByte ReadSByte (int offset) {
      return (SByte)ReadByte(offset);
    }

    /// <summary>
    /// Checks the offset against the window length, then indexes the block pointer after adding the
    /// window start.
    /// </summary>
    public unsafe byte ReadUInt8 (int offset) {
      if (offset + 1 > myLimit)
        throw new IndexOutOfRangeException();
      return (byte)myBuf[myStartOffset + offset];
    }

    public unsafe UInt16 ReadUInt16 (int offset) {
      if (offset + 2 > myLimit)
        throw new IndexOutOfRangeException();
      // Little-endian: bytes 0x34, 0x12 give 0x1234.
      return (UInt16)(myBuf[myStartOffset + offset] + (myBuf[myStartOffset + offset + 1] << 8));
    }

    public Int32 ReadInt32 (int offset) {
      return (Int32)ReadUInt32(offset);
    }

    public unsafe UInt32 ReadUInt32 (int offset) {
      if (offset + 4 > myLimit)
        throw new IndexOutOfRangeException();
      int real = myStartOffset + offset;
      // Four bytes combined little-endian, so 0x78 0x56 0x34 0x12 gives 0x12345678.
      return myBuf[real] + (UInt32)(myBuf[real + 1] << 8) + (UInt32)(myBuf[real + 2] << 16) +
             (UInt32)(myBuf[real + 3] << 24);
    }

    /// <summary>
    /// Copies count bytes out of unmanaged memory into a new array.
    /// </summary>
    public byte[] ReadBytes (int offset, int count) {
      if (offset + count > myLimit)
        throw new IndexOutOfRangeException();
      var ret = new byte[count];
      System.Runtime.InteropServices.Marshal.Copy(myBuffer.GetPointerToOffset(myStartOffset + offset), ret, 0, count);
      return ret;
    }

    /// <summary>
    /// Overload that discards the consumed byte count.
    /// </summary>
    public string ReadStringUtf8(int offset) {
      int bytesLen;
      return ReadStringUtf8(offset, out bytesLen);
    }

    /// <summary>
    /// Read utf8 string from blob.
    /// </summary>
    /// <param name="offset">Offset</param>
    /// <param name="bytesLen">UTF-8 bytes length.</param>
    public unsafe string ReadStringUtf8 (int offset, out int bytesLen) {
      // Decodes in two passes over the same bytes. The first pass counts the UTF-16 code units
      // needed, so the stack buffer can be sized exactly. The second pass decodes into that
      // buffer. Both passes stop at the first zero byte, including a zero found where a
      // continuation byte is expected.
      int current = myStartOffset + offset;
 
      // Calculate max length of string
      int maxUtf16Len = 0;

      // Exclusive end of the window in block coordinates; ReadStringByte throws once scanning
      // reaches it without finding a terminator.
      int end = myStartOffset + myLimit;
      // Peeks at the first byte without advancing; a zero here means an empty string, and the loop
      // is skipped.
      byte cur = ReadStringByte(current, end);
      while (cur != 0) {
        cur = ReadStringByte(current++, end);

        if (cur == 0)
          break;

        // 1 byte
        if ((cur & 0x80) == 0) {
          // stright copy
          ++maxUtf16Len;
          continue;
        }

        // 2+ bytes
        byte second = ReadStringByte(current++, end);
        if (second == 0) {
          ++maxUtf16Len;
          break;
        }

        // Bit 0x20 in the lead byte marks a three- or four-byte sequence, and bit 0x10 marks a
        // four-byte one; a two-byte lead (110xxxxx) has neither. Only a four-byte sequence whose
        // code point is above 0xFFFF adds a second UTF-16 unit.
        if ((cur & 0x20) != 0) {
          // 3 or 4 bytes
          byte third = ReadStringByte(current++, end);
          if (third == 0) {
            ++maxUtf16Len;
            break;
          }

          if ((cur & 0x10) != 0) {
            byte fourth = ReadStringByte(current++, end);
            if (fourth == 0) {
              maxUtf16Len += 2;
              break;
            }

            uint codePoint = (uint) ((((cur & 0x07) << 18) | ((second & 0x3f) << 12) | ((third & 0x3f) << 6) |
                                       (fourth & 0x3f)));

            // Two shorts in UTF-16
            if ((codePoint & 0xFFFF0000) != 0)
              ++maxUtf16Len;
          } else {
            // 3 bytes - this value is < ushort.MaxValue
          }
        }

        // Each sequence that completes counts one unit here, on top of the extra unit for a
        // surrogate pair.
        ++maxUtf16Len;
      }


      current = myStartOffset + offset;
      int strEnd = 0;
      // The buffer lives on the stack, so its size comes directly from the first pass.
      var utf16Str = stackalloc char[maxUtf16Len];
      cur = ReadStringByte(current, end);
      while (cur != 0) {
        cur = ReadStringByte(current++, end);

        if (cur == 0)
          break;

        // 1 byte
        if ((cur & 0x80) == 0) {
          // stright copy
          utf16Str[strEnd++] = (char)cur;
          continue;
        }

        // 2+ bytes
        byte second = ReadStringByte(current++, end);
        if (second == 0) {
          // Write valid value
          utf16Str[strEnd] = (char)cur; 
          break;
        }

        ushort utf16Symbol;
        // Two-byte sequence: five payload bits from the lead byte and six from the continuation
        // byte, e.g. 0xC3 0xA9 gives (0x03 << 6) | 0x29 = 0xE9.
        if ((cur & 0x20) == 0) {
          // 2 bytes
          var twoByteCodePoint = (ushort)(((cur & 0x1f) << 6) | ((second & 0x3f)));
          // This value is > 0x80; < ushort.MaxValue
          utf16Symbol = twoByteCodePoint;
        } else {
          // 3 or 4 bytes
          byte third = ReadStringByte(current++, end);
          if (third == 0) {
            // Write valid value
            utf16Str[strEnd] = (char)((cur << 8) | second);
            break;
          }

          uint codePoint;
          // Three-byte sequence keeps four lead bits, e.g. 0xE2 0x82 0xAC gives (0x2 << 12) |
          // (0x02 << 6) | 0x2C = 0x20AC.
          if ((cur & 0x10) == 0) {
            // 3 bytes
            codePoint = (ushort)((cur & 0x0f) << 12 | ((second & 0x3f)) << 6 | (third & 0x3f));
          } else {
            byte fourth = ReadStringByte(current++, end);
            if (fourth == 0) {
              // Write valid value
              utf16Str[strEnd++] = (char)((cur << 8) | second);
              utf16Str[strEnd] = (char)third;
              break;
            }

            // 4 bytes
            codePoint = (uint) ( ((cur & 7) << 18) | ((second & 0x3f) << 12) | ((third & 0x3f) << 6) | (fourth & 0x3f));
          }

          // Code points above 0xFFFF become a surrogate pair. For U+1F600, (0x1F600 - 0x10000) >>
          // 10 = 0x3D gives the high unit 0xD83D, and the low ten bits 0x200 give 0xDE00.
          if ((codePoint & 0xFFFF0000) == 0) {
            // code point is < ushort.MaxValue
            utf16Symbol = (ushort) codePoint;
          } else {
            // Write two shorts. codePoint > 0x10000; codePoint < unit.MaxValue
            utf16Str[strEnd++] = (char)((((codePoint - 0x10000) & 0xffC00) >> 10) | 0xD800);
            utf16Symbol = (ushort)((codePoint & 0x3FF) | 0xdc00);
          }
        } 
        // Write valid value
        utf16Str[strEnd++] = (char)utf16Symbol;
      }

      if (current - myStartOffset > myLimit)
        throw new IndexOutOfRangeException();

      // bytesLen is the distance from offset to where scanning stopped.
      bytesLen = current - myStartOffset - offset;

      return new string(utf16Str, 0, maxUtf16Len);
    }

    /// <summary>
    /// Checks bounds in block coordinates rather than window offsets, because the string loops
    /// track absolute positions.
    /// </summary>
    private unsafe byte ReadStringByte (int position, int end) {
      if (position < myStartOffset || position >= end)
        throw new IndexOutOfRangeException();
      return myBuf[position];
    }

    /// <summary>
    /// Like ReadBytes, but copies into a caller-supplied array starting at bufferOffset.
    /// </summary>
    public void Read (int sourceOffset, byte[] buffer, int bufferOffset, int count) {
      if (sourceOffset + count > myLimit)
        throw new IndexOutOfRangeException();
      System.Runtime.InteropServices.Marshal.Copy(myBuffer.GetPointerToOffset(myStartOffset + sourceOffset), buffer, bufferOffset, count);
    }

    public byte ReadByte (int offset) {
      return ReadUInt8(offset);
    }

    /// <summary>
    /// Decodes a compressed TypeDefOrRef coded index. The low two bits are a tag that picks the
    /// table, and the remaining bits are the row, which is OR-ed with that token type. For example,
    /// encoded 0x49 has tag 1 and row 18, giving a TypeRef token for row 18. A tag of 3 matches no
    /// case and leaves the bare row.
    /// </summary>
    public JetBrains.Metadata.Access.MetadataToken ReadTypeDefOrTypeRefEncoded (int offset) {
      uint encoded = ReadCompressedInteger(offset);
      var tok = encoded & 3;
      var value = encoded >> 2;
      switch (tok) {
      case 0:
        value |= (int)JetBrains.Metadata.Access.MetadataTokenType.TypeDef;
        break;
      case 1:
        value |= (int)JetBrains.Metadata.Access.MetadataTokenType.TypeRef;
        break;
      case 2:
        value |= (int)JetBrains.Metadata.Access.MetadataTokenType.TypeSpec;
        break;
      }
      return new JetBrains.Metadata.Access.MetadataToken(value);
    }

    /// <summary>
    /// The subtraction is done in long, so a huge numberOfBytes cannot wrap around int and pass the
    /// check.
    /// </summary>
    public bool CanReadBytes (int offset, uint numberOfBytes) {
      return offset <= myLimit - (long)numberOfBytes;
    }

    public UInt32 ReadCompressedInteger(int offset) {
      int dummy;
      return ReadCompressedInteger(offset, out dummy);
    }

    /// <summary>
    /// Decodes an ECMA-335 compressed unsigned integer and reports its byte count in size. A top
    /// bit of 0 means one byte. Top bits 10 mean two big-endian bytes holding 14 bits. Any other
    /// lead byte except 0xFF means four bytes holding its low five bits plus three more bytes. For
    /// example, 0x81 0x23 gives (0x01 &lt;&lt; 8) | 0x23 = 291 with size 2. 0xFF is returned as 255
    /// with size 1, which ReadUtf8Constant treats as a null marker.
    /// </summary>
    public unsafe UInt32 ReadCompressedInteger (int offset, out int size) {
      if (offset >= myLimit)
        throw new IndexOutOfRangeException();

      int current = myStartOffset + offset;
      var buf = (byte*)myBuffer.Pointer.ToPointer();

      if (offset + 1 > myLimit)
        throw new IndexOutOfRangeException();
      byte readByte = buf[current];

      if (readByte == 0xFF || (readByte & 0x80) == 0) {
        size = 1;
        return readByte;
      }
      UInt32 ret;
      if ((readByte & 0xC0) == 0x80) {
        size = 2;
        if (offset + size > myLimit)
          throw new IndexOutOfRangeException();

        ret = (UInt32)(((buf[current] & 0x3f) << 8) | buf[current+1]);
      } else {
        size = 4;
        if (offset + size > myLimit)
          throw new IndexOutOfRangeException();
        ret = (uint)(((readByte & 0x1f) << 24) | (buf[current+1] << 16) | (buf[current+2] << 8) | buf[current+3]);
      }
      return ret;
    }

    /// <summary>
    /// Reads and checks a constant expression from a signature. 
    /// </summary>
    /// <param name="offset">Offset.</param>
    /// <param name="len">Length of constant in signature.</param>
    /// <returns>Encoded in a signature UTF-8 string. Null if it is encoded as null value.</returns>
    /// <remarks>
    /// The expression must consist of a single reference to an enum or an intrinsic type 
    /// whose value is NULL. Intrinsic type can be: Boolean, Int32, Single, Double, Int64, 
    /// UInt8, UInt32, UInt64, Char, Byte, String, Class.
    /// </remarks>
    public string ReadUtf8Constant(int offset, out int len) {
      // Otherwise a compressed length prefix is followed by that many UTF-8 bytes, and len covers
      // both; e.g. bytes 03 61 62 63 give "abc" with len 4.
      if (ReadByte(offset) == 0xFF) {
        len = 1;
        return null;
      }
      int expLen;
      var slen = (int)ReadCompressedInteger(offset, out expLen);
      len = slen + expLen;
      if (len + offset > myLimit)
        throw new IndexOutOfRangeException();
      return Encoding.UTF8.GetString(ReadBytes(offset + expLen, slen));
    }

    /// <summary>
    /// Copies the whole window, not the whole block.
    /// </summary>
    public byte[] ToArray() {
      return ReadBytes(0, myLimit);
    }

    public long ReadInt64(int offset) {
      if (offset + 8 > myLimit)
        throw new IndexOutOfRangeException();
      // Marshal.ReadInt64 reads in the process's native byte order, whereas the narrower readers
      // assemble bytes little-endian by hand.
      return System.Runtime.InteropServices.Marshal.ReadInt64(myBuffer.Pointer, myStartOffset + offset);
    }
  }
}
