/*
 * Routes exceptions to a stack of reporting strategies. Process keeps only exceptions whose stack
 * traces mention the company or product name, lets every data provider add details, builds an
 * ExceptionData and hands it to the strategy pushed last. SetStrategy pushes a strategy and its
 * disposable removes it; both must run on the thread that created the reporter. AttachToLogger
 * puts a reporter on a static stack fed by one logger listener. The top reporter gets each logged
 * exception, and lower ones are tried only if it throws.
 */
using System;
using System.Diagnostics;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Env;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.Application;
using JetBrains.Util;

namespace JetBrains.Application.ExceptionReport
{
  public class ExceptionReporting
  {
    /// <summary>The service to report exception to.</summary>
    [NotNull] public IExceptionReportService Service { get; private set; }

    /// <summary>
    /// The executor that does the actual task of reporting something. Usually it should be a background one.
    /// </summary>
    [NotNull] public ITaskExecutor TaskExecutor { get; private set; }

    [CanBeNull] private readonly ExceptionManager myExceptionManager;

    /// <summary>
    /// True when the build reports exceptions by define or once SetInternalMode has been called;
    /// nothing here resets the internal flag.
    /// </summary>
    public static bool IsShowingExceptionsToUser
    {
      get { return Defines.IsModeReportExceptions || myIsInInternalMode; }
    }
    private static bool myIsInInternalMode;

    [NotNull] private readonly System.Collections.Generic.IEnumerable<IExceptionReportDataProvider> myExceptionReportDataProviders;
    
    /// <summary>
    /// Builds its own ExceptionManager from the storage settings and delegates to the other
    /// constructor.
    /// </summary>
    public ExceptionReporting([NotNull] Lifetime lifetime, [NotNull] IExceptionReportService exceptionReportService,
      [NotNull] ITaskExecutor taskexecutor, System.Collections.Generic.IEnumerable<IExceptionReportDataProvider> exceptionReportDataProviders,
      IApplicationDescriptor applicationDescriptor,
      ExceptionStorageLocator exceptionStorageLocator,
      [CanBeNull] IFileSystemTracker fileSystemTracker = null,
      [CanBeNull] IExceptionReportStrategy defaultStrategy = null,
      [CanBeNull] IProperty<bool> watchExceptionStorage = null,
      [CanBeNull] IExceptionStorageBehavior exceptionStorageBehavior = null) :

      this(exceptionReportService, taskexecutor, exceptionReportDataProviders, new ExceptionManager(lifetime,
        exceptionStorageLocator,
        applicationDescriptor,
        fileSystemTracker,
        watchExceptionStorage,
        exceptionStorageBehavior), defaultStrategy)
    {
    }

    /// <remarks><see cref="SetStrategy"/> implementation detail</remarks>
    [NotNull] private readonly System.Collections.Generic.IList<StrategyDisposable> myStrategies = new System.Collections.Generic.List<StrategyDisposable>();

    /// <summary>
    /// Captured when the instance is created, so SetStrategy and StrategyDisposable.Dispose must
    /// run on the creating thread.
    /// </summary>
    [NotNull] private readonly JetDispatcher myDispatcher = JetDispatcher.CurrentDispatcher;

    public ExceptionReporting([NotNull] IExceptionReportService exceptionReportService, [NotNull] ITaskExecutor taskexecutor,
      System.Collections.Generic.IEnumerable<IExceptionReportDataProvider> exceptionReportDataProviders, [CanBeNull] ExceptionManager exceptionManager, [CanBeNull] IExceptionReportStrategy defaultStrategy = null)
    {
      myExceptionManager = exceptionManager;
      myExceptionReportDataProviders = exceptionReportDataProviders;

      if (exceptionReportService == null)
      {
        throw new ArgumentNullException("exceptionReportService");
      }

      if (taskexecutor == null)
      {
        throw new ArgumentNullException("taskexecutor");
      }

      Service = exceptionReportService;
      TaskExecutor = taskexecutor;

      // Without a given default, ReportAllExceptionReportStrategy is used, so the list starts with
      // one entry.
      SetStrategy(defaultStrategy ?? new ReportAllExceptionReportStrategy());
    }


