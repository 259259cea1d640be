/*
 * Builds IDisposable objects that run a closing action on Dispose, and optionally an opening
 * action at once when created. Every factory here asks for exceptions to be trapped, so a failing
 * opening or closing action is logged instead of thrown. Each logged exception is wrapped in a
 * FinallyException that carries the owner ID and the stack trace captured at creation. The
 * finalizable variants also run the closing action from the finalizer when Dispose was never
 * called, and log the missed dispose. The single-threaded variant sends that late close back to
 * the dispatcher that was current at creation.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.DataFlow
{
  [DebuggerStepThroughAttribute]
  public static class Disposable
  {
    public class EmptyDisposable : IDisposable
    {
      public void Dispose()
      {
      }
    }

    [NotNull]
    public static IDisposable CreateBracket([NotNull] Action opening, [NotNull] Action closing)
    {
      return new NonFinalizableDisposable(NonFinalizableDisposable.DefaultNonFinalizableId, opening, closing, true);
    }

    [NotNull]
    public static IDisposable CreateAction([NotNull] Action closing)
    {
      // EmptyAction.Instance as opening is detected by reference in the constructor, so nothing
      // runs at creation.
      return new NonFinalizableDisposable(NonFinalizableDisposable.DefaultNonFinalizableId, EmptyAction.Instance, closing, true);
    }

    [NotNull]
    public static IDisposable CreateAction_FinalizableFreeThreaded([NotNull] string id, [NotNull] Action closing, [CanBeNull] string messageFinalization = null)
    {
      // Passing false means no dispatcher is captured, so a missed dispose is closed on the
      // finalizer thread itself.
      return new FinalizableDisposable(id, EmptyAction.Instance, closing, true, false, messageFinalization);
    }

    [NotNull]
    public static IDisposable CreateBracket_FinalizableFreeThreaded([NotNull] string id, [NotNull] Action opening, [NotNull] Action closing, [CanBeNull] string messageFinalization = null)
    {
      return new FinalizableDisposable(id, opening, closing, true, false, messageFinalization);
    }

    [NotNull]
    public static IDisposable CreateBracket_FinalizableSingleThreaded([NotNull] string id, [NotNull] Action opening, [NotNull] Action closing, [CanBeNull] string messageFinalization = null)
    {
      // Passing true captures the creating thread's dispatcher for use by the finalizer.
      return new FinalizableDisposable(id, opening, closing, true, true, messageFinalization);
    }

    public readonly static IDisposable Empty = new EmptyDisposable();

    private class NonFinalizableDisposable : IDisposable
    {
      [NotNull] protected readonly string myId;
      [CanBeNull] protected readonly string myOpeningStackTrace;
      internal NonFinalizableDisposable([NotNull] string id, [NotNull] Action opening, [NotNull] Action closing, bool bTrapExceptions)
      {
        if (id == null)
          throw new ArgumentNullException("id");
        if (opening == null)
          throw new ArgumentNullException("opening");
        if (closing == null)
          throw new ArgumentNullException("closing");

        myId = id;
        myClosing = closing;
        myIsTrappingExceptions = bTrapExceptions;
        // Captured for every instance, even though it is used only when an exception or a missed
        // dispose is logged.
        myOpeningStackTrace = StackTraceUtil.CaptureAndFormatStackTrace(true);

        if (!ReferenceEquals(opening, EmptyAction.Instance))
          Open(opening);
      }

      /// <summary>
      /// Cleared on the first Close, so the closing action runs at most once and later Dispose
      /// calls do nothing.
      /// </summary>
      private Action myClosing;
      /// <summary>
      /// The initializer is always overwritten by the constructor's bTrapExceptions argument.
      /// </summary>
      private readonly bool myIsTrappingExceptions = true;
      public readonly static string DefaultNonFinalizableId = "UnnamedNonFinalizable";

      protected void Close()
      {
        try
        {
          // The field is cleared before the action is invoked, so a closing action that throws is
          // still not retried on the next Dispose.
          var closing = myClosing;
          myClosing = null;
          if (closing != null)
            closing();
        }
        catch (Exception ex)
        {
          if (!myIsTrappingExceptions)
            throw; // rethrow with the same stack trace.

          Logger.LogException(FinallyException.Create(myId, ex, myOpeningStackTrace));
        }
      }

      private void Open([NotNull] Action opening)
      {
        try
        {
          if (opening == null)
            throw new InvalidOperationException("The opening bracket action is missing. Probably, you're calling Open more than once.");

          opening();
        }
        catch (Exception ex)
        {
          if (!myIsTrappingExceptions)
            throw; // rethrow with the same stack trace.

          Logger.LogException(FinallyException.Create(myId, ex, myOpeningStackTrace));
        }
      }

      public virtual void Dispose()
      {
        Close();
      }
    }


    private class FinalizableDisposable : NonFinalizableDisposable
    {
      private static readonly Statistics Statistics = Statistics.Allocate("FinalizableDisposable");
      [CanBeNull] private readonly string myFinalizationMessage;
      internal FinalizableDisposable([NotNull] string id, [NotNull] Action opening, [NotNull] Action closing, bool bTrapExceptions, bool bMarshalToOpeningThreadFromFinalizer, [Optional, CanBeNull] string messageFinalization) :
        base(id, opening, closing, bTrapExceptions)
      {
        if (StringUtil.IsEmpty(id))
          throw new ArgumentNullException("id", "A finalizable disposable must have a non-empty ID.");

        // An empty message becomes null, so the finalizer falls back to its default text built
        // from the ID.
        myFinalizationMessage = StringUtil.IsEmpty(messageFinalization) ? null : messageFinalization;
        if (bMarshalToOpeningThreadFromFinalizer)
          myDispatcher = JetDispatcher.CurrentDispatcher;
      }
      [CanBeNull] private readonly JetDispatcher myDispatcher;

      /// <summary>
      /// Runs only when Dispose was never called, because Dispose suppresses finalization. When
      /// marshaling fails, Close is not run at all, and the failure is logged after the
      /// missed-dispose report.
      /// </summary>
      ~FinalizableDisposable()
      {
        Exception exMarshal = null;
        if (myDispatcher != null && !myDispatcher.IsAsyncBehaviorProhibited)
        {
          try
          {
            myDispatcher.BeginInvoke("FinalizableDisposable", Close);
          } catch (Exception ex)
          {
            exMarshal = ex;
          }
        }
        else
          Close();
        // The missed dispose is logged in every branch, including after a successful marshal.
        FinallyException.LogMissedDispose(myId, myFinalizationMessage ?? string.Format("The {0} object has not been disposed of, gotten into the finalizer.", myId), myOpeningStackTrace);
        if (exMarshal != null)
          Logger.LogException(new InvalidOperationException("Failed to marshal disposing of the finalizable ensure-disposed object. " + exMarshal.Message, exMarshal));
      }

      public override void Dispose()
      {
        // Finalization is suppressed first, so an exception rethrown from Close cannot also
        // trigger the finalizer path later.
        GC.SuppressFinalize(this);
        base.Dispose();
      }
    }

    public class FinallyException : ApplicationException
    {
      [CanBeNull] private readonly string myOriginatingStackTrace;
      [NotNull] public readonly string Id;
      private FinallyException([NotNull] string id, [NotNull] Exception innerException, [CanBeNull] string sOriginatingStackTrace) : base(innerException.Message, innerException)
      {
        if (id == null)
          throw new ArgumentNullException("id");
        if (innerException == null)
          throw new ArgumentNullException("innerException");

        Id = id;
        myOriginatingStackTrace = sOriginatingStackTrace;
      }

      /// <summary>
      /// A null ID is replaced by "&lt;NULL&gt;". If the inner exception is already a
      /// FinallyException with the same ID, it is returned as is rather than wrapped again.
      /// </summary>
      public static FinallyException Create([NotNull] string id, [NotNull] Exception innerException, [CanBeNull] string sOriginatingStackTrace)
      {
        if (id == null)
          id = "<NULL>";
        var asFin = innerException as FinallyException;
        if (null != asFin && asFin.Id == id)
          return asFin;

        return new FinallyException(id, innerException, sOriginatingStackTrace);
      }

      public static void LogMissedDispose(string id, string message, string sOriginatingStackTrace)
      {
        Logger.LogException(Create(id, new InvalidOperationException(message), sOriginatingStackTrace));
      }

      public static void LogMissedDispose(string id)
      {
        // No creation stack trace is available here, so StackTrace will report "No stack trace
        // available."
        LogMissedDispose(id, string.Format("{0} has not been disposed of, gotten into the finalizer.", StringUtil.QuoteIfNeeded(id)), null);
      }

      /// <summary>
      /// Replaces the throw-site trace with the owner ID followed by the creation stack trace, for
      /// example "Owner ID: “X”. Creation stack trace:" and then the captured frames.
      /// </summary>
      public override string StackTrace
      {
        get
        {
          var sb = new StringBuilder();
          sb.Append("Owner ID: “").Append(Id).Append("”. ");
          if (string.IsNullOrEmpty(myOriginatingStackTrace))
            sb.Append("No stack trace available.");
          else
            sb.Append("Creation stack trace:").AppendLine().Append(myOriginatingStackTrace);
          return sb.ToString();
        }
      }
    }
  }
}
