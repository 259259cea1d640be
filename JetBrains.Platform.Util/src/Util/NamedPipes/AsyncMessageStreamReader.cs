/*
 * Reads a stream asynchronously in fixed-size chunks and raises MessageReceived once per complete
 * message, passing the message bytes as a stream. BeginReadMessage starts one read, and each
 * completion callback hands the chunk to FireMessageReceivedIfComplete and, unless canceled,
 * issues the next read. Reading thus chains itself until a read returns zero bytes. Full chunks of
 * an unfinished message accumulate in myPreviousPartBuffers and are joined with the current buffer
 * once the caller's predicate reports the message complete. A zero-byte read sets the
 * end-of-stream event that WaitUtilEOF blocks on.
 */
using System;
using System.IO;
using System.Threading;

using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util.DataStructures;
using JetBrains.Util.dataStructures;

// ReSharper disable InconsistentNaming
// ReSharper disable SpecifyACultureInStringConversionExplicitly
// ReSharper disable RedundantStringFormatCall

namespace JetBrains.Util.NamedPipes
{
  /// <summary>
  /// Provides async methods to read message from <see cref="Stream"/>.
  /// </summary>
  public sealed class AsyncMessageStreamReader
  {
    private static readonly int DefaultBufferSize = 65536; // 64k
    private static readonly int MinBufferSize = 128;

    [NotNull] 
    private readonly Stream myStream;

    private readonly int myBufferSize;
    [NotNull] 
    private byte[] myBuffer;
    [NotNull]
    private readonly Func<bool> myFIsMessageComplete;
    private bool myIsCanceled;
    [CanBeNull]
    private ManualResetEvent myEventEof;
    private readonly ChunkList<byte[]> myPreviousPartBuffers = new ChunkList<byte[]>();

    [NotNull]
    public readonly ISignal<Stream> MessageReceived;

    public AsyncMessageStreamReader(Lifetime lifetime, [NotNull] Stream stream, [NotNull] Func<bool> FIsCompleteMessageReceived)
      : this(lifetime, stream, FIsCompleteMessageReceived, DefaultBufferSize)
    {
    }

    public AsyncMessageStreamReader(
      [NotNull] Lifetime lifetime, [NotNull] Stream stream, [NotNull] Func<bool> FIsCompleteMessageReceived, int bufferSize)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (stream == null) throw new ArgumentNullException("stream");
      if (FIsCompleteMessageReceived == null) throw new ArgumentNullException("FIsCompleteMessageReceived");
      
      myStream = stream;
      myFIsMessageComplete = FIsCompleteMessageReceived;
      MessageReceived = new Signal<Stream>(lifetime, "MessageReceived");

      // Sizes below 128 are raised to 128; a request for 16 gives 128-byte buffers.
      if (bufferSize < MinBufferSize)
        bufferSize = MinBufferSize;
      this.myBufferSize = bufferSize;
      myBuffer = new byte[myBufferSize];
      myIsCanceled = false;

      // The end-of-stream event is created when the lifetime starts and closed when it ends, so
      // after termination WaitUtilEOF returns at once.
      lifetime.AddBracket(
        () =>
          {
            myEventEof = new ManualResetEvent(false);
          },
        () =>
          {
            if (myEventEof != null) myEventEof.Close();
            myEventEof = null;
          });
    }

    [NotNull]
    public Stream BaseStream
    {
      get { return myStream; }
    }

    /// <summary>
    /// Clears any earlier cancel so the callback keeps chaining reads.
    /// </summary>
    public void BeginReadMessage()
    {
      if (myIsCanceled)
        myIsCanceled = false;

      myStream.BeginRead(myBuffer, 0, myBuffer.Length, OnBeginReadCompleted, null);
    }

    /// <summary>
    /// Does not abort a pending read; the callback checks this flag only before issuing the next
    /// read.
    /// </summary>
    public void CancelOperation()
    {
      myIsCanceled = true;
    }

    /// <summary>
    /// Blocks until a zero-byte read sets the event, then closes and forgets it, so later calls
    /// return immediately.
    /// </summary>
    public void WaitUtilEOF()
    {
      if (myEventEof == null)
        return;

      myEventEof.WaitOne();
      myEventEof.Close();
      myEventEof = null;
    }

    /// <summary>
    /// Called after each non-empty chunk. On completion, the stored full buffers plus the first
    /// nBytesInCurrentChunk bytes of the current buffer form the message.
    /// </summary>
    private void FireMessageReceivedIfComplete(int nBytesInCurrentChunk)
    {
      if (myFIsMessageComplete())
      {
        // With 65536-byte buffers, two stored parts and 100 new bytes, the stream covers
        // 2*65536+100 = 131172 bytes.
        using (var adHocStream = new ChunkedMemoryStream(
                                      myPreviousPartBuffers.Concat(myBuffer), 
                                      0, 
                                      myPreviousPartBuffers.Count*myBufferSize + nBytesInCurrentChunk))
        {
          // The stream is disposed as soon as Fire returns, so handlers must read it
          // synchronously.
          MessageReceived.Fire(adHocStream);
        }

        // The current buffer is reused for the next message; only the stored parts are released.
        myPreviousPartBuffers.Clear();
      }
      else
      {
        // An unfinished message must fill the buffer, because the length formula assumes every
        // stored part holds exactly myBufferSize bytes.
        if (nBytesInCurrentChunk < myBuffer.Length)
          throw new InvalidOperationException(
            @"This is not the last chunk of a multi-chunk message, but it's shorter than the buffer size.");

        // The filled buffer moves to the part list and a fresh one is allocated, so the next read
        // cannot overwrite stored bytes.
        myPreviousPartBuffers.Add(myBuffer);
        myBuffer = new byte[myBufferSize];
      }
    }

    /// <summary>
    /// Every exception is logged inside this callback, so a failure never escapes it.
    /// </summary>
    private void OnBeginReadCompleted(IAsyncResult ar)
    {
      try
      {
        var nBytesInCurrentChunk = 0;

        try
        {
          // A failed read leaves the count at 0, which is then handled like end of stream.
          nBytesInCurrentChunk = myStream.EndRead(ar);
        }
        catch (IOException exc)
        {
          Logger.LogException(exc);
        }
        catch (OperationCanceledException)
        {
          // skip
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }

        if (nBytesInCurrentChunk > 0)
        {
          try
          {
            FireMessageReceivedIfComplete(nBytesInCurrentChunk);
          }
          catch (Exception exc)
          {
            Logger.LogException(exc);
          }

          // Reads into myBuffer, which may be a fresh buffer after a chunk was stored.
          if (!myIsCanceled)
            myStream.BeginRead(myBuffer, 0, myBuffer.Length, OnBeginReadCompleted, null);
        }
        else if (null != myEventEof)
          myEventEof.Set();
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }
  }
}
