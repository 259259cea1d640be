/*
 * Exposes the WinForms Application.Idle event as a signal bound to a lifetime. The handler is
 * subscribed when the component is built and unsubscribed when the lifetime ends, and it fires
 * Idle only on the dispatcher thread.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Threading;

namespace JetBrains.UI.Application
{
  [ShellComponent]
  public sealed class ApplicationIdleEvent
  {
    [NotNull]
    public readonly ISimpleSignal Idle;
    

    public ApplicationIdleEvent(Lifetime lifetime, IThreading threading)
    {
      Idle = new SimpleSignal(lifetime, "UIApplicationShell.Idle").EnsureThisThread(lifetime);

      InitStandardBindings(lifetime, threading);
    }

    void InitStandardBindings(Lifetime lifetime, IThreading threading)
    {
      EventHandler FOnIdle = (param0, param1 ) =>
        {
          // Idle events raised on any other thread are dropped.
          if (threading.Dispatcher.CheckAccess())
            Idle.Fire();
        };

      // Removing the handler at the end of the lifetime stops the static event from keeping this
      // component alive.
      lifetime.AddBracket(() => System.Windows.Forms.Application.Idle += FOnIdle, () => System.Windows.Forms.Application.Idle -= FOnIdle);
    }
  }
}
