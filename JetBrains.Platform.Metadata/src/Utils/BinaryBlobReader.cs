/*
 * Wraps an IBlob in a forward-moving cursor. Each typed read asks the blob to decode at the
 * current position, then advances the position by the bytes consumed: a fixed width for numbers,
 * or the count the blob reports for variable-length values. Unsigned and char reads reinterpret
 * the signed read of the same width, so they advance the same way. Clone gives a second reader
 * over the same blob with its own position. Setting Position is unchecked; only the positioned
 * constructor and Skip compare against the length.
 */
using System;
using System.IO;
using JetBrains.Annotations;

namespace JetBrains.Metadata.Utils
{
  public sealed class BinaryBlobReader : IBinaryReader
  {
    private readonly IBlob myBlob;
    /// <summary>
    /// Captured once from the blob at construction and exposed through Length.
    /// </summary>
    private readonly int myLength;
    private int myPosition;

    public BinaryBlobReader([NotNull] IBlob blob)
    {
      myPosition = 0;
      myBlob = blob;
      myLength = myBlob.Length;
    }

    /// <summary>
    /// Used only by Clone; the copy shares the blob reference but moves its position independently
    /// of this reader.
    /// </summary>
    private BinaryBlobReader([NotNull] BinaryBlobReader reader)
    {
      myPosition = reader.myPosition;
      myBlob = reader.myBlob;
      myLength = reader.myLength;
    }

    public BinaryBlobReader([NotNull] IBlob blob, int initialPosition)
    {
      myPosition = initialPosition;
      myBlob = blob;
      myLength = myBlob.Length;

      // A start equal to the length is accepted and leaves the reader at the end; any larger start
      // throws.
      if (myPosition > myLength)
        throw new IndexOutOfRangeException();
    }

    public int Position
    {
      get { return myPosition; }
      set
      {
        myPosition = value;
      }
    }

    public int Length
    {
      get { return myLength; }
    }

    [NotNull]
    IBinaryReader IBinaryReader.Clone()
    {
      return new BinaryBlobReader(this);
    }

    public char ReadChar()
    {
      return (char)ReadUInt16();
    }

    public float ReadSingle()
    {
      // The four bytes are taken through this reader, so the position advances before BinaryReader
      // decodes them in little-endian IEEE 754 layout.
      var memoryStream = new MemoryStream(this.ReadBytes(4));
      using (var reader = new BinaryReader(memoryStream))
      {
        return reader.ReadSingle();
      }
    }

    public double ReadDouble()
    {
      var memoryStream = new MemoryStream(this.ReadBytes(8));
      using (var reader = new BinaryReader(memoryStream))
      {
        return reader.ReadDouble();
      }
    }

    public short ReadInt16()
    {
      var value = myBlob.ReadInt16(myPosition);
      myPosition += 2;
      return value;
    }

    public sbyte ReadSByte()
    {
      var value = myBlob.ReadSByte(myPosition);
      myPosition++;
      return value;
    }

    public byte ReadUInt8()
    {
      // The cast keeps the bits, so a stored sbyte of -1 comes back as 255.
      return (byte) ReadSByte();
    }

  
    public ushort ReadUInt16()
    {
      // Same bit reinterpretation as the byte case, for example -2 read as Int16 becomes 65534.
      return (ushort) ReadInt16();
    }

    public int ReadInt32()
    {
      var value = myBlob.ReadInt32(myPosition);
      myPosition += 4;
      return value;
    }

    public uint ReadUInt32()
    {
      return (uint)ReadInt32();
    }
  
    public long ReadInt64()
    {
      var value = myBlob.ReadInt64(myPosition);
      myPosition += 8;
      return value;
    }

    public ulong ReadUInt64()
    {
      return (ulong) ReadInt64();
    }

    public string ReadStringUtf8()
    {
      int bytesRead;
      // The blob reports through bytesRead how many bytes the string occupied, and the position
      // moves by exactly that count.
      var value = myBlob.ReadStringUtf8(myPosition, out bytesRead);
      myPosition += bytesRead;
      return value;
    }  

    public string ReadStringUnicode(int length)
    {
      // length counts bytes, not characters: six bytes decode as three UTF-16 little-endian
      // characters.
      var buffer = myBlob.ReadBytes(myPosition, length);
      myPosition += length;
      return System.Text.Encoding.Unicode.GetString(buffer);
    }

    public void Read(byte[] buffer, int offset, int count)
    {
      myBlob.Read(myPosition, buffer, offset, count);
      myPosition += count;
    }

    public byte ReadByte()
    {
      return ReadUInt8();
    }

    public uint ReadCompressedInteger()
    {
      int numRead;
      // Compressed integers take a variable number of bytes; numRead carries that width back so
      // the cursor lands on the next value.
      var value = myBlob.ReadCompressedInteger(myPosition, out numRead);
      myPosition += numRead;
      return value;
    }

    public string ReadUtf8Constant()
    {
      int bytesRead;
      var value = myBlob.ReadUtf8Constant(myPosition, out bytesRead);
      myPosition += bytesRead;

      return value;
    }

    public void Skip(int bytes)
    {
      // Checks against the blob's current length, so landing exactly on the end is allowed: at
      // position 10 of 12, Skip(2) succeeds and Skip(3) throws.
      if (myPosition + bytes > myBlob.Length)
      {
        throw new IndexOutOfRangeException();
      }

      myPosition += bytes;
    }
  }
}
