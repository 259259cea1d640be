/*
 * Holds the result of an EnsureWritableResult check and a message, and raises ModificationFinished
 * when disposed. Callers can wrap a modification in a using block so that subscribers learn when
 * it ends.
 */
using System;

namespace JetBrains.Util
{
	public class ModificationCookie : IDisposable
  {
	  public event EventHandler ModificationFinished;
    private readonly EnsureWritableResult myEnsureWritableResult;
    private readonly string myMessage;
    private bool myIsDisposed;

	  public EnsureWritableResult EnsureWritableResult
	  {
      get { return myEnsureWritableResult; }
    }

	  public string Message
	  {
      get { return myMessage; }
    }

    public ModificationCookie(EnsureWritableResult ensureWritableResult)
      : this(ensureWritableResult, string.Empty)
    {
    }

    public ModificationCookie(EnsureWritableResult ensureWritableResult, string message)
    {
      myEnsureWritableResult = ensureWritableResult;
      myMessage = message;
      // Any non-success result with a null or empty message gets a fallback text, so Message is
      // never empty on failure; on success it stays as passed.
      if (ensureWritableResult != EnsureWritableResult.SUCCESS && string.IsNullOrEmpty(myMessage))
        myMessage = "Unknown error";
    }

    public void Dispose()
    {
      // Repeated Dispose calls return early, so ModificationFinished fires at most once per
      // cookie.
      if (myIsDisposed) return;
      myIsDisposed = true;
      if (ModificationFinished != null)
        ModificationFinished(this, EventArgs.Empty);
    }
  }
}
