/*
 * Tracks whether this application is active, meaning the foreground window belongs to this process
 * or the calling thread has a focused window, and exposes it as a property only this tracker can
 * write. The dummy reports enabled and active from the start and never changes. The real tracker
 * samples the state through Win32 whenever IsEnabled turns true and again on every activation or
 * focus message. It does the sampling on the dispatcher captured at construction. When tracking is
 * switched off or the lifetime ends, the message subscriptions go away and the active flag is
 * forced to false.
 */
#region using

using System;
using System.Windows.Forms;
using JetBrains.Application;
using JetBrains.DataFlow;
using StandardPreconditions = JetBrains.DataFlow.StandardPreconditions;
using JetBrains.Interop.WinApi;
using JetBrains.UI.Interop;
using JetBrains.Annotations;
using JetBrains.Threading;
using JetBrains.Util;

#endregion

namespace JetBrains.UI.Application
{

  public class IsApplicationActiveStateDummy : IIsApplicationActiveState
  {
    #region IIsApplicationActive Members

    /// <summary>
    /// Both properties start true and live as long as the given lifetime; nothing in the dummy ever
    /// sets them again.
    /// </summary>
    public IsApplicationActiveStateDummy([NotNull] Lifetime lifetime)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      this.IsEnabled = new Property<bool>(lifetime,"IIsApplicationActiveState.IsEnabled", true);
      this.IsApplicationActive = new Property<bool>(lifetime, "IIsApplicationActiveState.IsApplicationActive", true);
    }

    #endregion

    public IProperty<bool> IsEnabled { get; private set; }
    public IProperty<bool> IsApplicationActive { get; private set; }
  }


  [ShellComponent]
  public class IsApplicationActiveState : IIsApplicationActiveState
  {
    /// <summary>
    /// A single static token shared by all instances; only code holding it can write the readonly
    /// active property.
    /// </summary>
    private static readonly StandardPreconditions.ReadonlyToken myReadonlyToken = new StandardPreconditions.ReadonlyToken("IsApplicationActiveTracker");
    private readonly JetDispatcher Dispatcher;
    private IProperty<bool> myIsApplicationActive;
    protected readonly Lifetime myLifetimeComponent;
    internal readonly bool OptionTrace;

    #region IIsApplicationActive Members

    public IsApplicationActiveState([NotNull] Lifetime lifetimeComponent, WindowsMessageHookManager windowsMessageHookManager)
    {
      OptionTrace=false;

      // Captured before anything else so that UpdateActive always posts its work to the thread
      // that built the component.
      Dispatcher = JetDispatcher.CurrentDispatcher;

      if (lifetimeComponent == null) throw new ArgumentNullException("lifetimeComponent");

      myLifetimeComponent = lifetimeComponent;
      IsEnabled = new Property<bool>(lifetimeComponent, "IsApplicationActiveTracker::IsEnabled");
      // Starts true and is locked with the token, so subscribers of IsApplicationActive can read
      // it but cannot set it.
      myIsApplicationActive = new Property<bool>(lifetimeComponent, "IsApplicationActive", true).EnsureReadonly(myReadonlyToken);

      // Runs each time IsEnabled becomes true; lifetimeOn ends when it turns false again or the
      // component lifetime ends, and it scopes the validator, the message advises and the cleanup
      // actions.
      this.IsEnabled.WhenTrue(lifetimeComponent, (Lifetime lifetimeOn) =>
        {
          myIsApplicationActive.CreateReadonlyValidator<bool>(lifetimeOn, myReadonlyToken);

          // On detach the flag drops to false, so consumers treat a disabled tracker as an
          // inactive application.
          lifetimeOn.AddAction(() => myIsApplicationActive.SetValue(false, myReadonlyToken));
          lifetimeOn.AddAction(() =>  Logger.LogMessage("[MW] OnWmActivate Detached."));

          foreach (WindowsMessages windowsMessage in new[] { WindowsMessages.WM_ACTIVATEAPP, WindowsMessages.WM_ACTIVATE, WindowsMessages.WM_SETFOCUS, WindowsMessages.WM_KILLFOCUS })
          {
            WindowsMessageHook.Message message = windowsMessageHookManager.WindowsMessageHook.Windows.All.Messages[windowsMessage];
            
            // Any of the four messages only triggers a fresh sample; the message parameters
            // themselves are not used to decide the state.
            message.Advise(lifetimeOn, delegate(object sender, WindowsMessageEventArgs args)
            {

              if (OptionTrace)
                Logger.LogMessage("[MW] {2} HWND={0:X} Disposed={1}.", args.WParam.ToInt64(), lifetimeOn.IsTerminated, args.Message);

              UpdateActive(myIsApplicationActive);
            });
          }

          Logger.LogMessage("[MW] OnWmActivate Attached.");

          // Takes an initial sample right after attaching, because no message may arrive until the
          // user next switches windows.
          UpdateActive(myIsApplicationActive);
        });

      Init ();
    }

    /// <summary>
    /// Called from the constructor, so an override runs before the body of a derived constructor
    /// has run.
    /// </summary>
    protected virtual void Init()
    {
      this.IsEnabled.SetValue(this.myLifetimeComponent, true);
    }

    private unsafe void UpdateActive ([NotNull] IProperty<bool> property)
    {
      // The check is handed to the captured dispatcher rather than done inline, which keeps the
      // Win32 focus queries on that thread.
      Dispatcher.BeginOrInvoke ("UpdateIsApplicationActive", delegate()
      {
          // Queued work may run after the component lifetime has ended, and then it must not touch
          // the property.
          if(myLifetimeComponent.IsTerminated)
            return;

          bool isActive = false;

          uint foregroundThreadId = 0;

          var foregroundHWND = User32Dll.GetForegroundWindow();

          if(foregroundHWND != null)
          {
            // The pointer argument receives the owning process id, so the comparison below asks
            // whether the foreground window belongs to this process.
            User32Dll.GetWindowThreadProcessId(foregroundHWND, &foregroundThreadId);

            isActive = (foregroundThreadId == Kernel32Dll.GetCurrentProcessId());
          }

          // GetFocus only reports a focused window attached to the calling thread's queue, so a
          // non-null result also counts as active.
          isActive |= (User32Dll.GetFocus() != null);

          property.SetValue(isActive, myReadonlyToken);

          if (OptionTrace)
            Logger.LogMessage("[MW] UpdateActive. Focused HWND={0:X}; Foregound HWND={1:X}; Fore ProcID={2:X}; Our ProcID={3:X}.", ((long)User32Dll.GetFocus()), ((long)foregroundHWND), foregroundThreadId, Kernel32Dll.GetCurrentProcessId());
        });
    }

    public IProperty<bool> IsEnabled { get; private set; }

    /// <summary>
    /// The getter returns the locked property itself; callers subscribe to it, but writes need the
    /// private token.
    /// </summary>
    public IProperty<bool> IsApplicationActive
    {
      get
      {
        if (OptionTrace)
          Logger.LogMessage("[MW] get IsApplicationActive = {0}", myIsApplicationActive.Value);

        return myIsApplicationActive;
      }
    }

    #endregion
  }
}
