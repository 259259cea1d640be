/*
 * Routes System.Diagnostics trace output into the product logger. Writes are logged with a
 * trace-write tag, and failures are logged as errors only when the caller's stack trace text
 * contains a fixed marker string.
 */
using System.Diagnostics;
using JetBrains.Util;

namespace JetBrains.Application
{
  internal class ShellTraceListener : TraceListener
  {
    private static void WriteCore(string message)
    {
      // The option is forced on while logging, so the message is not sent back to debug output,
      // and the old value is restored even if logging throws.
      bool isDebug = DebugOutputLogEventListener.OptionDontWriteDebugStream;
      DebugOutputLogEventListener.OptionDontWriteDebugStream = true;

      try
      {
        Logger.LogMessage("[Trace::Write] " + message);
      }
      finally
      {
        DebugOutputLogEventListener.OptionDontWriteDebugStream = isDebug;        
      }
    }

    public override void Fail(string message)
    {
      // Skipping one frame leaves this method out of the stack trace that is searched.
      StackTrace st = new StackTrace(1);
      if (st.ToString().IndexOf("JetBrains")>=0)
        Logger.LogError("[Trace::Fail] " + message);
    }

    public override void Fail(string message, string detailMessage)
    {
      StackTrace st = new StackTrace(1);
      if (st.ToString().IndexOf("JetBrains")>=0)
        Logger.LogError("[Trace::Fail] " + message + "\r\nDetails:" + detailMessage);
    }

    public override void Write(string message)
    {
      WriteCore(message);
    }

    public override void WriteLine(string message)
    {
      WriteCore(message);
    }
  }  
}
