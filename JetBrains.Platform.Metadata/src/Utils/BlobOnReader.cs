/*
 * Presents a window of an IBinaryReader as an IBlob, with every offset taken relative to the
 * window's start. Each read method first moves the held reader to start plus offset and then
 * reads, so callers do no position bookkeeping. A blob and every slice made from it share one
 * reader, while Clone gives an independent one. The methods with an out length report how many
 * bytes the read consumed, measured from the reader's position afterward.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.Metadata.Utils
{
  public class BlobOnReader : IBlob
  {
    private readonly IBinaryReader myReader;
    private readonly int myStartOffset;
    private readonly int myLength;

    /// <summary>
    /// The window covers the whole reader from offset 0, whatever position the given reader is at.
    /// </summary>
    public BlobOnReader([NotNull] IBinaryReader reader)
    {
      if (reader == null)
        throw new ArgumentNullException("reader");

      // clone to protect stream position
      myReader = reader.Clone();
      myStartOffset = 0;
      myLength = reader.Length;
    }


    /// <summary>
    /// Takes the reader as given, without cloning, so the caller decides whether it is shared.
    /// </summary>
    private BlobOnReader([NotNull] IBinaryReader reader, int startOffset, int length)
    {
      if (reader == null)
        throw new ArgumentNullException("reader");

      myReader = reader;
      myStartOffset = startOffset;
      myLength = length;
    }

    public int Length
    {
      get { return myLength; }
    }

    public IBlob Clone()
    {
      return new BlobOnReader(myReader.Clone(), myStartOffset, myLength);
    }

    public IBinaryReader CreateReader(int position)
    {
      IBinaryReader reader = myReader.Clone();
      reader.Position = position + myStartOffset;
      return reader;
    }

    /// <summary>
    /// The new start is relative to this blob: a blob starting at 100 sliced at 20 starts at 120.
    /// The slice reads through the same reader object.
    /// </summary>
    public IBlob Slice(int position, int length)
    {
      return new BlobOnReader(myReader, position + myStartOffset, length);
    }

    public sbyte ReadSByte(int offset)
    {
      myReader.Position = myStartOffset + offset;
      return myReader.ReadSByte();
    }

    public byte ReadByte(int offset)
    {
      myReader.Position = myStartOffset + offset;
      return myReader.ReadByte();
    }

    public byte ReadUInt8(int offset)
    {
      myReader.Position = myStartOffset + offset;
      return myReader.ReadUInt8();
    }

    public short ReadInt16(int offset)
    {
      myReader.Position = myStartOffset + offset;
      return myReader.ReadInt16();
    }

    public ushort ReadUInt16(int offset)
    {
      myReader.Position = myStartOffset + offset;
      return myReader.ReadUInt16();
    }

    public uint ReadUInt32(int offset)
    {
      myReader.Position = myStartOffset + offset;
      return myReader.ReadUInt32();
    }

    public ulong ReadUInt64(int offset)
    {
      myReader.Position = myStartOffset + offset;
      return myReader.ReadUInt64();
    }

    public void Read(int sourceOffset, byte[] buffer, int bufferOffset, int count)
    {
      myReader.Position = myStartOffset + sourceOffset;
      myReader.Read(buffer, bufferOffset, count);
    }

    public string ReadStringUtf8(int offset, out int bytesLen)
    {
      myReader.Position = myStartOffset + offset;
      string result = myReader.ReadStringUtf8();
      // The distance the reader advanced, e.g. moving from start+10 to start+18 gives 8.
      bytesLen = myReader.Position - myStartOffset - offset;
      return result;
    }

    public uint ReadCompressedInteger(int offset, out int size)
    {
      myReader.Position = myStartOffset + offset;
      uint result = myReader.ReadCompressedInteger();
      size = myReader.Position - myStartOffset - offset;
      return result;
    }

    public string ReadUtf8Constant(int offset, out int len)
    {
      myReader.Position = myStartOffset + offset;
      string result = myReader.ReadUtf8Constant();
      len = myReader.Position - myStartOffset - offset;
      return result;
    }
  }
}