    /// <summary>
    /// Temporarily overrides the default strategy.
    /// </summary>
    /// <param name="strategy">The new strategy.</param>
    /// <returns>Call <see cref="IDisposable.Dispose"/> on the returned object to remove the strategy.</returns>
    public IDisposable SetStrategy([NotNull] IExceptionReportStrategy strategy)
    {
      if (strategy == null)
      {
        throw new ArgumentNullException("strategy");
      }

      myDispatcher.AssertAccess();

      var stategyReference = new StrategyDisposable(this, strategy);
      myStrategies.Add(stategyReference);
      return stategyReference;
    }

    /// <summary>
    /// Example: after the default D and then A are set, A is used, and disposing A makes D current
    /// again. Disposing a strategy set earlier removes it from the middle without affecting the one
    /// in use.
    /// </summary>
    [CanBeNull]
    private IExceptionReportStrategy CurrentStrategy
    {
      get
      {
        return myStrategies.Count == 0
          ? null
          : myStrategies[myStrategies.Count - 1].Strategy; // the strategy set last is used
      }
    }

    public ExceptionManager ExceptionManager
    {
      get { return myExceptionManager; }
    }

    /// <summary>
    /// Walks the exception and each inner exception and returns true on the first stack trace that
    /// counts as relevant. Any failure while inspecting is logged and treated as not relevant.
    /// </summary>
    public static bool IsRelevantException([NotNull] Exception ex)
    {
      try
      {
        for (Exception e = ex; e != null; e = e.InnerException)
        {
          string stackTrace = e.StackTrace;
          if (stackTrace != null && IsRelevantStackTrace(stackTrace))
            return true;
        }
        return false;
      }
      catch (Exception exc)
      {
        Logger.LogExceptionSilently(exc);
        return false;
      }
    }

    /// <summary>
    /// The whole text must first mention the name. If the parser yields frames, at least one
    /// frame's Type.Method must mention it and must not belong to a type starting with the
    /// unhandled-exception reporter name. A trace whose only match is that reporter is therefore
    /// rejected. If parsing gives null, the text check alone decides.
    /// </summary>
    public static bool IsRelevantStackTrace(string stackTraceString)
    {
      if (!IsRelevant(stackTraceString)) return false;

      var frames = ExceptionStackTraceParser.Parse(stackTraceString);
      if (frames != null)
        return frames.Any(frame =>
        IsRelevant(frame.FullyQualifiedTypeName + "." + frame.MethodName) &&
          !frame.FullyQualifiedTypeName.ToLowerInvariant().StartsWith("jetbrains.application.env.components.reportunhandledexceptions"));
      return true;
    }

    private static bool IsRelevant([NotNull] string text)
    {
      // The product name is checked only when the platform statics have an instance; otherwise the
      // company name alone decides.
      return text.IndexOf(CompanyInfo.Name) >= 0 ||
        PlatformObsoleteStatics.HasInstance && text.IndexOf(PlatformObsoleteStatics.Instance.GetComponent<IApplicationDescriptor>().ProductName) >= 0;
    }

    public void Process(Exception exception)
    {
      var strategy = CurrentStrategy;
      // Relevance is checked before anything is collected, so irrelevant exceptions never reach
      // providers or storage.
      if (!IsRelevantException(exception) || strategy == null) return;
      CollectExceptionData(exception);
      ExceptionData exceptionData = null;
      // If the manager returns null, no strategy runs. Without a manager, the data is built inside
      // a temporary lifetime from Lifetimes.Using.
      if (myExceptionManager != null)
        exceptionData = myExceptionManager.CreateExceptionData(exception);
      else
        Lifetimes.Using(lt => exceptionData = new ExceptionData(lt, exception));

      // Strategy failures are logged here instead of escaping, so the fallback in OnException
      // never sees them.
      try
      {
        if (exceptionData != null)
          strategy.Process(exceptionData, Service, TaskExecutor);
      }
      catch (Exception e)
      {
        Logger.LogExceptionSilently(e);
      }
    }

