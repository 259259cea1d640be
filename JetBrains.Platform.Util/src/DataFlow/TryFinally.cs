/*
 * Pairs an opening action with a closing action as an IDisposable: the opening runs inside the
 * constructor and the closing runs once, on Dispose. The finalizable variant also runs the closing
 * from its finalizer when Dispose was missed, optionally posting it to the dispatcher captured at
 * construction, and logs the missed dispose with the creation stack trace. Creation traces are
 * recorded only while OptionCaptureStackTraces is set, and StackFramesToString formats them.
 * Exceptions thrown by either action are wrapped in FinallyException and logged instead of
 * propagating, since every factory here enables trapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using JetBrains.Threading;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.DataFlow
{
  [DebuggerStepThrough]
  public static class TryFinally
  {
    /// <summary>
    /// Global switch read by CaptureStackTrace(); while it is false, brackets record
    /// NoStackTraceMessage instead of a real trace.
    /// </summary>
    public static bool OptionCaptureStackTraces;

    public static string CaptureStackTrace()
    {
      return CaptureStackTrace(true);
    }

    /// <summary>
    /// Passing false takes the trace regardless of OptionCaptureStackTraces.
    /// </summary>
    public static string CaptureStackTrace(bool bObeyOptionCaptureStackTraces)
    {
      if (bObeyOptionCaptureStackTraces && !OptionCaptureStackTraces)
        return NoStackTraceMessage;
      // Skipping one frame leaves out this method's own frame; the true flag asks for file, line
      // and column where symbols provide them.
      StackFrame[] frames = new StackTrace(1, true).GetFrames();
      if (frames == null)
        return NoStackTraceMessage;
      return StackFramesToString(frames);
    }

    public static readonly string NoStackTraceMessage = "-=[ Stack trace logging disabled. ]=-";

    /// <summary>
    /// Has no finalizer, so an instance that is never disposed never runs its closing action.
    /// </summary>
    private class NonFinalizableDisposable : IDisposable
    {
      public static readonly string DefaultNonFinalizableId = "UnnamedNonFinalizable";

      [NotNull] protected readonly string myId;
      [CanBeNull] protected readonly string myOpeningStackTrace;
      /// <summary>
      /// Cleared before the closing action runs, so a repeated Dispose, or a finalizer after
      /// Dispose, finds null and does nothing.
      /// </summary>
      private Action myClosing;
      /// <summary>
      /// When true, exceptions from the opening or closing action are logged as FinallyException
      /// instead of being rethrown.
      /// </summary>
      private readonly bool myIsTrappingExceptions = true;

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

        // Taken before Open so that a failure in the opening action can already report where the
        // bracket was created.
        myOpeningStackTrace = TryFinally.CaptureStackTrace();
        Open(opening);
      }

      protected void Close()
      {
        try
        {
          if (myClosing == null) return;

          // Copying and nulling the field before invoking means a throwing closing action still
          // counts as run and is not attempted again.
          var closing = myClosing;
          myClosing = null;
          if (closing != null) closing();
        }
        catch (Exception ex)
        {
          if (!myIsTrappingExceptions) throw;
          Logger.LogException(TryFinally.FinallyException.Create(myId, ex, myOpeningStackTrace));
        }
      }

      private void Open(Action opening)
      {
        try
        {
          if (opening == null) throw new InvalidOperationException(string.Format("The opening bracket action is missing. Probably, you're calling Open more than once."));
          opening();
        }
        catch (Exception ex)
        {
          if (!myIsTrappingExceptions) throw;
          Logger.LogException(TryFinally.FinallyException.Create(myId, ex, myOpeningStackTrace));
        }
      }

      public virtual void Dispose()
      {
        Close();
      }
    }

    /// <summary>
    /// Adds a finalizer that still runs the closing action and reports the missed Dispose when the
    /// caller never disposes.
    /// </summary>
    private class FinalizableDisposable : NonFinalizableDisposable
    {
      private static readonly Statistics Statistics = Statistics.Allocate("FinalizableDisposable");

      [CanBeNull]
      private readonly JetDispatcher myDispatcher;

      internal FinalizableDisposable([NotNull] string id, [NotNull] Action opening, [NotNull] Action closing, bool bTrapExceptions, bool bMarshalToOpeningThreadFromFinalizer)
        : base(id, opening, closing, bTrapExceptions)
      {
        // Captured on the constructing thread so the finalizer can hand the closing back to that
        // dispatcher.
        if (bMarshalToOpeningThreadFromFinalizer)
          myDispatcher = JetDispatcher.CurrentDispatcher;
      }

      ~FinalizableDisposable()
      {
        Exception marshalException = null;
        // Without a captured dispatcher, or when it forbids asynchronous work, Close runs directly
        // on the finalizer thread.
        if (myDispatcher != null && !myDispatcher.IsAsyncBehaviorProhibited)
        {
          try
          {
            myDispatcher.BeginInvoke("FinalizableDisposable", new Action(Close));
          }
          catch (Exception ex)
          {
            // Kept so it is logged after the missed-dispose report rather than escaping the
            // finalizer.
            marshalException = ex;
          }
        }
        else
          Close();

        // Logged on every finalization, because reaching the finalizer means Dispose was never
        // called.
        TryFinally.FinallyException.LogMissedDispose(myId, "A TryFinally bracket has not been disposed of, gotten into the finalizer.", myOpeningStackTrace);
        if (marshalException != null)
          Logger.LogException("Failed to marshal closing of the finalizable TryFinally bracket.", marshalException);
      }

      public override void Dispose()
      {
        // Suppressing finalization first means a disposed instance never reaches the finalizer and
        // never logs a missed dispose.
        GC.SuppressFinalize(this);
        base.Dispose();
      }
    }

    [NotNull]
    public static IDisposable Enter_NoFinalize([NotNull] Action opening, [NotNull] Action closing)
    {
      return new NonFinalizableDisposable(NonFinalizableDisposable.DefaultNonFinalizableId, opening, closing, true);
    }

    [NotNull]
    public static IDisposable Enter_NoFinalize([NotNull] Action closing)
    {
      return new NonFinalizableDisposable(NonFinalizableDisposable.DefaultNonFinalizableId, EmptyAction.Instance, closing, true);
    }

    /// <summary>
    /// Passes false for marshalling, so a missed Dispose runs the closing on the finalizer thread.
    /// </summary>
    [NotNull]
    public static IDisposable EnterFinalizableFreeThreaded([NotNull] string id, [NotNull] Action closing)
    {
      return new FinalizableDisposable(id, EmptyAction.Instance, closing, true, false);
    }

    [NotNull]
    public static IDisposable EnterFinalizableFreeThreaded([NotNull] string id, [NotNull] Action opening, [NotNull] Action closing)
    {
      return new FinalizableDisposable(id, opening, closing, true, false);
    }

    /// <summary>
    /// Passes true for marshalling, so the finalizer posts the closing to the dispatcher current on
    /// the calling thread.
    /// </summary>
    [NotNull]
    public static IDisposable EnterFinalizableSingleThreaded([NotNull] string id, [NotNull] Action opening, [NotNull] Action closing)
    {
      return new FinalizableDisposable(id, opening, closing, true, true);
    }

    public class FinallyException : ApplicationException
    {
      [NotNull]
      public readonly string Id;

      [CanBeNull]
      private readonly string myOriginatingStackTrace;

      /// <summary>
      /// Takes its message from the inner exception and attaches the creation trace and id as extra
      /// data under the keys CreationStackTrace and ObjectId.
      /// </summary>
      private FinallyException([NotNull] string id, [NotNull] Exception innerException, [CanBeNull] string sOriginatingStackTrace) : base(innerException.Message, innerException)
      {
        if (id == null)
          throw new ArgumentNullException("id");
        if (innerException == null)
          throw new ArgumentNullException("innerException");

        Id = id;
        myOriginatingStackTrace = sOriginatingStackTrace;
        this.AddData("CreationStackTrace", () => sOriginatingStackTrace);
        this.AddData("ObjectId", () => id);
      }

      /// <summary>
      /// A null id becomes "&lt;NULL&gt;"; an inner FinallyException with the same id is returned
      /// as it is, so it is not wrapped twice, while a different id gets a new wrapper.
      /// </summary>
      public static FinallyException Create([NotNull] string id, [NotNull] Exception innerException, [CanBeNull] string sOriginatingStackTrace)
      {
        if (id == null)
          id = "<NULL>";

        var exception = innerException as FinallyException;
        if (exception != null && exception.Id == id)
          return exception;

        return new FinallyException(id, innerException, sOriginatingStackTrace);
      }

      public static void LogMissedDispose(string id, string message, string sOriginatingStackTrace)
      {
        Logger.LogException(Create(id, new InvalidOperationException(message), sOriginatingStackTrace));
      }

      public static void LogMissedDispose(string id)
      {
        // Passes no stack trace, so the logged exception's StackTrace reads "No stack trace
        // available."
        LogMissedDispose(id, string.Format(@"{0} has not been disposed of, gotten into the finalizer.", id.QuoteIfNeeded()), null);
      }

      /// <summary>
      /// Replaces the runtime trace with the owner id and creation trace, e.g. "Owner ID: “X”. No
      /// stack trace available." when none was captured.
      /// </summary>
      public override string StackTrace
      {
        get
        {
          var builder = new StringBuilder();
          builder.Append("Owner ID: “").Append(Id).Append("”. ");
          if (string.IsNullOrEmpty(myOriginatingStackTrace))
            builder.Append("No stack trace available.");
          else
            builder.Append("Creation stack trace:").AppendLine().Append(myOriginatingStackTrace);
          return builder.ToString();
        }
      }
    }

    public static string StackFramesToString([NotNull] params StackFrame[] frames)
    {
      if (frames == null) throw new ArgumentNullException("frames");
      StringBuilder sb = new StringBuilder();
      foreach (StackFrame frame in frames)
      {
        // The separator is added only once the builder holds text, so the result has no leading
        // newline.
        if (sb.Length > 0)
          sb.Append(Environment.NewLine);
        StackFrameToString(frame, sb);
      }
      return sb.ToString();
    }

    private static void StackFrameToString([NotNull] StackFrame frame, [NotNull] StringBuilder sb)
    {
      // A frame with no method contributes nothing.
      MethodBase method = frame.GetMethod();
      if (method == null)
        return;

      sb.Append("At ");
      sb.Append(method.DeclaringType != null ? method.DeclaringType.FullName : "<undefined>");
      sb.Append("::");
      sb.Append(method.Name);
      sb.Append('(');

      var pars = method.GetParameters();
      for (int i = 0; i < pars.Length; i++)
      {
        ParameterInfo param = pars[i];
        if (i > 0) sb.Append(",");
        Type type = param.ParameterType;
        // Generic parameter types print as their open definition, e.g. List<int> appears as
        // List`1.
        type = type.IsGenericType ? type.GetGenericTypeDefinition() : type;
        sb.Append(type.Name);
      }
      sb.Append(')');

      sb.Append(" + ");
      // IL offset in hexadecimal, e.g. 26 prints as 1A.
      sb.Append(frame.GetILOffset().ToString("X"));

      string filename = frame.GetFileName();
      // File, line and column appear only when the frame carries file information.
      if (!string.IsNullOrEmpty(filename))
      {
        sb.Append(" in ");
        sb.Append(filename);
        sb.Append(": ");
        sb.Append(frame.GetFileLineNumber());
        sb.Append(", ");
        sb.Append(frame.GetFileColumnNumber());
      }
      sb.Append('.');
    }
  }
}
