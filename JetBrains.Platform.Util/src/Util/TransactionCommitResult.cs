/*
 * Result of a transaction commit: the writable-check result, its message and a success flag, all
 * set only by the constructor.
 */
using JetBrains.DataFlow;

namespace JetBrains.Util
{
  public class TransactionCommitResult
  {
    public EnsureWritableResult EnsureWritableResult { get; private set; }
    public string EnsureWritableMessage { get; private set; }
    public bool Succeded { get; private set; }


    public TransactionCommitResult(EnsureWritableResult ensureWritableResult, string ensureWritableMessage, bool succeded)
    {
      EnsureWritableResult = ensureWritableResult;
      EnsureWritableMessage = ensureWritableMessage;
      Succeded = succeded;
    }
  }
}
