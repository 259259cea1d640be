/*
 * A buffered little-endian reader over a seekable Stream that tracks its own logical position, so
 * several readers can share one stream. Together, myPosition, myBufSize and myBufPos define where
 * the reader is. FillBuffer loads at least the requested bytes before each fixed-size read, and
 * PrepareStream seeks the stream to myPosition before any stream read, since a clone may have
 * moved it. The reader also decodes NUL-terminated UTF-8 into UTF-16, plus ECMA-335 compressed
 * integers and length-prefixed strings.
 */
using System.IO;
using System.Text;

namespace JetBrains.Metadata.Utils
{
  public class StreamBinaryReader : IBinaryReader
  {
    public StreamBinaryReader(Stream stream)
    {
      myStream = stream;
      myPosition = (int) stream.Position;
    }

    public StreamBinaryReader(Stream stream, int position)
    {
      myStream = stream;
      myPosition = position;
    }

    public int Position
    {
      get
      {
        // myPosition is the stream offset just after the last buffered byte. With myPosition 4096,
        // 2048 bytes buffered and 100 consumed, Position is 2148.
        return myPosition - myBufSize + myBufPos;
      }
      set
      {
        // Length itself is accepted as the end of the stream. A target inside the buffered range
        // only moves myBufPos and keeps the buffered bytes; any other target empties the buffer,
        // and the next read seeks there.
        if (value < 0 || value > Length)
          throw new System.ArgumentOutOfRangeException("value");

        // check buffer
        if (value >= myPosition - myBufSize && value < myPosition)
        {
          // simple buffer seek
          myBufPos = value - (myPosition - myBufSize);
          return;
        }
        
        // discard buffer
        myBufSize = myBufPos = 0;
        myPosition = value;
      }
    }


    public int Length
    {
      get { return (int) myStream.Length; }
    }

    public IBinaryReader Clone()
    {
      // The clone shares the stream but gets its own buffer, starting empty at the current logical
      // position.
      return new StreamBinaryReader(myStream, Position);
    }

    public char ReadChar()
    {
      return (char) ReadUInt16();
    }

    public unsafe float ReadSingle()
    {
      uint i = ReadUInt32();
      // Reinterprets the 32 bits as an IEEE single without numeric conversion.
      return *(float*) &i;
    }

    public unsafe double ReadDouble()
    {
      long l = ReadInt64();
      return *(double*) &l;
    }

    public short ReadInt16()
    {
      FillBuffer(2);
      // Little-endian: bytes 0x34 0x12 give 0x1234.
      short n = (short) (myBuf[myBufPos] | (myBuf[myBufPos + 1] << 8));
      myBufPos += 2;
      return n;
    }

    public sbyte ReadSByte()
    {
      return (sbyte)ReadByte();
    }

    public byte ReadUInt8()
    {
      return (byte) ReadByte();
    }

    public ushort ReadUInt16()
    {
      return (ushort)ReadInt16();
    }

    public int ReadInt32()
    {
      FillBuffer(4);
      int n = myBuf[myBufPos] | (myBuf[myBufPos + 1] << 8) | (myBuf[myBufPos + 2] << 16) | (myBuf[myBufPos + 3] << 24);
      myBufPos += 4;
      return n;
    }

    public uint ReadUInt32()
    {
      return (uint) (ReadInt32());
    }

    public long ReadInt64()
    {
      uint lo = ReadUInt32();
      uint hi = ReadUInt32();
      // lo is unsigned, so it widens without sign extension and fills only the low 32 bits.
      return ((long) hi << 32) | lo;
    }

    public ulong ReadUInt64()
    {
      uint lo = ReadUInt32();
      uint hi = ReadUInt32();
      return ((ulong) hi << 32) | lo;
    }

