using System;
using System.IO;
using System.Text;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.SyneLio.Utils;

namespace JetBrains.BuildServer.CommonLoggers.Util
{
  /// <summary>
  /// Made inside an application domain (for instance a test domain), takes what is written to
  /// Console.Out and Console.Error there and writes it as build log messages: standard output as
  /// normal messages, standard error as warnings, in pieces of up to 2048 characters or on
  /// FlushAll. Dispose writes the rest and gives the console writers back.
  /// </summary>
  public class StandardOutputsCapturer : EternalMarshalByRef, IDisposable
  {
    private const int LIMIT = 2048;
    private readonly TextWriter myOldOut;
    private readonly TextWriter myOldError;
    private readonly OutputFlush myOut;
    private readonly OutputFlush myError;
    private bool myIsDisposed;

    public StandardOutputsCapturer(ITextMessage message)
    {
      myOut = new OutputFlush(delegate(string text) { message.Message(DateTime.Now, text, Status.NORMAL); }, LIMIT);
      myError = new OutputFlush(delegate(string text) { message.Message(DateTime.Now, text, Status.WARNING); }, LIMIT);
      myOldOut = Console.Out;
      myOldError = Console.Error;
      Console.SetOut(TextWriter.Synchronized(new FlushWriter(myOut)));
      Console.SetError(TextWriter.Synchronized(new FlushWriter(myError)));
    }

    public void FlushAll()
    {
      myOut.Flush();
      myError.Flush();
    }

    public void Dispose()
    {
      if (myIsDisposed) return;
      myIsDisposed = true;
      Console.SetOut(myOldOut);
      Console.SetError(myOldError);
      FlushAll();
    }

    private class FlushWriter : TextWriter
    {
      private readonly OutputFlush myFlush;

      public FlushWriter(OutputFlush flush)
      {
        myFlush = flush;
      }

      public override Encoding Encoding
      {
        get { return Encoding.UTF8; }
      }

      public override void Write(char value)
      {
        myFlush.Append(value.ToString());
      }

      public override void Write(string value)
      {
        myFlush.Append(value);
      }

      public override void Write(char[] buffer, int index, int count)
      {
        myFlush.Append(new string(buffer, index, count));
      }
    }
  }
}
