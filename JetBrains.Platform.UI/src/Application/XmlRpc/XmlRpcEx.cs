using System;
using System.Diagnostics;
using CookComputing.XmlRpc;

namespace JetBrains.Application.XmlRpc
{
  /// <summary>
  /// Runs one asynchronous XML-RPC call and waits for it, giving up when the caller cancels or the
  /// time runs out.
  /// </summary>
  public static class XmlRpcEx
  {
    private static readonly TimeSpan ourPollInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Starts the call with begin and finishes it with end, whose failures (faults, transport
    /// errors) propagate. On cancel or timeout the request is aborted and the default value is
    /// returned.
    /// </summary>
    public static T AsyncExecuteTimeout<T>(Func<XmlRpcAsyncResult> begin, Func<XmlRpcAsyncResult, T> end, Func<bool> isCanceled, TimeSpan timeout)
    {
      var asyncResult = begin();
      if (!Wait(asyncResult, isCanceled, timeout))
        return default(T);
      return end(asyncResult);
    }

    /// <summary>
    /// As above for calls without a value: true when the call completed, false on cancel or
    /// timeout.
    /// </summary>
    public static bool AsyncExecuteTimeout(Func<XmlRpcAsyncResult> begin, Action<XmlRpcAsyncResult> end, Func<bool> isCanceled, TimeSpan timeout)
    {
      var asyncResult = begin();
      if (!Wait(asyncResult, isCanceled, timeout))
        return false;
      end(asyncResult);
      return true;
    }

    private static bool Wait(XmlRpcAsyncResult asyncResult, Func<bool> isCanceled, TimeSpan timeout)
    {
      var stopwatch = Stopwatch.StartNew();
      while (!asyncResult.AsyncWaitHandle.WaitOne(ourPollInterval))
      {
        if (isCanceled() || stopwatch.Elapsed >= timeout)
        {
          asyncResult.Abort();
          return false;
        }
      }
      return true;
    }
  }
}