    /// <summary>
    /// Drains whatever is buffered first, then reads the rest straight from the stream into the
    /// caller's array, bypassing the internal buffer. Because the buffer was fully consumed,
    /// Position equals myPosition afterward.
    /// </summary>
    public void Read(byte[] buffer, int offset, int count)
    {
      int n = 0;
      if (myBufPos < myBufSize)
      {
        int size = System.Math.Min(count, myBufSize - myBufPos);
        System.Array.Copy(myBuf, myBufPos, buffer, offset, size);
        count -= size;
        n += size;
        myBufPos += size;
      }

      if (count == 0)
        return;

      PrepareStream();
      do 
      {
        int r = myStream.Read(buffer, n + offset, count);
        if (r == 0)
          throw new System.IO.EndOfStreamException();
        n += r;
        count -= r;
        myPosition += r;
        
      } while (count > 0);
    }


    public byte ReadByte()
    {
      FillBuffer(1);
      return myBuf[myBufPos++];
    }


    public unsafe string ReadStringUtf8()
    {
      // The first pass counts UTF-16 chars and finds the terminator using ReadByte. The second
      // pass rewinds, has FillBuffer hold all len bytes, and decodes straight from myBuf. For 41
      // C3 A9 F0 9F 98 80 00, initialLen is 4 (one each for the first two characters, two for the
      // code point above 0xFFFF) and len is 8. The reader ends just past the terminator.
      int start = Position;
      byte b0, b1, b2, b3;
      uint cp;

      // first pass -- calc length, ignore incomplete sequences
      int initialLen = 0;
      while (true)
      {
        b0 = ReadByte();
        // A zero byte anywhere, even inside a multibyte sequence, ends the string.
        if (b0 == 0)
          break;
        if ((b0 & 0x80) == 0)
        {
          // one byte
          initialLen += 1;
          continue;
        }

        b1 = ReadByte();
        if (b1 == 0)
          break;
        if ((b0 & 0x20) == 0)
        {
          // 2-byte sequence
          initialLen += 1;
          continue;
        }
        
        b2 = ReadByte();
        if (b2 == 0)
          break;
        if ((b0&0x10) == 0)
        {
          // 3-byte sequence
          cp = ( (uint)((b0&0xF)<<12) | ((uint)(b1&0x3F)<<6) | (uint)(b2&0x3F) );
          if ((cp & 0xFFFF0000U) != 0)
            initialLen++;
          initialLen += 1;
          continue;
        }

        b3 = ReadByte();
        if (b3 == 0)
        {
          initialLen += 1;
          break;
        }
        
        // 4-byte sequence - always 2 chars
        cp = ( (uint)((b0&0x7)<<18) | ((uint)(b1&0x3F)<<12) | ((uint)(b2&0x3F)<<6) | (uint)(b3&0x3F) );
        if ((cp & 0xFFFF0000U) != 0)
          initialLen++;
        initialLen += 1;
      }

      // second pass -- decode string
      int len = Position - start;
      int idx = 0;
      // every byte of the sequence (terminator included) yields at most one char
      char[] chars = new char[System.Math.Max(initialLen, len)];

      Position = start;
      FillBuffer(len);
      fixed (char* buf = chars)
      {
        while (true)
        {
          b0 = myBuf[myBufPos++];
          if (b0 == 0)
            break;

          if ( (b0 & 0x80) == 0)
          {
            // one byte
            buf[idx++] = (char)b0;
            continue;
          }

          b1 = myBuf[myBufPos++];
          if (b1 == 0)
          {
            buf[idx] = (char)b0;
            break;
          }
          if ( (b0 & 0x20) == 0)
          {
            // 2-byte sequence
            cp = (ushort) ( (b0&0x1F)<<6 | (b1&0x3F) );
          }
          else
          {
            b2 = myBuf[myBufPos++];
            if (b2 == 0)
            {
              // invalid sequence
              *(ushort*)(buf+idx) = (ushort) ((b0 << 8) | b1);
              break;
            }
            if ( (b0&0x10) == 0)
            {
              // 3-byte sequence
              cp = (ushort) ( (b0&0xF)<<12 | (b1&0x3F)<<6 | (b2&0x3F) );
            }
            else
            {
              b3 = myBuf[myBufPos++];
              if (b3 == 0)
              {
                // invalid sequence
                *(ushort*)(buf+idx++) = (ushort) ((b0 << 8) | b1);
                buf[idx] = (char) b2;
                break;
              }

              // 4-byte sequence
              cp = (uint) ( (b0&0x7)<<18 | (b1&0x3F)<<12 | (b2&0x3F)<<6 | (b3 & 0x3F) );
              // Splits a code point above 0xFFFF into a surrogate pair, so 0x1F600 becomes 0xD83D
              // followed by 0xDE00.
              if ( (cp & 0xFFFF0000U) != 0 )
              {
                *(ushort*)(buf+idx++) = (ushort)(((cp - 0x10000) >> 10) | 0xD800);
                cp = (ushort) ((cp & 0x3FF) | 0xDC00);
              }
            }
          }

          *(ushort*)(buf+idx++) = (ushort) cp;
        }
      }

      // Only initialLen chars are kept, even when the array is longer.
      return new string(chars, 0, initialLen);
    }

