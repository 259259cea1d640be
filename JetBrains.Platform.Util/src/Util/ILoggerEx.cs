/*
 * Extension methods that give ILogger shorthands for logging an exception under a fixed origin
 * type, and for running a delegate while routing anything it throws to the logger. The Log*
 * helpers pass the exception and optional comment through LoggerException.WrapException before
 * calling LogException. LogExceptionSilently is the exception: it logs the exception unwrapped as
 * informational. Catch runs the delegate once, logs a thrown exception with the given origin and
 * returns normally. The CatchAs* variants fix that origin to a new instance of one origin type.
 */
using JetBrains.Annotations;
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace JetBrains.Util
{
  public static class ILoggerEx
  {
    public static void LogAssertion([NotNull] this ILogger thіs, [NotNull] Exception ex, [NotNull, Localizable(false)]string comment = null)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      // A fresh origin object is created per call; the loggers in this code only test its type.
      thіs.LogException(LoggerException.WrapException(ex, comment), new AssertionExorigin());
    }

    public static void LogAlgorithmError([NotNull] this ILogger thіs, [NotNull] Exception ex, [NotNull, Localizable(false)]string comment = null)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      thіs.LogException(LoggerException.WrapException(ex, comment), new AlgorithmExorigin());
    }

    public static void LogForeignException([NotNull] this ILogger thіs, [NotNull] Exception ex, [NotNull, Localizable(false)]string comment = null)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      thіs.LogException(LoggerException.WrapException(ex, comment), new ForeignCodeExorigin());
    }

    public static void LogOuterDataException([NotNull] this ILogger thіs, [NotNull] Exception ex, [NotNull, Localizable(false)]string comment = null)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      thіs.LogException(LoggerException.WrapException(ex, comment), new OuterWorldExorigin());
    }

    public static void LogExceptionSilently([NotNull] this ILogger thіs, [NotNull] Exception ex)
    {
      // Unlike the helpers above, there is no null check on the logger and no wrapping. The
      // InformationalExorigin makes CountingLogger count the exception as silent and lets
      // RecordAndThrowLogger ignore it.
      thіs.LogException(ex, new InformationalExorigin());
    }

    // Behavioral

    /// <summary>Execute <c>F</c> and swallow all exceptions using this logger.</summary>
    [DebuggerStepThrough]
    public static void Catch([NotNull] this ILogger thіs, [NotNull, InstantHandle] Action F, [NotNull] ExceptionOrigin origin)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (F == null) throw new ArgumentNullException("F");
      if (origin == null) throw new ArgumentNullException("origin");

      try
      {
        F();
      }
      catch (Exception ex)
      {
        // The exception is swallowed after logging, so the caller continues as if F had succeeded.
        thіs.LogException(ex, origin);
      }
    }

    /// <summary>
    /// Execute <c>F</c> end swallow all exceptions using this logger.
    /// </summary>
    /// <returns>Default value of <c>TValue</c> if method raised exception.</returns>
    [DebuggerStepThrough]
    public static TValue Catch<TValue>([NotNull] this ILogger thіs, [InstantHandle, NotNull] Func<TValue> F, [NotNull] ExceptionOrigin origin)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (F == null) throw new ArgumentNullException("F");
      if (origin == null) throw new ArgumentNullException("origin");

      try
      {
        return F();
      }
      catch (Exception ex)
      {
        thіs.LogException(ex, origin);
        // The caller cannot tell a failure from a real default result, e.g. a Func<int> that
        // throws yields 0, the same as one that returns 0.
        return default(TValue);
      }
    }

    [DebuggerStepThrough]
    public static void CatchAsForeignException([NotNull] this ILogger thіs, [InstantHandle, NotNull] Action F)
    {
      // Delegates to Catch, which also performs the null checks this method lacks.
      thіs.Catch(F, new ForeignCodeExorigin());
    }

    [DebuggerStepThrough]
    public static TValue CatchAsForeignException<TValue>([NotNull] this ILogger thіs, [NotNull, InstantHandle] Func<TValue> F)
    {
      return thіs.Catch(F, new ForeignCodeExorigin());
    }

    [DebuggerStepThrough]
    public static void CatchAsAlgorithmError([NotNull] this ILogger thіs, [NotNull, InstantHandle] Action F)
    {
      thіs.Catch(F, new AlgorithmExorigin());
    }

    [DebuggerStepThrough]
    public static TValue CatchAsAlgorithmError<TValue>([NotNull] this ILogger thіs, [InstantHandle, NotNull] Func<TValue> F)
    {
      return thіs.Catch(F, new AlgorithmExorigin());
    }

    [DebuggerStepThrough]
    public static void CatchAsOuterDataError([NotNull] this ILogger thіs, [NotNull, InstantHandle] Action F)
    {
      thіs.Catch(F, new OuterWorldExorigin());
    }

    [DebuggerStepThrough]
    public static TValue CatchAsOuterDataError<TValue>([NotNull] this ILogger thіs, [NotNull, InstantHandle] Func<TValue> F)
    {
      return thіs.Catch(F, new OuterWorldExorigin());
    }
  }
}
