/*
 * Stream over a list of byte arrays that act as consecutive chunks of one address space. It either
 * reads a fixed range over caller-supplied buffers, which makes it read-only, or starts empty and
 * grows by appending 65536-byte buffers as Write or SetLength need them. All positions are kept as
 * absolute offsets into the concatenated buffers, including myStartOffset, and
 * TryGetBufferAndOffsetOfPosition maps them to a buffer index and an in-buffer offset. The current
 * index and offset are cached next to the position, and Seek, Read, Write and SetLength must
 * update all three together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Util.DataStructures;

namespace JetBrains.Util.dataStructures
{
  public class ChunkedMemoryStream : Stream
  {
    /// <summary>
    /// Size of every buffer the stream allocates for itself; supplied buffers may have any nonzero
    /// length.
    /// </summary>
    public static readonly int DefaultChunkSize = 65536;

    // Track buffers allocated.
    private readonly ChunkList<byte[]> myBuffers = new ChunkList<byte[]>();

    // The stream is operating on given buffers.
    private readonly bool myIsOnUserBuffers;

    // The starting offset within the first buffer. Note that we don't actually cut off any of the first buffer.
    private readonly long myStartOffset;

    /// <summary>
    /// Index of the buffer that holds the current position. It equals the buffer count when the
    /// position sits just past the last allocated byte.
    /// </summary>
    private int myCurrentBufferIndex;

    // Offset within the current buffer accessed by Read or Write.
    private int myCurrentBufferOffset;

    // The length of the whole stream. 
    private long myLengthIncludingStartOffset;
    /// <summary>
    /// Current position as an absolute offset into the concatenated buffers; Position subtracts
    /// myStartOffset from it.
    /// </summary>
    private long myPositionIncludingStartOffset;

    /// <summary>
    /// The chained constructor marks the instance as running on user buffers, and the body clears
    /// that flag afterwards. The result is a writable stream with length 0 and its position at
    /// buffer 0, offset 0.
    /// </summary>
    public ChunkedMemoryStream() : this(EmptyArray<byte[]>.Instance)
    {
      myIsOnUserBuffers = false;
    }


    public ChunkedMemoryStream([NotNull] IEnumerable<byte[]> buffers)
      : this(buffers, 0, -1)
    {
    }

    /// <summary>
    /// Example: buffers of 10 and 20 bytes with offset 5 and count -1 give count 25 and an absolute
    /// length of 30. Position 0 then maps to buffer 0, offset 5.
    /// </summary>
    public ChunkedMemoryStream([NotNull] IEnumerable<byte[]> buffers, long offset, long count)
    {
      if (buffers == null)
        throw new ArgumentNullException("buffers");
      // By definition we cannot write into those streams, and must never truncate the buffer list.
      myIsOnUserBuffers = true;

      // Trim empty buffers. They should not be returned by GetBuffers.
      myBuffers.AddRange(from buffer in buffers.WhereNotNull()
                         where buffer.Length > 0
                         select buffer);

      // The total size across the kept buffers bounds both offset and count.
      long fullLength = myBuffers.Aggregate(0L, (acc, buffer) => acc + buffer.Length);
      // A count of -1 means the rest of the storage after the offset.
      if (count == -1)
        count = fullLength - offset;
      if (count > fullLength)
      {
        var ex = new ArgumentOutOfRangeException("count", count, "The count is larger than the available storage size.");
        Contract.Assume(ex.ParamName == "count");
        throw ex;
      }
      if (offset < 0)
        throw new ArgumentOutOfRangeException("offset", offset, "The offset is beyond the beginning of the storage.");
      if (offset + count > fullLength)
      {
        var ex = new ArgumentException("The end of the range is beyond the end of the storage.");
        Contract.Assume(ex.ParamName == null);
        throw ex;
      }
      myLengthIncludingStartOffset = offset + count;
      myStartOffset = offset;
      // Sets the cached buffer index and offset for position 0, which is absolute offset
      // myStartOffset.
      SeekCore(0, SeekOrigin.Begin);
    }

    /// <summary>
    /// Returns the live buffer list itself. For a self-allocated stream it can hold trailing
    /// buffers and bytes past Length.
    /// </summary>
    public IEnumerable<byte[]> GetBuffers()
    {
      return myBuffers;
    }

    /// <summary>
    /// Drops trailing buffers that lie wholly past Length. Example with three 65536-byte buffers:
    /// length 65536 maps to buffer 1, offset 0. Since nothing in buffer 1 is used, bi becomes 0 and
    /// buffers are removed until one remains. A length of 0 gives bi = -1 and removes them all.
    /// </summary>
    public void TrimExcess()
    {
      if (myIsOnUserBuffers)
        throw new InvalidOperationException("The stream is operating on pre-fabricated buffers which cannot be modified.");

      int bi, bo;
      GetBufferAndOffsetOfPosition(myLengthIncludingStartOffset, out bi, out bo);

      // Pessimize the current buffer, if any, to retain the current exact actual length.
      if (bo == 0)
        --bi;

      for (; bi < myBuffers.Count - 1; )
      {
        myBuffers.RemoveAt(myBuffers.Count - 1);
      }
    }

    /// <summary>
    /// Resolves the origin to a position relative to myStartOffset and rejects anything outside
    /// 0..Length. It then stores the absolute position and refreshes the cached buffer index and
    /// offset. Seeking to exactly Length is allowed, which is what lets Write append; seeking past
    /// it throws instead of extending the stream.
    /// </summary>
    private long SeekCore(long offset, SeekOrigin origin)
    {
      long realPosition;
      switch (origin)
      {
        case SeekOrigin.Begin:
          realPosition = offset;
          break;
        case SeekOrigin.Current:
          // Relative to the “fake” buffer 0; the user-virtual buffer starts at zero.
          realPosition = Position + offset;
          break;
        case SeekOrigin.End:
          realPosition = Length + offset;
          break;
        default:
          throw new ArgumentOutOfRangeException("origin", origin, "Unexpected Origin value.");
      }
      if (realPosition < 0)
      {
        var ex = new ArgumentOutOfRangeException("offset", offset, "The desired position is beyond the beginning of the stream.");
        Contract.Assume(ex.ActualValue == (object) offset);
        throw ex;
      }
      if (realPosition > Length)
      {
        var ex = new ArgumentOutOfRangeException("offset", offset, "The desired position is beyond the end of the stream.");
        Contract.Assume(ex.ActualValue == (object) offset);
        throw ex;
      }

      myPositionIncludingStartOffset = realPosition + myStartOffset;

      GetBufferAndOffsetOfPosition(myPositionIncludingStartOffset, out myCurrentBufferIndex, out myCurrentBufferOffset);

      return realPosition;
    }

    /// <summary>
    /// Changes Length, with value taken relative to myStartOffset. Shrinking keeps the buffers and
    /// their bytes, and only pulls the position back if it lay beyond the new end. Growing first
    /// finds whether the new end already lies inside allocated buffers. Unless isForWriting is set,
    /// it zeroes the range from the old end, and it allocates more buffers when capacity falls
    /// short.
    /// </summary>
    private void SetLengthCore(long value, bool isForWriting)
    {
      if (value < 0)
      {
        var ex = new ArgumentOutOfRangeException("value", value, "The value must be nonnegative.");
        Contract.Assume(ex.ActualValue == (object) value);
        throw ex;
      }

      long oldLengthIncludingOffset = myLengthIncludingStartOffset;
      myLengthIncludingStartOffset = myStartOffset + value;

      // Setting the current length does nothing. It returns before the read-only check, so it also
      // works on user buffers.
      if (myLengthIncludingStartOffset == oldLengthIncludingOffset)
        return; // nothing to do.

      if (myIsOnUserBuffers)
        throw new InvalidOperationException("This memory stream has been created on user buffers and cannot be modified. Check CanWrite before calling into modification routines.");

      long lengthDifference = myLengthIncludingStartOffset - oldLengthIncludingOffset;

      if (lengthDifference < 0)
      {
        int bi, bo;
        GetBufferAndOffsetOfPosition(myLengthIncludingStartOffset, out bi, out bo);

        TruncateBuffersStrategy(bi);

        // Move us to the very last position in the stream.
        if (myPositionIncludingStartOffset > myLengthIncludingStartOffset)
        {
          myPositionIncludingStartOffset = myLengthIncludingStartOffset;
          myCurrentBufferIndex = bi;
          myCurrentBufferOffset = bo;
        }
      }
      else
      {
        int oi, oo;
        // When the position is at the old end, the cached index and offset already describe that
        // end, which saves a scan over the buffers.
        if (oldLengthIncludingOffset == myPositionIncludingStartOffset)
        {
          oi = myCurrentBufferIndex;
          oo = myCurrentBufferOffset;
        }
        else
        {
          GetBufferAndOffsetOfPosition(oldLengthIncludingOffset, out oi, out oo);
        }

        int bi = -1;
        int bo = -1;

        long lCapacity;

        // Optimization: if the old capacity is fully allocated, and we are on the last buffer,
        // simply use lengthDifference as the capacity of the last buffer.
        if (oldLengthIncludingOffset == myPositionIncludingStartOffset)
        {
          // A position at index Count means the old end sits exactly at the end of all buffers, so
          // the allocated capacity equals the old length.
          if (myCurrentBufferIndex == myBuffers.Count)
            lCapacity = oldLengthIncludingOffset;
          else if (myCurrentBufferIndex == myBuffers.Count - 1)
          {
            // Capacity is the old length plus what is left in the last buffer. Example: the last
            // buffer has 65536 bytes, the old end is at its offset 1000 and the length grows by
            // 500. The new end is below capacity, so it lands at offset 1500 in the same buffer
            // and nothing is allocated.
            lCapacity = oldLengthIncludingOffset + (myBuffers[myBuffers.Count - 1].Length - myCurrentBufferOffset);
            if (myLengthIncludingStartOffset < lCapacity)
            {
              bi = myCurrentBufferIndex;
              bo = (int) (myCurrentBufferOffset + lengthDifference);
              // -1 marks the new end as lying inside allocated buffers, the same convention
              // TryGetBufferAndOffsetOfPosition uses.
              lCapacity = -1;
            }
          }
          else
          {
            lCapacity = TryGetBufferAndOffsetOfPosition(myLengthIncludingStartOffset, out bi, out bo);
          }
        }
        else
        {
          lCapacity = TryGetBufferAndOffsetOfPosition(myLengthIncludingStartOffset, out bi, out bo);
        }

        // Write passes isForWriting as true and skips the zeroing: the position never exceeds
        // Length, so the bytes Write copies cover the whole grown range. SetLength zeroes that
        // range instead, because an earlier shrink may have left old bytes in the buffers.
        if (lCapacity == -1)
        {
          if (bi < 0 || bo < 0)
            throw new InvalidOperationException("Must have been defined in this branch.");

          if (!isForWriting)
            SetLengthCore_Wipe(oi, oo, bi, bo);
        }
        else
        {
          if (!isForWriting)
            SetLengthCore_Wipe(oi, oo, myBuffers.Count, 0);

          // Zeroes everything from the old end to the end of the existing buffers, then appends
          // new buffers, which start zero-filled.
          AllocateBuffersStrategy(lCapacity, myLengthIncludingStartOffset);
        }
      }
    }

    /// <summary>
    /// Zeroes the bytes between the old end and the new end. Example: old end at buffer 0, offset
    /// 100, and new end at buffer 2, offset 50. Buffer 1 is cleared whole, buffer 0 from offset 100
    /// to its end, and the first 50 bytes of buffer 2. A new end at index Count with offset 0
    /// stands for the end of all buffers.
    /// </summary>
    private void SetLengthCore_Wipe(int nOldLastUsedBuffer, int nOldCurrentBufferOffset, int nNewLastUsedBuffer, int nNewCurrentBufferOffset)
    {
      // An old end past all buffers leaves no existing byte after it to clear.
      if (nOldLastUsedBuffer >= myBuffers.Count)
        return;

      // All filled areas that were removed must be wiped.
      byte[] buf;
      for (int i = nOldLastUsedBuffer + 1; i < nNewLastUsedBuffer; ++i)
      {
        buf = myBuffers[i];
        Array.Clear(buf, 0, buf.Length);
      }

      if (nOldLastUsedBuffer == nNewLastUsedBuffer)
      {
        buf = myBuffers[nOldLastUsedBuffer];
        Array.Clear(buf, nOldCurrentBufferOffset, nNewCurrentBufferOffset - nOldCurrentBufferOffset);
      }
      else
      {
        buf = myBuffers[nOldLastUsedBuffer];
        Array.Clear(buf, nOldCurrentBufferOffset, buf.Length - nOldCurrentBufferOffset);

        if (nNewLastUsedBuffer == myBuffers.Count)
          return;
        buf = myBuffers[nNewLastUsedBuffer];
        Array.Clear(buf, 0, nNewCurrentBufferOffset);
      }
    }

    /// <summary>
    /// Finds the buffer index and the offset within that buffer of the specified position.
    /// Returns the currently allocated capacity if the position lies beyond the allocated buffers.
    /// </summary>
    /// <param name="lPositionIncludingStartOffset">Position including the StartOffset, can be aquired from myPositionIncludingOffset.</param>
    /// <param name="nBufferIndex">Resulting buffer index.</param>
    /// <param name="nCurrentBufferOffset">Resulting buffer offset.</param>
    /// <returns>-1 if the position falls within the allocated buffers; otherwise the allocated capacity.</returns>
    private long TryGetBufferAndOffsetOfPosition(long lPositionIncludingStartOffset, out int nBufferIndex, out int nCurrentBufferOffset)
    {
      if (lPositionIncludingStartOffset < 0)
        throw new ArgumentOutOfRangeException("lPositionIncludingStartOffset", lPositionIncludingStartOffset, "The position must be nonnegative.");

      // Walks the cumulative buffer sizes. Example with buffers of 10 and 20 bytes: position 15
      // gives buffer 1, offset 20 - (30 - 15) = 5. Position 30 gives index 2, offset 0, the slot
      // just past the last buffer. Position 40 gives offset -1 and returns the capacity 30.
      long chunkEnd = 0;
      for (nBufferIndex = 0; nBufferIndex < myBuffers.Count; ++nBufferIndex)
      {
        chunkEnd += myBuffers[nBufferIndex].Length;
        if (lPositionIncludingStartOffset < chunkEnd)
        {
          nCurrentBufferOffset = (int) (myBuffers[nBufferIndex].Length - (chunkEnd - lPositionIncludingStartOffset));
          return -1;
        }
      }

      if (lPositionIncludingStartOffset == chunkEnd)
      {
        nCurrentBufferOffset = 0;
        return -1;
      }

      // Position was not found within the given buffers; return the capacity allocated so far.
      nCurrentBufferOffset = -1;
      return chunkEnd;
    }


    /// <summary>
    /// Maps the position the same way, but throws when it lies beyond the allocated buffers instead
    /// of returning the capacity.
    /// </summary>
    private void GetBufferAndOffsetOfPosition(long lPositionIncludingStartOffset, out int nBufferIndex, out int nCurrentBufferOffset)
    {
      long position = TryGetBufferAndOffsetOfPosition(lPositionIncludingStartOffset, out nBufferIndex, out nCurrentBufferOffset);
      if (position == -1) return;
      var ex = new ArgumentOutOfRangeException("lPositionIncludingStartOffset", lPositionIncludingStartOffset, "The position does not fall within the currently allocated buffers.");
      Contract.Assume(ex.ActualValue == (object) lPositionIncludingStartOffset);
      throw ex;
    }

    private void TruncateBuffersStrategy(int nLastUsedBuffer)
    {
    }

    /// <summary>
    /// Appends whole buffers until the capacity covers the desired length. Example: growing from 0
    /// to 100000 bytes adds two 65536-byte buffers, 131072 bytes in all. A need of zero or less
    /// adds none.
    /// </summary>
    private void AllocateBuffersStrategy(long lCurrentCapacity, long lDesiredCapacity)
    {
      long lNeededCapacity = lDesiredCapacity - lCurrentCapacity;
      while (lNeededCapacity > 0)
      {
        myBuffers.Add(new byte[DefaultChunkSize]);
        lNeededCapacity -= DefaultChunkSize;
      }
    }

    /// <summary>
    /// There is nothing to flush, since all data already lives in the buffers.
    /// </summary>
    public override void Flush()
    {
    }

    /// <summary>
    /// Copies until count bytes are read, the buffers run out or Length is reached. It returns the
    /// number of bytes copied, which is 0 at the end of the stream.
    /// </summary>
    public override int Read([NotNull] byte[] buffer, int offset, int count)
    {
      if (buffer == null)
        throw new ArgumentNullException("buffer");
      if (buffer.Length < count)
      {
        var ex = new ArgumentOutOfRangeException("count", count, "The count is too large for the given read buffer.");
        Contract.Assume(ex.ActualValue == (object) count);
        throw ex;
      }
      if (count < 0)
      {
        var ex = new ArgumentOutOfRangeException("count", count, "The count is negative.");
        Contract.Assume(ex.ActualValue == (object)count);
        throw ex;
      }
      if (offset < 0)
      {
        var ex = new ArgumentOutOfRangeException("offset", offset, "The offset is negative.");
        Contract.Assume(ex.ActualValue == (object) offset);
        throw ex;
      }
      if (offset + count > buffer.Length)
      {
        var ex = new ArgumentException("Trying to write beyond the end of the buffer.");
        Contract.Assume(ex.ParamName == null);
        throw ex;
      }

      // Start reading, stop at the end of the stream.
      int lTotalBytesRead = 0;

      while (count > 0 && myCurrentBufferIndex < myBuffers.Count && myPositionIncludingStartOffset < myLengthIncludingStartOffset)
      {
        byte[] buf = myBuffers[myCurrentBufferIndex];
        if (buf.Length == 0)
          throw new InvalidOperationException("Unexpected zero-length buffer.");
        // Each step takes the least of three amounts: what the caller still wants, what remains in
        // this buffer and what remains before Length.
        int nBytesMustRead = (int) (Math.Min(Math.Min(count, buf.Length - myCurrentBufferOffset), myLengthIncludingStartOffset - myPositionIncludingStartOffset));
        Array.Copy(buf, myCurrentBufferOffset, buffer, offset, nBytesMustRead);

        lTotalBytesRead += nBytesMustRead;
        myPositionIncludingStartOffset += nBytesMustRead;
        myCurrentBufferOffset += nBytesMustRead;

        // A buffer read to its end moves the cached index to the next buffer at offset 0, keeping
        // index and offset consistent with the position.
        if (myCurrentBufferOffset == buf.Length)
        {
          ++myCurrentBufferIndex;
          myCurrentBufferOffset = 0;
        }

        offset += nBytesMustRead;
        count -= nBytesMustRead;
      }

      return lTotalBytesRead;
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
      return SeekCore(offset, origin);
    }

    public override void SetLength(long value)
    {
      SetLengthCore(value, false);
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
      if (buffer == null)
        throw new ArgumentNullException("buffer");
      if (buffer.Length < count)
      {
        var ex = new ArgumentOutOfRangeException("count", count, "The count is too large for the given read buffer.");
        Contract.Assume(ex.ActualValue == (object)count);
        throw ex;
      }
      if (count < 0)
      {
        var ex = new ArgumentOutOfRangeException("count", count, "The count is negative.");
        Contract.Assume(ex.ActualValue == (object)count);
        throw ex;
      }
      if (offset < 0)
      {
        var ex = new ArgumentOutOfRangeException("offset", offset, "The offset is negative.");
        Contract.Assume(ex.ActualValue == (object)offset);
        throw ex;
      }
      if (offset + count > buffer.Length)
      {
        var ex = new ArgumentException("Trying to write beyond the end of the buffer.");
        Contract.Assume(ex.ParamName == null);
        throw ex;
      }

      // A zero-length write returns before the read-only check, so it does not throw on user
      // buffers.
      if (count == 0)
        return;

      if (myIsOnUserBuffers)
        throw new InvalidOperationException("This memory stream has been created on user buffers and cannot be modified. Check CanWrite before calling into modification routines.");

      // Allocate buffers as necessary.
      // The buffer accessed by myCurrentBufferIndex need not actually be full, if length is already adjusted.

      // Expand length, then allocate buffers. Then start writing.
      if (myPositionIncludingStartOffset + count > myLengthIncludingStartOffset)
        SetLengthCore(myPositionIncludingStartOffset + count, true);

      // Start writing.
      while (count > 0)
      {
        // SetLengthCore has allocated through the new end, so myCurrentBufferIndex is valid here
        // even when the position started just past the last buffer.
        byte[] buf = myBuffers[myCurrentBufferIndex];
        if (buf.Length == 0)
          throw new InvalidOperationException("Unexpected zero-length buffer.");

        int nBytesMustWrite = Math.Min(count, buf.Length - myCurrentBufferOffset);
        Array.Copy(buffer, offset, buf, myCurrentBufferOffset, nBytesMustWrite);
        myPositionIncludingStartOffset += nBytesMustWrite;
        myCurrentBufferOffset += nBytesMustWrite;

        if (myCurrentBufferOffset == buf.Length)
        {
          ++myCurrentBufferIndex;
          myCurrentBufferOffset = 0;
        }

        offset += nBytesMustWrite;
        count -= nBytesMustWrite;
      }
    }

    public override bool CanRead
    {
      get { return true; }
    }

    public override bool CanSeek
    {
      get { return true; }
    }

    /// <summary>
    /// Returns false for streams built on supplied buffers; Write and any SetLength that changes
    /// the length throw on them.
    /// </summary>
    public override bool CanWrite
    {
      get { return myIsOnUserBuffers == false; }
    }

    public override long Length
    {
      // Both fields include myStartOffset, so their difference is the visible length.
      get { return myLengthIncludingStartOffset - myStartOffset; }
    }

    public override long Position
    {
      get { return myPositionIncludingStartOffset - myStartOffset; }

      set
      {
        // Goes through Seek, so a value outside 0..Length throws ArgumentOutOfRangeException.
        Seek(value, SeekOrigin.Begin);
      }
    }
  }
}
