/*
 * Shares parsed data across exception reports. Frames are interned, so the same method receives
 * the same Id in every trace, which makes FrameIds from different reports comparable. Parsed
 * traces are memoised per PersistableExceptionData. ExceptionStackTraceParser calls back into
 * GetStackFrame while parsing, and GetStackTrace drives that parse and then appends the report's
 * own message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JetBrains.Application.ExceptionReport
{
  public class ExceptionStackTraceCache : IDisposable
  {
    public ExceptionStackTraceCache()
    {
      myCache = new Dictionary<PersistableExceptionData, ExceptionStackTrace>();
      myFrameIndex = new JetHashSet<ExceptionStackFrame>();
    }

    public void Dispose()
    {
      // After this call the dictionary is gone, so GetStackTrace must not be used again.
      myCache = null;
    }

    /// <summary>
    /// Looks up a frame by type, method, signature and anonymity with a linear scan; index plays no
    /// part in the match. A new frame takes the next sequential Id and keeps the index it was first
    /// created with.
    /// </summary>
    public ExceptionStackFrame GetStackFrame(string fqtn, string method, string parameters, int index, bool isAnonymous)
    {
      var jetHashSet = myFrameIndex;
      var exceptionStackFrame = jetHashSet
        .FirstOrDefault(f => f.FullyQualifiedTypeName == fqtn && f.MethodName == method && f.Signature == parameters && f.IsAnonymous == isAnonymous);
      if (exceptionStackFrame == null)
      {
        exceptionStackFrame = new ExceptionStackFrame(myCurrentId++, fqtn, method, parameters, index, isAnonymous);
        myFrameIndex.Add(exceptionStackFrame);
      }

      return exceptionStackFrame;
    }

    public ExceptionStackTrace GetStackTrace(PersistableExceptionData data)
    {
      // A key mapped to null counts as absent and is parsed again, and the result then replaces
      // the null entry.
      if (myCache.ContainsKey(data) && (myCache[data] != null))
        return myCache[data];

      ExceptionStackTrace stackTrace;
      // Classes are not collected and messages are, with this cache supplying interned frames. The
      // report's Message is then added after any messages found in the text.
      stackTrace = ExceptionStackTraceParser.Parse(data.FullStacktrace, false, true, this);
      stackTrace.AddExceptionMessage(data.Message);
      if (!myCache.ContainsKey(data))
        myCache.Add(data, stackTrace);
      else
        myCache[data] = stackTrace;
      return stackTrace;
    }

    private Dictionary<PersistableExceptionData, ExceptionStackTrace> myCache;

    private int myCurrentId;
    private readonly JetHashSet<ExceptionStackFrame> myFrameIndex = new JetHashSet<ExceptionStackFrame>();
  }
}
