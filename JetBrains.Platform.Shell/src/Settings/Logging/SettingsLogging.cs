/*
 * Settings-subsystem exceptions are split by origin: informational and outer-world ones are
 * buffered, and the rest go straight to the system logger. In exception-reporting or internal
 * mode, the constructor schedules a drain of those buffers. The drain runs 16 seconds after
 * construction, again one minute later, and then every ten minutes while the lifetime lasts.
 * Informational exceptions are logged silently. Outer-world ones are reported as one compound
 * failure, but only in internal mode. WrapLoggerForSettings exposes any plain logger through the
 * same settings-logger interface.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.Env;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Concurrency;

#pragma warning disable 1591

namespace JetBrains.Application.Settings.Logging
{
  /// <summary>
  /// Settings component which controls logging and recovery.
  /// </summary>
  [ShellComponent]
  public class SettingsLogging : ISettingsLogger
  {
    /// <summary>
    /// Holds both buffers; it is returned from the interface property and the public property
    /// alike, so callers and the scheduled drain share one instance.
    /// </summary>
    [NotNull]
    private readonly FilterOuterWorldExceptionsLogger mySettingsLogger;

    public SettingsLogging([NotNull] Lifetime lifetime, [NotNull] ILogger loggerSystem, [NotNull] IThreading threading, [NotNull] ProductConfigurations config)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (loggerSystem == null) throw new ArgumentNullException("loggerSystem");
      if (threading == null) throw new ArgumentNullException("threading");
      if (config == null) throw new ArgumentNullException("config");

      mySettingsLogger = new FilterOuterWorldExceptionsLogger(loggerSystem);

      if (Defines.IsModeReportExceptions || config.IsInternalMode())
      {
        // If the current dispatcher forbids async behaviour, no drain is scheduled and buffered
        // exceptions stay in the buffers.
        if (JetDispatcher.CurrentDispatcher.IsAsyncBehaviorProhibited)
          return;

        // Passes false to both recycle calls, so each drain empties a list but keeps its total
        // counter. The recording cap therefore spans the whole component lifetime, not each
        // interval.
        Action FDumpExceptions = () =>
        {
          foreach (var ex in mySettingsLogger.RecycleInformationalExceptions(false))
            loggerSystem.LogExceptionSilently(ex);

          // Outside internal mode, outer-world exceptions are not drained here and remain
          // buffered.
          if (config.IsInternalMode())
          {
            var exceptions = mySettingsLogger.RecycleOuterWorldExceptions(false);
            if (!exceptions.IsEmpty())
            {
              var e = new CompoundException();
              e.Exceptions.AddRange(exceptions);
              loggerSystem.LogException(new InvalidOperationException("There were non-fatal failures in the Settings subsystem caused by actual settings data.", e), new ForeignCodeExorigin());
            }
          }
        };
        // Each delayed step schedules the next, so the sequence runs at 16 seconds, then one
        // minute later, then every ten minutes. Ending the lifetime stops the sequence.
        threading.QueueAt(lifetime, "ShowInitialSettingsExceptions", TimeSpan.FromSeconds(16), () =>
        {
          FDumpExceptions();

          threading.QueueAt(lifetime, "ShowInitialSettingsExceptions", TimeSpan.FromMinutes(1), () =>
          {
            FDumpExceptions();

            threading.QueueRecurring(lifetime, "ShowRecurringSettingsExceptions", TimeSpan.FromMinutes(10), FDumpExceptions);
          });
        });
      }
    }

    ILogger ISettingsLogger.Logger
    {
      get { return GetLoggerCore(); }
    }

    /// <summary>
    /// Gets settings logger implementation.
    /// </summary>
    [NotNull]
    protected virtual ILogger GetLoggerCore()
    {
      return mySettingsLogger;
    }

    /// <summary>
    /// Gets class which caches exceptions happend during settings operations.
    /// </summary>
    [NotNull]
    public FilterOuterWorldExceptionsLogger CollectedSettingsExceptions
    {
      get
      {
        return mySettingsLogger;
      }
    }

    public class FilterOuterWorldExceptionsLogger : ILogger
    {
      [NotNull] private readonly ILogger myLoggerSystem;

      [NotNull] private readonly ExceptionsBlock myInformationalExceptions = new ExceptionsBlock();
      [NotNull] private readonly ExceptionsBlock myOuterWorldExceptions = new ExceptionsBlock();

      public FilterOuterWorldExceptionsLogger([NotNull] ILogger loggerSystem)
      {
        if (loggerSystem == null) throw new ArgumentNullException("loggerSystem");

        myLoggerSystem = loggerSystem;
      }

      /// <summary>
      /// A list guarded by a spin lock, plus a running count of how many exceptions were ever
      /// added.
      /// </summary>
      private class ExceptionsBlock
      {
        [NotNull] private readonly List<Exception> myExceptions = new List<Exception>();
        private SpinWaitLock myLock;
        private int myTotalExceptionsRecorded;

        public void Log(Exception ex)
        {
          if (ex == null) return;

          // With the cap of 32, adds are accepted while the count is 0 through 32. The 33rd add
          // raises it to 33, and after that every exception is dropped until a recycle resets the
          // counter.
          if (myTotalExceptionsRecorded > StopRecordingExceptionsThreshold) 
            return;

          myLock.Enter();
          try
          {
            myExceptions.Add(ex);
            myTotalExceptionsRecorded++;
          }
          finally
          {
            myLock.Exit();
          }
        }

        [NotNull]
        public IList<Exception> Recycle(bool isResettingTotalCounter)
        {
          myLock.Enter();
          try
          {
            // Resetting the counter reopens recording after the cap was hit; clearing the list
            // alone does not.
            if (isResettingTotalCounter)
              myTotalExceptionsRecorded = 0;
            // An empty buffer returns a shared empty array, so the result must not be modified by
            // callers.
            if (myExceptions.IsEmpty())
              return EmptyArray<Exception>.Instance;
            // Copies the list before clearing it, so the caller owns the returned list while
            // logging continues into the buffer.
            var res = new List<Exception>(myExceptions);
            myExceptions.Clear();
            return res;
          }
          finally
          {
            myLock.Exit();
          }
        }
      }

      private static readonly int StopRecordingExceptionsThreshold = 32;

      /// <summary>
      /// Dispatch uses the runtime type of the origin. An origin that is neither informational nor
      /// outer-world, including null, bypasses the buffers and goes to the system logger.
      /// </summary>
      private void LogExceptionCore(Exception ex, ExceptionOrigin origin)
      {
        if (origin is InformationalExorigin)
        {
          myInformationalExceptions.Log(ex);
        }
        else if (origin is OuterWorldExorigin)
        {
          myOuterWorldExceptions.Log(ex);
        }
        else
        {
          myLoggerSystem.LogException(ex, origin);
        }
      }

      void ILogger.LogException(Exception ex, ExceptionOrigin origin)
      {
        LogExceptionCore(ex, origin);
      }

      void ILogger.LogOrThrowException(Exception ex, ExceptionOrigin origin)
      {
        // Behaves exactly like LogException and never throws, so buffered exceptions are held for
        // the drain instead of being rethrown.
        LogExceptionCore(ex, origin);
      }

      void ILogger.LogMessage(string message, LoggingLevel level)
      {
        // Messages are never buffered; they pass through immediately with a prefix that marks
        // their source.
        myLoggerSystem.LogMessage("[Settings] " + message, level);
      }

      [NotNull]
      public IList<Exception> RecycleOuterWorldExceptions(bool isResettingTotalCounter)
      {
        return myOuterWorldExceptions.Recycle(isResettingTotalCounter);
      }

      [NotNull]
      public IList<Exception> RecycleInformationalExceptions(bool isResettingTotalCounter)
      {
        return myInformationalExceptions.Recycle(isResettingTotalCounter);
      }
    }
  }

  /// <summary>
  /// Simple wrapper for a logger to force it to be <see cref="ISettingsLogger"/>.
  /// </summary>
  public class WrapLoggerForSettings : ISettingsLogger
  {
    /// <summary>
    /// Returned unchanged through the interface, with no filtering or buffering.
    /// </summary>
    private readonly ILogger myLogger;

    /// <summary>
    /// Initializes new instance of current wrapper.
    /// </summary>
    /// <param name="logger">Logger to wrap.</param>
    public WrapLoggerForSettings([NotNull] ILogger logger)
    {
      if (logger == null) throw new ArgumentNullException("logger");

      myLogger = logger;
    }

    ILogger ISettingsLogger.Logger
    {
      get { return myLogger; }
    }
  }
}
