/*
 * Runs a WinForms timer whose ticks pass through the reentrancy guard of the constructing thread
 * before Tick fires. A property binding turns IsEnabled, IsApplicationActive and the time of the
 * last tick fired while inactive into the timer's enabled state. Interval flows into the timer's
 * interval in the same way. A tick goes first through OnTimerTick, which lets only one queued
 * execution wait at a time, and then through OnTimerTickReentrantSafe, which rechecks IsEnabled,
 * records the inactive time and fires Tick. Every property, the timer and the signal are
 * registered with Disposables, so Dispose tears them down together.
 */
using System;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Threading
{
    /// <summary>
    /// Suspendable, reentrancy-guard protected WinForms Timer. 
    /// It consists of the WinForms timer and the reentrancy guard of the thread that constructed it.
    /// Every tick is queued on that reentrancy guard and thus never reenters it.
    /// While the application is inactive, at most one tick is executed until it becomes active again.
    /// Must <see cref="IDisposable.Dispose"/> before losing reference, because the timer holds a strong pointer to itself.
    /// </summary>
    public class ReentrancyGuardTimer : IDisposable
    {
        [NotNull] private readonly string myName;
        [NotNull] public readonly ObsoleteLifetimeAndDefinitionAtTheSameTime Disposables = (ObsoleteLifetimeAndDefinitionAtTheSameTime) Lifetimes.Define(EternalLifetime.Instance, "ReentrancyGuardTimer")
            .EnsureEverTerminated_FreeThreaded("ReentrancyGuardTimer");

        [NotNull] public readonly IProperty<TimeSpan> Interval = new Property<TimeSpan>("ReentrancyGuardTimer.Interval", TimeSpan.FromSeconds(1)).EnsureThisThread();
        /// <summary>
        /// Holds DateTime.Now from the last tick fired while the application was inactive,
        /// otherwise default(DateTime); a non-default value switches the WinForms timer off.
        /// </summary>
        [NotNull] private readonly Property<DateTime> InactiveExecutionTime = new Property<DateTime>("ReentarncyGuardTimer.InactiveExecutionTime");
        [NotNull] public readonly IProperty<bool> IsApplicationActive = new Property<bool>("ReentrancyGuardTimer.IsApplicationActive", true).EnsureThisThread();
        [NotNull] public readonly IProperty<bool> IsEnabled= new Property<bool>("ReentrancyGuardTimer.IsEnabled").EnsureThisThread();
        /// <summary>
        /// True from the moment a tick is queued on the guard until that tick has run; while it is
        /// set, no further tick is queued.
        /// </summary>
        [NotNull] private readonly IProperty<bool> IsNotWaitingTimer = new Property<bool>("ReentrancyGuardTimer.IsNotWaitingTimer");
        [NotNull] private readonly IProperty<bool> IsWinFormsTimerEnabled = new Property<bool>("ReentrancyGuardTimer.IsWinFormsTimerEnabled");
        /// <summary>
        /// Captured once at construction, so every tick is queued on the guard that was current for
        /// the constructing thread.
        /// </summary>
        [NotNull] private readonly ReentrancyGuard myReentrancyGuard = ReentrancyGuard.Current;
        private readonly Timer myTimer = new Timer();
        [NotNull] public readonly ISimpleSignal Tick = new SimpleSignal("ReentarncyGuardTimer.Tick");

        public ReentrancyGuardTimer([NotNull] string name)
        {
            if (StringUtil.IsEmpty(name))
                throw new ArgumentNullException("name");
            myName = name;
            InitDataFlow();
            InitLogging();
        }

        [NotNull]
        public string Name
        {
            get { return myName; }
        }

        private void InitDataFlow()
        {
            Disposables.Add(Interval);
            Disposables.Add(IsApplicationActive);
            Disposables.Add(IsEnabled);
            // On termination IsEnabled is set to false.
            Disposables.AddAction(() => IsEnabled.Value = false);
            Disposables.Add(IsNotWaitingTimer);
            Disposables.Add(InactiveExecutionTime);
            Disposables.Add(IsWinFormsTimerEnabled);
            Disposables.Add(myTimer);
            Disposables.Add(Tick);
            // Example: enabled and inactive with no inactive tick yet gives true; once a tick
            // fires while inactive, execinactive is non-default and the result becomes false, so
            // only one tick runs until the active state changes. Disabled always gives false.
            PropertyBinding.Create3<bool, bool, DateTime, bool>(
	            Disposables,
	            IsEnabled,
	            IsApplicationActive,
	            InactiveExecutionTime,
	            IsWinFormsTimerEnabled,
	            (bool enabled, bool active, DateTime execinactive) => enabled && (active || execinactive == default(DateTime)),
	            null);
            Interval.FlowDeferredInto(Disposables,
                ManualProperty.Create<TimeSpan>("RGT.WinFormsTimer.Interval", value =>
                {
                    // The cast truncates to whole milliseconds, so 1.9 ms becomes 1.
                    myTimer.Interval = (int) value.TotalMilliseconds;
                }));
            IsWinFormsTimerEnabled.FlowDeferredInto(Disposables,
                ManualProperty.Create<bool>("RGT.WinFormsTimer.Enabled", value =>
                {
                    myTimer.Enabled = value;
                }));
            // On any change of the active state, a tick that fired while inactive at least one
            // Interval ago triggers an immediate catch-up tick. For example, with a 1 s interval
            // and an inactive tick at t, a change at t+3 s ticks at once.
            IsApplicationActive.Change.Advise_RaisingFront(Disposables, () =>
            {
                if (InactiveExecutionTime.Value != default(DateTime) && 
                    DateTime.Now - InactiveExecutionTime.Value >= Interval.Value)
                    OnTimerTick();
            });
            IsApplicationActive.Change.Advise_RaisingFront(Disposables, () =>
            {
                // Clearing the recorded time on every active-state change lets the binding switch
                // the WinForms timer back on.
                InactiveExecutionTime.Value = default(DateTime);
            });
            myTimer.Tick += (sender, args) => Logger.Catch(OnTimerTick);

        }

        private void InitLogging()
        {
            // OptionTrace is read only here, so logging is attached or skipped for the timer's
            // whole life.
            if (!ReentrancyGuard.OptionTrace) return;

            var prefix = GetType().Name + "::" + Name;
            Interval.LogChanges(Disposables, prefix);
            IsApplicationActive.LogChanges(Disposables, prefix);
            IsEnabled.LogChanges(Disposables, prefix);
            InactiveExecutionTime.LogChanges(Disposables, prefix);
            IsNotWaitingTimer.LogChanges(Disposables, prefix);
            IsWinFormsTimerEnabled.LogChanges(Disposables, prefix);
            Tick.LogFirings(Disposables, prefix);
        }

        private void OnTimerTick()
        {
            // A tick that arrives while the computed timer state is off is dropped, and so is a
            // tick that arrives while another tick is still pending. A burst of ticks therefore
            // collapses into one queued execution.
            if (!IsWinFormsTimerEnabled.Value) return;

            if (IsNotWaitingTimer.Value) return;
            IsNotWaitingTimer.Value = true;
            myReentrancyGuard.ExecuteOrQueue("ReentrancyGuardTimer.OnTimerTickReentrantSafe", OnTimerTickReentrantSafe);
        }

        private void OnTimerTickReentrantSafe()
        {
            try
            {
                // IsEnabled may have been switched off between queuing and running, so it is
                // checked again here.
                if (!IsEnabled.Value) return;

                // When inactive, recording the time makes the binding stop the WinForms timer
                // after this tick.
                InactiveExecutionTime.Value = IsApplicationActive.Value ? default(DateTime) : DateTime.Now;
                Tick.Fire();
            }
            finally 
            {
                // Cleared in finally so that a throwing Tick handler does not leave the flag set,
                // which would block every later tick.
                IsNotWaitingTimer.Value = false;
            }
        }

        public override string ToString()
        {
            return string.Format("ReentrancyGuardTimer({0}, {1}, {2}, {3})", Name.QuoteIfNeeded(), Interval.Value, IsEnabled.Value ? "enabled" : "disabled", IsWinFormsTimerEnabled.Value ? "running" : "suspended");
        }

        public void Dispose()
        {
            // Terminating the definition disposes every registered property, the WinForms timer
            // and Tick, and runs the action that clears IsEnabled.
            Disposables.Terminate();
        }
    }
}
