using System;
using System.Text;

namespace JetBrains.BuildServer.CommonLoggers.Util
{
  /// <summary>
  /// Collects text and hands it on in pieces: as soon as the collected text reaches the limit, and
  /// on Flush. Nothing is handed on while nothing is collected.
  /// </summary>
  public class OutputFlush
  {
    private readonly Action<string> myPrint;
    private readonly int myLimit;
    private readonly StringBuilder myBuffer = new StringBuilder();

    public OutputFlush(Action<string> print, int limit)
    {
      myPrint = print;
      myLimit = limit;
    }

    public void Append(string text)
    {
      if (text == null) return;
      string full = null;
      lock (myBuffer)
      {
        myBuffer.Append(text);
        if (myBuffer.Length >= myLimit)
          full = Take();
      }
      if (full != null)
        myPrint(full);
    }

    public void Flush()
    {
      string text;
      lock (myBuffer)
        text = Take();
      if (text != null)
        myPrint(text);
    }

    private string Take()
    {
      if (myBuffer.Length == 0) return null;
      var text = myBuffer.ToString();
      myBuffer.Length = 0;
      return text;
    }
  }
}
