/*
 * Connects a writing delegate to a reading delegate through an in-memory CyclicBuffer on one
 * thread, switching between fibers instead of threads. StreamPipeRun owns the buffer and three
 * fibers. The first is the calling thread's primary fiber, the second runs the writer delegate
 * against the buffer's input, and the third runs the reader delegate against its output. Each
 * delegate is handed a Streamer wrapper whose hooks decide when to switch. A read that would find
 * too little data yields to the writer, and a write that fills the outstanding demand yields back
 * to the reader.
 */
using System;
using System.Diagnostics;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Concurrency;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.DataStructures
{
  public static class StreamPipe
  {
    /// <summary>
    /// Pairs one writer with one reader for a single run: construct it, call Run, then Dispose to
    /// release the fibers.
    /// </summary>
    public class StreamPipeRun : IDisposable
    {
      [NotNull] private readonly IFiber _fiberReader;
      [NotNull] private readonly IFiber _fiberWriter;
      [NotNull] private readonly Action<Stream> _funcReader;
      [NotNull] private readonly Action<Stream> _funcWriter;
      [NotNull] public readonly CyclicBuffer Buffer = new CyclicBuffer();

      /// <summary>
      /// Default for MinDemand. A read that finds too little buffered data asks the writer for at
      /// least this many bytes (0x1000 = 4096) before control comes back to the reader.
      /// </summary>
      public static readonly int MinDemandDefault = 0x1000;
      private int _nMinDemand = MinDemandDefault;

      /// <summary>
      /// Lifetime that owns every fiber registered in the constructor; Dispose terminates it to
      /// release them.
      /// </summary>
      [NotNull] private readonly ObsoleteLifetimeAndDefinitionAtTheSameTime Disposables =
        (ObsoleteLifetimeAndDefinitionAtTheSameTime)Lifetimes.Define(EternalLifetime.Instance, "StreamPipeRun").EnsureEverTerminated_FreeThreaded("StreamPipeRun");

      public StreamPipeRun([NotNull] Action<Stream> funcWriter, [NotNull] Action<Stream> funcReader)
      {
        if (funcWriter == null)
          throw new ArgumentNullException("funcWriter");
        if (funcReader == null)
          throw new ArgumentNullException("funcReader");

        _funcReader = funcReader;
        _funcWriter = funcWriter;



        // The current thread's fiber is registered alongside the two secondary fibers, so all
        // three are released together. The secondary fibers are only created here and start
        // running when Run yields to them.
        Disposables.Add(FiberOverThread.GetPrimaryFiber());
        Disposables.Add(_fiberWriter = FiberOverThread.CreateSecondaryFiber(FiberWriterProc));
        Disposables.Add(_fiberReader = FiberOverThread.CreateSecondaryFiber(FiberReaderProc));
      }
      public int MinDemand
      {
        get { return _nMinDemand; }
        // Zero is accepted, and then the demand is just the byte count the reader asked for.
        set
        {
          if (value < 0)
            throw new ArgumentOutOfRangeException("value", value, "The demand must be nonnegative.");
          _nMinDemand = value;
        }
      }

      /// <summary>
      /// Throws once either fiber has finished, so an instance cannot be run again after a
      /// completed pipe. The reader goes first so that its first short read sets Demand before the
      /// writer starts. Each later switch goes only to a fiber that is still unfinished when
      /// control is back on this thread.
      /// </summary>
      public void Run()
      {
        if (_fiberReader.IsCompleted || _fiberWriter.IsCompleted)
          throw new InvalidOperationException(string.Format("This object cannot be reused."));

        if (!_fiberReader.IsCompleted)
          _fiberReader.YieldTo();
        if (!_fiberWriter.IsCompleted)
          _fiberWriter.YieldTo();
        if (!_fiberReader.IsCompleted)
          _fiberReader.YieldTo();
      }


      /// <summary>
      /// This property can only be accessed from the fiber context or while the fiber is yielding to the next fiber.
      /// </summary>
      private int Demand { get; set; }
      /// <summary>
      /// Reader fiber body. An exception from the reader delegate is logged and swallowed, which
      /// ends this fiber.
      /// </summary>
      private void FiberReaderProc()
      {
        try
        {
          Buffer.Output.Behavior = CyclicBuffer.OutputStream.BehaviorFlags.WhenEmptyReadLess;
          var streamer = new Streamer(Buffer.Output);
          streamer.BeforeRead.Advise(args =>
                                             {
                                               // Switches to the writer only when the buffer holds
                                               // fewer bytes than this read asks for and the writer
                                               // has not finished; otherwise the read takes
                                               // whatever is buffered. Example: the reader asks for
                                               // 16 bytes while 5 are buffered and MinDemand is
                                               // 4096, so Demand becomes 4096 and the writer keeps
                                               // writing until 4096 bytes are buffered.
                                               if (Buffer.Count < args.Count && !_fiberWriter.IsCompleted)
                                               {
                                                 Demand = Math.Max(args.Count, MinDemand);
                                                 _fiberWriter.YieldTo();
                                               }
                                             });
          _funcReader(streamer);
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }
      }
      /// <summary>
      /// Writer fiber body, with the same logging of exceptions as the reader.
      /// </summary>
      private void FiberWriterProc()
      {
        try
        {
          var streamer = new Streamer(Buffer.Input);
          streamer.AfterWrite.Advise(() =>
                                             {
                                               // Once the reader has finished, written data is
                                               // discarded rather than left to accumulate.
                                               // Otherwise the writer yields only after the
                                               // buffered count reaches the Demand last set by the
                                               // reader.
                                               if (_fiberReader.IsCompleted)
                                                 Buffer.Clear();
                                               else if (Buffer.Count >= Demand)
                                                 _fiberReader.YieldTo();
                                             });
          _funcWriter(streamer);
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }
      }
      #region dispose support

      /// <summary>
      /// Terminates the lifetime and with it the three fibers registered in the constructor.
      /// </summary>
      public void Dispose()
      {
        Disposables.Terminate();
      }
      #endregion
    }

    /// <summary>
    /// Stream decorator that forwards every member to the wrapped buffer stream. It also raises a
    /// signal before each Read and after each Write, and the fiber procs subscribe to those signals
    /// to switch fibers.
    /// </summary>
    private class Streamer : Stream
    {
      [NotNull] public readonly Signal<BufferEventArgs> AfterWrite = new Signal<BufferEventArgs>("AfterWrite");
      [NotNull] public readonly Signal<BufferEventArgs> BeforeRead = new Signal<BufferEventArgs>("BeforeRead");

      [NotNull] private readonly Stream _streamWrapped;

      public Streamer([NotNull] Stream streamWrapped)
      {
        if (streamWrapped == null)
          throw new ArgumentNullException("streamWrapped");
        _streamWrapped = streamWrapped;
      }

      public override void Flush()
      {
        _streamWrapped.Flush();
      }
      public override int Read(byte[] buffer, int offset, int count)
      {
        // Fired before the read so a handler can switch to the writer and refill the buffer; the
        // same call then reads the new data.
        BeforeRead.Fire(new BufferEventArgs(buffer, offset, count));
        return _streamWrapped.Read(buffer, offset, count);
      }
      public override long Seek(long offset, SeekOrigin origin)
      {
        return _streamWrapped.Seek(offset, origin);
      }
      public override void SetLength(long value)
      {
        _streamWrapped.SetLength(value);
      }
      public override void Write(byte[] buffer, int offset, int count)
      {
        _streamWrapped.Write(buffer, offset, count);
        // Fired only after the bytes are in the buffer, so the handler's Buffer.Count check
        // already includes them.
        AfterWrite.Fire(new BufferEventArgs(buffer, offset, count));
      }
      #region Overrides of Stream



      public override bool CanRead
      {
        get
        {
          return _streamWrapped.CanRead;
        }
      }
      public override bool CanSeek
      {
        get
        {
          return _streamWrapped.CanSeek;
        }
      }
      public override bool CanWrite
      {
        get
        {
          return _streamWrapped.CanWrite;
        }
      }
      public override long Length
      {
        get
        {
          return _streamWrapped.Length;
        }
      }
      public override long Position
      {
        get
        {
          return _streamWrapped.Position;
        }
        set
        {
          _streamWrapped.Position = value;
        }
      }
      #endregion
    }

    /// <summary>
    /// Describes the byte range of one Read or Write call; BeforeRead handlers use Count as the
    /// requested size.
    /// </summary>
    public class BufferEventArgs : EventArgs
    {
      [NotNull] private readonly byte[] _buffer;
      private readonly int _count;
      private readonly int _offset;

      public BufferEventArgs([NotNull] byte[] buffer, int offset, int count)
      {
        if (buffer == null)
          throw new ArgumentNullException("buffer");
        _buffer = buffer;
        _offset = offset;
        _count = count;
      }

      [NotNull] public byte[] Buffer
      {
        get
        {
          return _buffer;
        }
      }

      public int Count
      {
        get
        {
          // Debug.Assert is checked only in debug builds; release builds return the value without
          // the check.
          Debug.Assert(_buffer.Length >= _count, "Count number exceeds the length of the buffer");
          return _count;
        }
      }
      public int Offset
      {
        get
        {
          Debug.Assert(_buffer.Length >= _offset, "Offset exceeds the length of the buffer");
          return _offset;
        }
      }
    }


    /// <summary>
    /// This function runs input-writing code and output-reading code in a cooperative fashion.
    /// Multithreading is avoided by using fibers: the output-reading code is run in the context
    /// of a fiber, and the input-writting code yields to that fiber if some output is already
    /// available. Both the input and the output are streams 
    /// (the output is buffered internally in accordance with the consuming code behavior), so cooperation
    /// may occur even if an input/output delegate performs read or write operation in some
    /// separate method somewhere upper in the call-stack.<br/>
    /// The procedure stops after both feeding code and consuming code exit.
    /// </summary>
    public static void Run([NotNull] Action<Stream> funcWriter, [NotNull] Action<Stream> funcReader)
    {
      if (funcWriter == null)
        throw new ArgumentNullException("funcWriter");
      if (funcReader == null)
        throw new ArgumentNullException("funcReader");



      // The using block disposes the fibers even when Run throws.
      using (var run = new StreamPipeRun(funcWriter, funcReader))
        run.Run();
    }
  }
}
