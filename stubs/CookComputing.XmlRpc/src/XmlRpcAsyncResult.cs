// Stand-in for the XML-RPC client library CookComputing.XmlRpc (not to be had here): the pending result of a
// BeginInvoke call; the call runs on a pool thread, and a failure is kept in Exception until EndInvoke rethrows it.
using System;
using System.Net;
using System.Threading;

namespace CookComputing.XmlRpc
{
  public class XmlRpcAsyncResult : IAsyncResult
  {
    private readonly WebRequest myRequest;
    private readonly AsyncCallback myCallback;
    private readonly ManualResetEvent myCompleted = new ManualResetEvent(false);
    private volatile bool myIsCompleted;

    internal XmlRpcAsyncResult(WebRequest request, AsyncCallback callback, object asyncState)
    {
      myRequest = request;
      myCallback = callback;
      AsyncState = asyncState;
    }

    public object AsyncState { get; private set; }

    public WaitHandle AsyncWaitHandle
    {
      get { return myCompleted; }
    }

    public bool CompletedSynchronously
    {
      get { return false; }
    }

    public bool IsCompleted
    {
      get { return myIsCompleted; }
    }

    /// <summary>
    /// The failure of the call once it has completed (transport error, fault, bad response), else null.
    /// </summary>
    public Exception Exception { get; private set; }

    internal object Result { get; private set; }

    /// <summary>
    /// Cancels the HTTP request; the call then completes with the transport's exception.
    /// </summary>
    public void Abort()
    {
      myRequest.Abort();
    }

    internal void Complete(object result, Exception exception)
    {
      Result = result;
      Exception = exception;
      myIsCompleted = true;
      myCompleted.Set();
      if (myCallback != null)
        myCallback(this);
    }
  }
}
