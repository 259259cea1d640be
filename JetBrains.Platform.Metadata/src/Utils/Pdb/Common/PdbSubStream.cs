/*
 * Presents one logical stream, scattered across fixed-size blocks of an underlying stream, as a
 * contiguous read-only Stream. Logical block i lives in physical block myBlocks[i], so logical
 * position p maps to myBlocks[p / blockSize] * blockSize + p % blockSize. The position is tracked
 * here, apart from the underlying stream. Every Read sets the underlying position itself, so it
 * does not depend on where other readers of the same file stream left it.
 */
using System;
using System.IO;

namespace JetBrains.Metadata.Utils.Pdb.Common
{
  internal class PdbSubStream : Stream
  {
    private readonly UInt32[] myBlocks;
    private readonly UInt32 myBlockSize;
    private readonly Int64 mySize;
    private readonly Stream myUnderlayStream;
    private long myPosition;

    public PdbSubStream(Stream underlayStream, uint[] blocks, uint blockSize, long size)
    {
      myUnderlayStream = underlayStream;
      mySize = size;
      myBlocks = blocks;
      myPosition = 0;
      myBlockSize = blockSize;
    }

    public override bool CanRead
    {
      get { return myUnderlayStream.CanRead; }
    }

    public override bool CanSeek
    {
      get { return myUnderlayStream.CanSeek; }
    }

    public override bool CanWrite
    {
      get { return myUnderlayStream.CanWrite; }
    }

    public override Int64 Length
    {
      get { return mySize; }
    }

    public override Int64 Position
    {
      get { return myPosition; }
      set { myPosition = Seek(value, SeekOrigin.Begin); }
    }

    public override void Flush()
    {
      myUnderlayStream.Flush();
    }

    /// <summary>
    /// Seek only records the new position and does no range check. A position past Length makes the
    /// next Read return 0.
    /// </summary>
    public override Int64 Seek(Int64 offset, SeekOrigin origin)
    {
      Int64 pos = 0;
      switch (origin)
      {
        case SeekOrigin.Begin:
          pos = offset;
          break;
        case SeekOrigin.Current:
          pos = myPosition + offset;
          break;
        case SeekOrigin.End:
          pos = mySize + offset;
          break;
      }
      myPosition = pos;
      return pos;
    }

    public override void SetLength(long value)
    {
      throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
      if (buffer == null)
        throw new ArgumentNullException("buffer");
      if (offset + count > buffer.Length)
        throw new ArgumentException("buffer too small");
      if (offset < 0 || count < 0)
        throw new ArgumentOutOfRangeException(offset < 0 ? "offset" : "count");

      // Clamp the request to the logical length: with size 100 and position 90, a request for 20
      // bytes becomes 10.
      if (myPosition >= mySize)
        return 0;
      if (myPosition + count > mySize)
        count = (int) (mySize - myPosition);
      if (count == 0)
        return 0;

      // The first chunk may start in the middle of a block. With block size 512 and position 700,
      // block is 1 and the read starts 188 bytes into physical block myBlocks[1]. At most 324
      // bytes come from that block.
      var block = (int) (myPosition/myBlockSize);
      var startPos = myBlocks[block]*myBlockSize + myPosition%myBlockSize;
      var leftToRead = Math.Min(count, (int) myBlockSize - (int) (myPosition%myBlockSize));
      myUnderlayStream.Position = startPos;
      var read = 0;
      while (read != count)
      {
        myUnderlayStream.Position = startPos;
        read += myUnderlayStream.Read(buffer, offset + read, leftToRead);
        leftToRead = (count - read > myBlockSize) ? (int) myBlockSize : (count - read);
        if (block >= myBlocks.GetUpperBound(0))
          // fact end of stream
          break;
        startPos = myBlocks[++block]*myBlockSize;
      }
      myPosition += read;
      return read;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
      throw new NotSupportedException();
    }
  }
}
