using System;
using System.Threading;
using System.Windows.Threading;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application.Env.Components
{
  /// <summary>
  /// Enables 3 global loggers of unhandled exceptions:
  /// 1) <see cref="AppDomain.UnhandledException"/> which will be broadcasted even from windows threads, e.g. a main Forms app.
  /// 2) <see cref="System.Windows.Forms.Application.ThreadException"/> for all WinForms owned threads.
  /// 3) <see cref="Dispatcher.UnhandledException"/> for all Avalon owned threads.
  /// </summary>
  [EnvironmentComponent(Sharing.Common)]
  internal sealed class ReportUnhandledExceptions
  {
    public ReportUnhandledExceptions(Lifetime lifetime)
    {
      // UnhandledException hook
      UnhandledExceptionEventHandler FNetfxAppDomain = (sender, args) =>
      {
        // ExceptionObject may be a non-Exception object thrown by other languages; such objects
        // are not logged.
        var ex = args.ExceptionObject as Exception;
        if (ex != null)
          Logger.LogException(ex);
      };
      // The bracket subscribes now and unsubscribes when the lifetime ends, so handlers never
      // outlive this component.
      lifetime.AddBracket(() => AppDomain.CurrentDomain.UnhandledException += FNetfxAppDomain,
                          () => AppDomain.CurrentDomain.UnhandledException -= FNetfxAppDomain);

      // ThreadException in Winforms owned thread
      ThreadExceptionEventHandler FWinFormsThread = (sender, args) =>
      {
        Logger.LogException(args.Exception);
      };
      lifetime.AddBracket(() => System.Windows.Forms.Application.ThreadException += FWinFormsThread,
                          () => System.Windows.Forms.Application.ThreadException -= FWinFormsThread);

      // UnhandledException in dispatching WPF ownned thread
      DispatcherUnhandledExceptionEventHandler FAvalonDispatcher = (sender, args) =>
      {
        // Marking the exception handled keeps the WPF dispatcher running instead of crashing the
        // thread after logging.
        args.Handled = true;
        Logger.LogException(args.Exception);
      };
      // Dispatcher.CurrentDispatcher is the dispatcher of the constructing thread, so only that
      // thread's unhandled exceptions are caught here.
      lifetime.AddBracket(() => Dispatcher.CurrentDispatcher.UnhandledException += FAvalonDispatcher,
                          () => Dispatcher.CurrentDispatcher.UnhandledException -= FAvalonDispatcher);

    }
  }
}