    public string ReadStringUnicode(int length)
    {
      return System.Text.Encoding.Unicode.GetString(this.ReadBytes(length));
    }

    public uint ReadCompressedInteger()
    {
      byte b = ReadByte();
      // The one-byte form applies when the high bit is clear. 0xFF is returned as 255 rather than
      // decoded as a longer form.
      if (b == 0xFF || (b & 0x80) == 0)
        return b;

      // The payload is big-endian: 0x80 0x80 gives 0x80, and 0xC0 0x00 0x40 0x00 gives 0x4000.
      uint result;
      // 10?? ??????
      // 110? ???? ??????? ??????
      if ( (b & 0xC0) == 0x80 )
        result = (uint) ((b & 0x3F) << 8) | ReadByte();
      else
      {
        FillBuffer(3);
        result = (uint)(((b & 0x1F) << 24) | (myBuf[myBufPos] << 16) | (myBuf[myBufPos + 1] << 8) | myBuf[myBufPos + 2]);
        myBufPos += 3;
      }

      return result;
    }

    public string ReadUtf8Constant()
    {
      byte prefix = ReadByte();
      if (prefix == 0xFF)
        return null;
        
      // Steps back over the prefix so it is read again as the first byte of the compressed length.
      // The byte was just buffered, so this only moves myBufPos.
      Position = Position - 1;
      int len = (int)ReadCompressedInteger();
      byte[] buf = this.ReadBytes(len);
      return System.Text.Encoding.UTF8.GetString(buf);
    }


    public void Skip(int bytes)
    {
      Position = Position + bytes;
    }


    private void PrepareStream()
    {
      // Seeks only when the stream's position differs from this reader's, for example after a
      // clone sharing the stream has read.
      if (myStream.Position != myPosition)
        myStream.Seek(myPosition, System.IO.SeekOrigin.Begin);
    }


    /// <summary>
    /// Guarantees at least the requested number of unread bytes in myBuf. It shifts the unread tail
    /// to the front, grows the array only when the request exceeds it, then reads as much as fits
    /// until enough bytes have arrived. With 2048 buffered and 2046 consumed, a 4-byte request
    /// keeps 2 bytes and reads up to 2046 more.
    /// </summary>
    private void FillBuffer(int bytes)
    {
      if (myBufPos + bytes <= myBufSize)
        return;

      // shift
      System.Array.Copy(myBuf, myBufPos, myBuf, 0, myBufSize-myBufPos);
      myBufSize -= myBufPos;
      myBufPos = 0;

      if (bytes > myBuf.Length)
        System.Array.Resize(ref myBuf, bytes);

      PrepareStream();

      int cur = myBufSize;
      do 
      {
        int n = myStream.Read(myBuf, cur, myBuf.Length-cur);
        if (n <= 0)
          throw new System.IO.EndOfStreamException();
            
        cur += n;
        myPosition += n;
        myBufSize += n;
      } while (cur < bytes);
    }

    private readonly Stream myStream;

    private int myPosition;
    private int myBufPos;
    private int myBufSize;
    private byte[] myBuf = new byte[2048];
  }
}
