/*
 * Exposes a window of unmanaged memory owned by an UnmanagedBlock as an IBlob, with bounds-checked
 * little-endian reads, UTF-8 string decoding and compressed-integer decoding. Each instance stores
 * the block, a start offset into it and a length limit. Public reads take offsets relative to that
 * start and check them against the limit. Slices and clones share the same block and only shift
 * the start or shrink the limit.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using JetBrains.Util;

namespace JetBrains.Metadata.Utils
{
  public sealed unsafe class UnmanagedBlob : IBlob
  {
    /// <summary>
    /// Empty has no block and a zero limit, so reads of one or more bytes fail the limit check with
    /// IndexOutOfRangeException.
    /// </summary>
    public static readonly UnmanagedBlob Empty = new UnmanagedBlob();

    private readonly UnmanagedBlock myBuffer;
    private readonly byte* myBuf;
    private readonly int myLimit;
    private readonly int myStartOffset;

    private UnmanagedBlob()
    {
      myBuffer = null;
      myBuf = null;
      myLimit = 0;
      myStartOffset = 0;
    }

    public UnmanagedBlob(UnmanagedBlock block)
    {
      myBuffer = block;
      myBuf = (byte*) block.Pointer.ToPointer();
      myLimit = block.Length;
      myStartOffset = 0;
    }

    public UnmanagedBlob(UnmanagedBlob source)
    {
      myBuffer = source.myBuffer;
      myBuf = myBuffer == null ? null : (byte*) myBuffer.Pointer.ToPointer();
      myLimit = source.myLimit;
      myStartOffset = source.myStartOffset;
    }

    /// <summary>
    /// The end stays fixed: a window starting at 10 with limit 100, sliced at 20, starts at 30 with
    /// limit 80.
    /// </summary>
    public UnmanagedBlob(UnmanagedBlob source, int start)
    {
      myBuffer = source.myBuffer;
      myBuf = myBuffer == null ? null : (byte*) myBuffer.Pointer.ToPointer();
      myLimit = source.myLimit - start;
      myStartOffset = source.myStartOffset + start;
    }

    /// <summary>
    /// The new limit is the given length, and start is relative to the source window's start.
    /// </summary>
    public UnmanagedBlob(UnmanagedBlob source, int start, int length)
    {
      myBuffer = source.myBuffer;
      myBuf = myBuffer == null ? null : (byte*) myBuffer.Pointer.ToPointer();
      myLimit = length;
      myStartOffset = source.myStartOffset + start;
    }

    internal IntPtr InternalBuffer => myBuffer.Pointer;

    internal UnmanagedBlock InternalUnmanagedBlock => myBuffer;

    public int Length => myLimit;

    internal int InternalStartOffset => myStartOffset;

    public IBlob Clone()
    {
      return new UnmanagedBlob(this);
    }

    public IBinaryReader CreateReader(int position)
    {
      return new BinaryBlobReader(this, position);
    }

    public IBlob Slice(int position, int length)
    {
      return new UnmanagedBlob(this, position, length);
    }


    public byte ReadByte(int offset)
    {
      if (offset + 1 > myLimit)
      {
        throw new IndexOutOfRangeException();
      }

      return myBuf[myStartOffset + offset];
    }

    public ushort ReadUInt16(int offset)
    {
      if (offset + 2 > myLimit)
      {
        throw new IndexOutOfRangeException();
      }

      // Bytes are combined little-endian: 0x34 0x12 give 0x1234.
      return (ushort) (myBuf[myStartOffset + offset] + (myBuf[myStartOffset + offset + 1] << 8));
    }

    public uint ReadUInt32(int offset)
    {
      if (offset + 4 > myLimit)
      {
        throw new IndexOutOfRangeException();
      }

      int src = myStartOffset + offset;
      return myBuf[src] + ((uint) myBuf[src + 1] << 8) + ((uint) myBuf[src + 2] << 16) + ((uint) myBuf[src + 3] << 24);
    }

    /// <summary>
    /// Decodes a zero-terminated UTF-8 string in two passes over the same bytes. The first pass
    /// counts UTF-16 code units so the char array can be sized exactly, and the second pass writes
    /// them. bytesLen is the number of bytes consumed including the terminator; for "AB" followed
    /// by a zero byte it is 3. A string that runs past the window before a zero throws through
    /// ReadStringByte.
    /// </summary>
    public string ReadStringUtf8(int offset, out int bytesLen)
    {
      int start = myStartOffset + offset;

      // count up UTF-16 length 
      int len = 0;
      {
        byte a = ReadStringByte(start);
        // The read before the loop only peeks at the first byte; the loop reads that byte again
        // with start++.
        while (a != 0)
        {
          a = ReadStringByte(start++);
          if (a == 0)
          {
            break;
          }

          // high bit is 0 for a single byte (ASCII) character
          if ((a & 0x80) == 0)
          {
            len++;
            continue;
          }

          // multi-byte character: read the second byte
          byte b1 = ReadStringByte(start++);
          if (b1 == 0)
          {
            break;
          }

          // Lead bytes are classified only by bits 0x80, 0x20 and 0x10, and continuation bytes are
          // masked with 0x3F without checking their top bits.
          if ((a & 0x20) != 0)
          {
            // three or four byte character: read the third byte
            byte b2 = ReadStringByte(start++);
            if (b2 == 0)
            {
              break;
            }

            uint code;
            if ((a & 0x10) == 0)
            {
              code = ((uint) (a & 0x0F) << 12) + ((uint) (b1 & 0x3F) << 6) + (uint) (b2 & 0x3F);
            }
            else
            {
              byte b3 = ReadStringByte(start++);
              if (b3 == 0)
              {
                len++;
                break;
              }

              code = (uint) ((a & 0x07) << 18) + ((uint) (b1 & 0x3F) << 12) +
                     ((uint) (b2 & 0x3F) << 6) + (uint) (b3 & 0x3F);
            }

            // A code point above 0xFFFF needs a surrogate pair, hence the extra unit. For example,
            // F0 9F 98 80 decodes to 0x1F600 and counts as 2.
            if ((code & ~0xffff) != 0)
            {
              len++;
            }
          }

          len++;
        }
      }

      start = myStartOffset + offset;

      // convert the UTF-8 bytes into the UTF-16 string
      var s = new char[len];
      {
        var i = 0;
        fixed (char* sp = s)
        {
          byte a = ReadStringByte(start);
          while (a != 0)
          {
            a = ReadStringByte(start++);
            if (a == 0)
            {
              break;
            }
            
            // high bit is 0 for a single byte (ASCII) character
            if ((a & 0x80) == 0)
            {
              sp[i++] = (char) (a);
              continue;
            }
            
            // multi-byte character: read the second byte
            byte b1 = ReadStringByte(start++);
            if (b1 == 0)
            {
              if (i < len)
              {
                sp[i] = (char) a;
              }
              break;
            }


            int code;
            if ((a & 0x20) == 0)
            {
              code = (a & 0x1F) << 6 | b1 & 0x3F;
            }
            else
            {
              // three or four byte character: read the third byte
              byte b2 = ReadStringByte(start++);
              if (b2 == 0)
              {
                if (i < len)
                {
                  *((ushort*) (sp + i)) = (ushort) (b1 | a << 8);
                }
                break;
              }

              if ((a & 0x10) == 0)
              {
                code = (a & 0xF) << 12 | (b1 & 0x3F) << 6 | b2 & 0x3F;
              }
              else
              {
                byte b3 = ReadStringByte(start++);
                if (b3 == 0)
                {
                  if (i < len)
                  {
                    *((ushort*) (sp + (i++))) = (ushort) (a << 8 | b1);
                  }
                  if (i < len)
                  {
                    sp[i] = (char) b2;
                  }
                  break;
                }

                code = (a & 0x7) << 18 | (b1 & 0x3F) << 12 | (b2 & 0x3F) << 6 | b3 & 0x3F;
              }

              // 0x1F600 minus 0x10000 is 0xF600. That gives a high unit of 0xD800|0x3D = 0xD83D
              // and, below, a low unit of 0xDC00|0x200 = 0xDE00.
              if ((code & ~0xffff) != 0)
              {
                code -= 0x10000;
                *((ushort*)(sp + (i++))) = (ushort) ((code >> 10) | 0xd800);
                code = (code & 0x3ff) | 0xdc00;
              }
            }

            // write a 16-bit value
            *((ushort*) (sp + (i++))) = (ushort) code;
          }
        }
      }

      if (start - myStartOffset > myLimit)
      {
        throw new IndexOutOfRangeException();
      }

      bytesLen = start - myStartOffset - offset;
      return new string(s);
    }

    /// <summary>
    /// Takes an absolute position, not a window-relative offset, which is why the loops above add
    /// myStartOffset into start.
    /// </summary>
    private byte ReadStringByte(int position)
    {
      if (position < myStartOffset || position >= myStartOffset + myLimit)
      {
        throw new IndexOutOfRangeException();
      }

      return myBuf[position];
    }


    public void Read(int sourceOffset, byte[] buffer, int bufferOffset, int count)
    {
      if (sourceOffset + count > myLimit)
      {
        throw new IndexOutOfRangeException();
      }

      Marshal.Copy(myBuffer.GetPointerToOffset(myStartOffset + sourceOffset), buffer, bufferOffset, count);
    }

    /// <summary>
    /// Decodes an ECMA-335 compressed unsigned integer stored big-endian. A lead byte with the top
    /// bit clear is the value itself. A lead of 10xxxxxx takes two bytes and 14 bits, and any other
    /// lead takes four bytes and 29 bits. 0xFF returns 255 with size 1, which ReadUtf8Constant
    /// treats as a marker.
    /// </summary>
    public uint ReadCompressedInteger(int offset, out int size)
    {
      if (offset >= myLimit)
      {
        throw new IndexOutOfRangeException();
      }

      int offset1 = myStartOffset + offset;
      byte* buf = (byte*) myBuffer.Pointer.ToPointer();

      if (offset + 1 > myLimit)
      {
        throw new IndexOutOfRangeException();
      }

      byte b1 = buf[offset1];

      if (b1 == 0xFF || (b1 & 0x80) == 0)
      {
        size = 1;
        return b1;
      }

      uint val;
      if ((b1 & 0xc0 /*1100 0000*/) == 0x80 /*1000 0000*/)
      {
        size = 2;

        if (offset + size > myLimit)
        {
          throw new IndexOutOfRangeException();
        }

        // For 0x81 0x02 this is (0x01 << 8) | 0x02 = 258.
        val = (uint) ((buf[offset1] & 0x3F /*0011 1111*/) << 8 | buf[offset1 + 1]);
      }
      else
      {
        size = 4;

        if (offset + size > myLimit)
        {
          throw new IndexOutOfRangeException();
        }

        val = (uint) ((b1 & 0x1f /*0001 1111*/) << 24 | (buf[offset1 + 1] << 16) | (buf[offset1 + 2] << 8) |
                      buf[offset1 + 3]);
      }

      return val;
    }


    /// <summary>
    /// Reads a length-prefixed UTF-8 string; a single 0xFF byte means null and consumes one byte.
    /// For 03 61 62 63, the prefix is one byte, so len is 4 and the result is "abc".
    /// </summary>
    public string ReadUtf8Constant(int offset, out int len)
    {
      if (ReadByte(offset) == 0xFF)
      {
        len = 1;
        return null;
      }

      int uintLen;
      int valLen = (int) ReadCompressedInteger(offset, out uintLen);
      len = valLen + uintLen;

      if (len + offset > myLimit)
      {
        throw new IndexOutOfRangeException();
      }

      return Encoding.UTF8.GetString(this.ReadBytes(offset + uintLen, valLen));
    }

    public ulong ReadUInt64(int offset)
    {
      if (offset + 8 > myLimit)
      {
        throw new IndexOutOfRangeException();
      }

      // Marshal.ReadInt64 reads at the block pointer plus the absolute offset in the machine's
      // byte order, not byte by byte like the reads above.
      return (ulong) Marshal.ReadInt64(myBuffer.Pointer, myStartOffset + offset);
    }
  }
}
