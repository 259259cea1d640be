/*
 * Adapts AsyncMessageStreamReader to a server-side named pipe. The pipe's IsMessageComplete flag
 * serves as the end-of-message predicate, and the nested reader's MessageReceived signal is
 * exposed directly. BeginReadMessage starts reading at once when a client is connected, and
 * otherwise waits for a connection first.
 */
using System;
using System.IO;
using System.IO.Pipes;

using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.Util.NamedPipes
{
  public sealed class AsyncServerPipeMessageReader
  {
    private readonly Lifetime myLifetime;
    private readonly NamedPipeServerStream myPipe;
    private readonly AsyncMessageStreamReader myReaderNested;

    public AsyncServerPipeMessageReader(Lifetime lifetime, [NotNull] NamedPipeServerStream pipe)
    {
      if (pipe == null) throw new ArgumentNullException("pipe");
      myLifetime = lifetime;
      myPipe = pipe;
      myReaderNested = new AsyncMessageStreamReader(lifetime, pipe, () => pipe.IsMessageComplete);
    }

    [NotNull]
    public ISignal<Stream> MessageReceived
    {
      get { return myReaderNested.MessageReceived; }
    }

    public void BeginReadMessage()
    {
      if (myPipe.IsConnected)
      {
        myReaderNested.BeginReadMessage();
        return;
      }

      // A lifetime-bound signal carries the connection callback. Its handler ends the wait,
      // logging any failure, and then starts reading.
      var connected = new Signal<IAsyncResult>(myLifetime, "AsyncServerPipeMessageReader.Connected");
      connected.Advise(myLifetime, result =>
        {
          // Results that are not completed are ignored, so reading starts only after the wait has
          // finished.
          if (!result.IsCompleted) return;
          Logger.Catch(() => myPipe.EndWaitForConnection(result));
          myReaderNested.BeginReadMessage();
        });
      myPipe.BeginWaitForConnection(connected.Fire, null);
    }
  }
}