    private void CollectExceptionData([NotNull] Exception exception)
    {
      // Each provider runs under CatchSilent, so one failing provider does not stop the rest.
      myExceptionReportDataProviders.ForEach(provider => Logger.CatchSilent(() =>  provider.ProvideExceptionData(exception)));
    }

    [NotNull]
    public IDisposable AttachToLogger()
    {
      return ExceptionReporterAttachedToLogger.AddReporter(this);
    }

    public static void SetInternalMode()
    {
      myIsInInternalMode = true;
    }

    /// <summary>Maintains a stack of submission strategies for a reporter.</summary>
    private class StrategyDisposable : IDisposable
    {
      [NotNull]
      private ExceptionReporting ExceptionReporting { get; set; }
      [NotNull]
      public IExceptionReportStrategy Strategy { get; private set; }

      public StrategyDisposable([NotNull] ExceptionReporting exceptionReporting, [NotNull] IExceptionReportStrategy strategy)
      {
        if (exceptionReporting == null)
        {
          throw new ArgumentNullException("exceptionReporting");
        }

        if (strategy == null)
        {
          throw new ArgumentNullException("strategy");
        }

        ExceptionReporting = exceptionReporting;
        Strategy = strategy;
      }

      /// <summary>
      /// Removes this exact entry wherever it sits in the list.
      /// </summary>
      public void Dispose()
      {
        ExceptionReporting.myDispatcher.AssertAccess();
        ExceptionReporting.myStrategies.Remove(this);
      }

    }

    /// <summary>
    /// A process-wide stack of reporters, fed by a single logger listener that is appended the
    /// first time any reporter is attached.
    /// </summary>
    private static class ExceptionReporterAttachedToLogger
    {
      private static bool myIsAttachedToLogger;
      private static readonly object myLock = new object();
      private static ExceptionReporting[] myReportersStack = EmptyArray<ExceptionReporting>.Instance;

      [NotNull]
      internal static IDisposable AddReporter([NotNull] ExceptionReporting reporter)
      {
        if (reporter == null) throw new ArgumentNullException("reporter");

        if (!myIsAttachedToLogger)
        {
          myIsAttachedToLogger = true;
          LogEventListener listener = new LogEventListener("ExceptionReportingStack");
          Logger.AppendListener(listener);
          listener.OnException += OnException;
        }

        // The bracket adds the reporter under the lock and removes it again on disposal. Each
        // change reassigns the field, which OnException reads once into a local before walking it.
        return Disposable.CreateBracket(
          () =>
          {
            lock (myLock)
              myReportersStack = myReportersStack.Add(reporter);
          },
          () =>
          {
            lock (myLock)
              myReportersStack = myReportersStack.Remove(reporter);
          });
      }

      /// <summary>
      /// Example: with R1 and then R2 attached, R2 processes the exception. Only if R2's Process
      /// throws is the error logged and R1 tried, continuing down to the bottom.
      /// </summary>
      private static void OnException(object sender, EventArgs<Exception> args)
      {
        var stack = myReportersStack;
        if (stack.IsEmpty()) return;
        int i = stack.Length - 1;
        while (i >= 0)
        {
          try
          {
            stack[i].Process(args.Value);
            break;
          }
          catch (Exception ex)
          {
            Logger.LogExceptionSilently(ex);
            i--;
          }
        }
      }
    }
  }

  [ShellComponent]
  internal sealed class ExceptionReportingInternalMode
  {
    /// <summary>
    /// Runs as a shell component and switches on internal mode for all reporters when the product
    /// configuration says so.
    /// </summary>
    public ExceptionReportingInternalMode([NotNull] ProductConfigurations configs)
    {
      if (configs == null) throw new ArgumentNullException("configs");

      if (configs.IsInternalMode())
        ExceptionReporting.SetInternalMode();
    }
  }
}
