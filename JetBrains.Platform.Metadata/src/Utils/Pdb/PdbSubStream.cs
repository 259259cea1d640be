/*
 * Presents data scattered across fixed-size blocks of an underlying stream as one contiguous,
 * read-only stream of a given length. Seek only records the logical position. Read maps that
 * position to a block and an offset, then copies block by block. Read also moves the underlying
 * stream's Position, so other users of that stream cannot rely on its position across reads.
 */
using System;
using System.IO;

namespace JetBrains.Metadata.Utils.Pdb {
  internal class PdbSubStream : Stream {
    private readonly uint[] myBlocks;
    private readonly uint myBlockSize;
    private readonly long mySize;
    private readonly Stream myUnderlayStream;
    private long myPosition;

    public PdbSubStream (Stream underlayStream, uint[] blocks, uint blockSize, long size) {
      myUnderlayStream = underlayStream;
      mySize = size;
      myBlocks = blocks;
      myPosition = 0;
      myBlockSize = blockSize;
    }

    public override bool CanRead => myUnderlayStream.CanRead;

    public override bool CanSeek => myUnderlayStream.CanSeek;

    public override bool CanWrite => myUnderlayStream.CanWrite;

    public override long Length => mySize;

    public override long Position {
      get { return myPosition; }
      set { myPosition = Seek(value, SeekOrigin.Begin); }
    }

    public override void Flush() {
      myUnderlayStream.Flush();
    }

    /// <summary>
    /// Positions are stored without validation; a position at or past Length makes Read return 0.
    /// </summary>
    public override long Seek (long offset, SeekOrigin origin) {
      long position = 0;
      switch (origin) {
      case SeekOrigin.Begin:
        position = offset;
        break;
      case SeekOrigin.Current:
        position = myPosition + offset;
        break;
      case SeekOrigin.End:
        position = mySize + offset;
        break;
      }
      myPosition = position;
      return position;
    }

    public override void SetLength (long value) {
      throw new NotSupportedException();
    }

    public override int Read (byte[] buffer, int offset, int count) {
      if (buffer == null)
        throw new ArgumentNullException(nameof(buffer));

      if (offset + count > buffer.Length)
        throw new ArgumentException("buffer too small");

      if (offset < 0 || count < 0)
        throw new ArgumentOutOfRangeException(offset < 0 ? "offset" : "count");

      if (myPosition >= mySize)
        return 0;

      if (myPosition + count > mySize)
        count = (int)(mySize - myPosition);

      if (count == 0)
        return 0;

      // Maps the logical position to a physical offset. With block size 512, blocks [3, 9, 4] and
      // position 700, the data is in list entry 1 at 9 * 512 + 188 = 4796. A 400-byte read takes
      // 324 bytes there and the remaining 76 from the start of block 4.
      var blockIndex = (int)(myPosition / myBlockSize);
      long streamOffset = myBlocks[blockIndex] * myBlockSize + myPosition % myBlockSize;
      var readSize = Math.Min(count, (int)(myBlockSize - myPosition % myBlockSize));

      myUnderlayStream.Position = streamOffset;

      var realRead = 0;
      while (realRead != count) {
        myUnderlayStream.Position = streamOffset;
        realRead += myUnderlayStream.Read(buffer, offset + realRead, readSize);

        readSize = count - realRead > myBlockSize ? (int)myBlockSize : count - realRead;

        // Stops once the last listed block has been read, so a short block list yields fewer bytes
        // than requested.
        if (blockIndex >= myBlocks.GetUpperBound(0))
          break;
        streamOffset = myBlocks[++blockIndex] * myBlockSize;
      }
      myPosition += realRead;

      return realRead;
    }

    public override void Write (byte[] buffer, int offset, int count) {
      throw new NotSupportedException();
    }
  }
}
