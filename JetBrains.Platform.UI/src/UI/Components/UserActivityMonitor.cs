using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.Application;
using JetBrains.Util;

#pragma warning disable 169, 414
namespace JetBrains.UI.Components
{
  /// <summary>
  /// Turns raw session, preference and display events into one deferred UserContextSwitch signal,
  /// fired only while the application is active and after events have settled.
  /// </summary>
  [ShellComponent]
  public class UserActivityMonitor
  {
    /// <summary>
    /// Delay between incoming event and <see cref="UserContextSwitch"/> signal. Specified delay is required
    /// both to gather all events together and to ignore insignificant and frequent changes.
    /// </summary>
    static readonly TimeSpan IncomingContextSwitchDeferTime = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Delay between startup and initial <see cref="UserContextSwitch"/> signal. We have to delay because
    /// some actions we gather in <see cref="UserContextSwitch"/> may change process state and it could be unwanted and
    /// unsafe during startup. For example updater may kill process after decision that it needs to update.
    /// </summary>
    static readonly TimeSpan StartupContextSwitchDeferTime = TimeSpan.FromSeconds(3);

    public readonly SimpleSignal IncomingUserContextSwitchDetected = new SimpleSignal("IncomingUserContextSwitchDetected");

    [NotNull]
    public readonly ISimpleSignal UserContextSwitch = new SimpleSignal("UserContextSwitch").EnsureThisThread(EternalLifetime.Instance);

    public UserActivityMonitor(Lifetime lifetime, IThreading invocator, IIsApplicationActiveState appactive)
    {
        Init(lifetime, invocator, appactive);
    }

    protected virtual void Init(Lifetime lifetime, IThreading invocator, IIsApplicationActiveState appactive)
    {
        // Both signals are tied to the lifetime so they are torn down with it; UserContextSwitch
        // is forced onto the constructing thread.
        lifetime.Add(UserContextSwitch, IncomingUserContextSwitchDetected);
        UserContextSwitch.LogFirings(lifetime, this);
        IncomingUserContextSwitchDetected.LogFirings(lifetime, this);

        Init_AttachContextSwitchEvents(lifetime);
        Init_RawUserContextSwitchDetected(lifetime, appactive);
        // The initial switch is queued rather than fired directly, so startup work sees it only
        // after StartupContextSwitchDeferTime (3 s); the queued item is cancelled if the lifetime
        // ends first.
        lifetime.Add(invocator.QueueAt("Startup", StartupContextSwitchDeferTime, IncomingUserContextSwitchDetected.Fire));
    }

    void Init_AttachContextSwitchEvents(Lifetime lifetime)
    {
        Microsoft.Win32.SessionSwitchEventHandler FSwitchSession = (sender, args) =>
        {
          // lock screen = sleep and wakeup, remote desktop connect = wakeup
          Logger.LogMessage("[{0}] Session switch for {1}.", GetType().Name, args.Reason);
          // Only arrival-type reasons count; lock, disconnect and logoff reasons are logged but
          // raise nothing.
          if (args.Reason == Microsoft.Win32.SessionSwitchReason.ConsoleConnect
               || args.Reason == Microsoft.Win32.SessionSwitchReason.RemoteConnect
               || args.Reason == Microsoft.Win32.SessionSwitchReason.SessionLogon
               || args.Reason == Microsoft.Win32.SessionSwitchReason.SessionUnlock)
          {
            IncomingUserContextSwitchDetected.Fire();
          }
        };
        // Subscription and unsubscription are bracketed to the lifetime, and failures in either
        // are swallowed so a missing system-events service does not break initialization.
        lifetime.AddBracket(
          () => Logger.CatchSilent(() => Microsoft.Win32.SystemEvents.SessionSwitch += FSwitchSession),
          () => Logger.CatchSilent(() => Microsoft.Win32.SystemEvents.SessionSwitch -= FSwitchSession));

        Microsoft.Win32.UserPreferenceChangedEventHandler FSwitchPref = (sender, args) =>
        {
          // logoff = user preferences changed
          Logger.LogMessage("[{0}] User preferences changed for {1}.", GetType().Name, args.Category);
          // Every preference category triggers a switch; frequent bursts are absorbed by the
          // deferral downstream.
          IncomingUserContextSwitchDetected.Fire();
        };
        lifetime.AddBracket(
          () => Logger.CatchSilent(() => Microsoft.Win32.SystemEvents.UserPreferenceChanged += FSwitchPref),
          () => Logger.CatchSilent(() => Microsoft.Win32.SystemEvents.UserPreferenceChanged -= FSwitchPref));

        EventHandler FSwitchDisplay = (sender, args) =>
        {
          // screen off / on = display settings change
          Logger.LogMessage("[{0}] Fisplay settings changed.", GetType().Name);
          IncomingUserContextSwitchDetected.Fire();
        };
        lifetime.AddBracket(
          () => Logger.CatchSilent(() => Microsoft.Win32.SystemEvents.DisplaySettingsChanged += FSwitchDisplay),
          () => Logger.CatchSilent(() => Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= FSwitchDisplay));
    }

    void Init_RawUserContextSwitchDetected(Lifetime lifetime, IIsApplicationActiveState appactive)
    {
        // Latch that stays true from the first incoming event until the deferred signal is
        // delivered, so events arriving while the app is inactive are not lost.
        var propHavePendingSwitch = new Property<bool>(lifetime, "HavePendingSwitch", false);
        propHavePendingSwitch.LogChanges(lifetime, this);

        var dispatcher = JetDispatcher.CurrentDispatcher;
        // The latch is set through the dispatcher captured here, so events raised on the
        // system-events thread update it on the UI thread.
        IncomingUserContextSwitchDetected.Advise(lifetime, () => propHavePendingSwitch.BeginSetValue(EternalLifetime.Instance, dispatcher, true));
        // True only when a switch is pending and the application is active, despite the variable
        // name.
        var isHaveSwitchAndInactive = PropertyBinding.CreateAnd(lifetime, propHavePendingSwitch, appactive.IsApplicationActive);
        var haveSwitchAndActiveDeferred = new Property<bool>(lifetime, "HaveSwitchAndActiveDeferred", false);
        // nb. that there is no need in this scenario to dispose (or even create) propHaveSwitchAndActive/propHaveSwitchAndActiveDeferred bindings Lifetime-wise,
        // since they will die along with <lifetime>.
        new PropertyBindingDeferred<bool>(lifetime, isHaveSwitchAndInactive, haveSwitchAndActiveDeferred, IncomingContextSwitchDeferTime, null);
        // dbg.
        isHaveSwitchAndInactive.LogChanges(lifetime, this);
        haveSwitchAndActiveDeferred.LogChanges(lifetime, this);

        // Clearing the latch is advised before firing, so a new incoming event during
        // UserContextSwitch handlers starts a fresh pending cycle instead of being cleared
        // afterwards.
        haveSwitchAndActiveDeferred.Change.Advise_RaisingFront(lifetime, () => propHavePendingSwitch.Value = false);
        // Fires only on the false-to-true edge of the deferred value, that is once per settled
        // pending switch.
        haveSwitchAndActiveDeferred.Change.Advise_RaisingFront(lifetime, UserContextSwitch.Fire);
    }
  }
}
