/*
 * Runs named actions on the dispatcher thread after a delay, either once or repeatedly, and keeps
 * one Windows Forms timer aimed at the nearest pending deadline. Queue builds a TimedAction, which
 * computes its deadline and then joins the host's collection on the dispatcher thread. Any change
 * to the collection, to an action's deadline or to application activity fires
 * NearestDeadlineGottenDirty, which recomputes NearestDeadline, which in turn re-arms or stops the
 * timer. On each tick, actions whose deadline has passed are executed, directly or through the
 * reentrancy guard, and recurring ones set a new deadline once they finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Extension;
using JetBrains.Interop.WinApi;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using Timer = System.Windows.Forms.Timer;

namespace JetBrains.Threading
{
    public class TimedActionsHost
    {
        [NotNull] private readonly Lifetime myLifetime;

        /// <summary>
        /// Grows by one each time IsApplicationActive turns from true to false; while the
        /// application is inactive, an action is eligible only if it has not yet run in the current
        /// generation.
        /// </summary>
        private uint myGeneration;

        [NotNull] private readonly ReentrancyGuard myReentrancyGuard;

        // Fields that are strictly read-only: set only once, at construction.
        [NotNull] private readonly CollectionEvents<TimedAction> myTimedActions;
        [NotNull] private readonly Timer myTimer = new Timer();
        /// <summary>
        /// Earliest deadline among eligible actions, in UTC; default(DateTime) means there is none
        /// and the timer should stop.
        /// </summary>
        [NotNull] private readonly Property<DateTime> NearestDeadline;
        [NotNull] private readonly SimpleSignal NearestDeadlineGottenDirty;
        /// <summary>
        /// Set from outside the class; it starts as true.
        /// </summary>
        [NotNull] public readonly IProperty<bool> IsApplicationActive;

        [NotNull] private readonly JetDispatcher myDispatcher;

        public enum Recurrence
        {
            OneTime,
            Recurring
        }

        /// <summary>
        /// Captures the current dispatcher and reentrancy guard, so the host must be built on the
        /// thread whose message loop will run the timer and the actions. When the lifetime ends,
        /// the timer is disposed and the collection is cleared.
        /// </summary>
        public TimedActionsHost([NotNull] Lifetime lifetime)
        {
            if (lifetime == null) throw new ArgumentNullException("lifetime");

            myDispatcher = JetDispatcher.CurrentDispatcher;
            myReentrancyGuard = ReentrancyGuard.Current;
            myLifetime = lifetime.AssertEverTerminated("TimedActionsHost");
            myLifetime.AddDispose(myTimer);
            myTimedActions = new CollectionEvents<TimedAction>(lifetime, "ReentrancyAlarm.TimedActions") {SuppressItemErrors = true};
            IsApplicationActive = new Property<bool>(lifetime, "ReentrancyAlarm.IsApplicationActive", true);
            NearestDeadlineGottenDirty = new SimpleSignal(lifetime, "ReentrancyAlarm.NearestDeadlineGottenDirty").EnsureThisThread(EternalLifetime.Instance);
            NearestDeadline = new Property<DateTime>(lifetime, "ReentrancyAlarm.NearestDeadline").EnsureThisThread();
            myLifetime.AddAction(myTimedActions.Clear);
            InitDataFlow();
            if (ReentrancyGuard.OptionTrace)
            {
                NearestDeadlineGottenDirty.LogFirings(myLifetime, this);
                NearestDeadline.LogChanges(myLifetime, this);
            }
        }

        [NotNull]
        public ReentrancyGuard ReentrancyGuard
        {
            get { return myReentrancyGuard; }
        }

        [NotNull]
        public JetDispatcher Dispatcher
        {
            get { return myDispatcher; }
        }

        /// <summary>
        /// Guarded routes execution through the host's reentrancy guard, and Invariant posts it
        /// straight to the dispatcher. The TimedAction constructor already sets the deadline and
        /// the Marshalling state, so only adding it to the collection has to happen on the
        /// dispatcher thread, either at once or by BeginInvoke.
        /// </summary>
        public void Queue([NotNull] Lifetime lifetime, [NotNull] string name, [NotNull] Action action, TimeSpan interval,
            Recurrence recurrence, Rgc guarding)
        {
            ReentrancyGuard reentrancyGuard;
            switch (guarding)
            {
                case Rgc.Guarded:
                    reentrancyGuard = myReentrancyGuard;
                    break;
                case Rgc.Invariant:
                    reentrancyGuard = null;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("guarding", guarding, "Only Guarded and Invariant options are supported.");
            }
            var ta = new TimedAction(lifetime, name, action, interval, recurrence, myDispatcher, reentrancyGuard);
            if (myDispatcher.CheckAccess())
                ta.MarshallingComplete(myTimedActions);
            else
                myDispatcher.BeginInvoke("TimedAction.MarshallingComplete", () => ta.MarshallingComplete(myTimedActions));
        }

        /// <summary>
        /// Filters out actions with no deadline, which are running or waiting to run. For example,
        /// after a deactivation myGeneration is 3: an action last run at generation 2 stays
        /// eligible, but once BeginExecute(3) records 3 it is skipped until the application is
        /// active again.
        /// </summary>
        [NotNull]
        private IEnumerable<TimedAction> EligibleTimedActions
        {
            get
            {
                return from ta in myTimedActions
                       where ta.Deadline.HasValue && (IsApplicationActive.Value || ta.LastExecutedGeneration < myGeneration)
                       select ta;
            }
        }

        /// <summary>
        /// Wires the chain from dirty signals to NearestDeadline to the timer; the constructor
        /// calls it once, after all signals and properties exist.
        /// </summary>
        private void InitDataFlow()
        {
            IsApplicationActive.Change.Advise_FallingFront(myLifetime, () => myGeneration++);
            // Activity changes reach the dirty signal synchronously when the dispatcher forbids
            // asynchronous behaviour, otherwise they are deferred.
            if (JetDispatcher.CurrentDispatcher.IsAsyncBehaviorProhibited)
                IsApplicationActive.Change.FlowInto(myLifetime, NearestDeadlineGottenDirty);
            else
                IsApplicationActive.Change.FlowDeferredInto(myLifetime, NearestDeadlineGottenDirty);
            // Min over an empty sequence of nullable DateTime yields null, which GetValueOrDefault
            // turns into default(DateTime), the "no deadline" marker.
            NearestDeadlineGottenDirty.Advise(myLifetime, () => NearestDeadline.Value = EligibleTimedActions.SelectNotNull(ta => ta.Deadline).Min().GetValueOrDefault());
            NearestDeadline.Change.Advise_HasNew(myLifetime, args =>
            {
                if (args.New == default(DateTime))
                {
                    myTimer.Stop();
                    return;
                }
                // The timer fires at half the time remaining, but never sooner than 50 ms, so it
                // homes in on the deadline with later ticks. For example, 3 s left gives 1.5 s,
                // while 60 ms left or a deadline already past gives 50 ms.
                var interval = TimeSpanEx.Max(TimeSpan.FromMilliseconds(50), (args.New - DateTime.UtcNow).Div(2));
                // Timer.Interval is an int in milliseconds, so longer waits are clamped to the
                // Win32 maximum and the next tick simply recomputes.
                myTimer.Interval = interval.TotalMilliseconds < WinDef.USER_TIMER_MAXIMUM ? (int)interval.TotalMilliseconds : WinDef.USER_TIMER_MAXIMUM;
                myTimer.Start();
            });
            myTimer.Tick += (param0, param1) => OnTimerTick();
            myTimedActions.AddRemove.FlowDeferredInto(myLifetime, NearestDeadlineGottenDirty);
            // Each action's own dirty signal feeds the host's signal only while that action is in
            // the collection.
            myTimedActions.ForEachItem(myLifetime, (lifeTa, ta) => ta.GottenDirty.FlowInto(lifeTa, NearestDeadlineGottenDirty));
        }

        /// <summary>
        /// The ready list is taken before any action starts, so actions started in this tick cannot
        /// change which others run.
        /// </summary>
        private void OnTimerTick()
        {
            List<TimedAction> readyNow;
            try
            {
                var now = DateTime.UtcNow;
                readyNow = EligibleTimedActions.Where(ta => ta.Deadline.Value <= now).ToList();

                foreach (var ta in readyNow)
                    ta.BeginExecute(myGeneration);
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }

            // Fires even after a logged exception, so the timer is always re-aimed or stopped
            // after a tick.
            NearestDeadlineGottenDirty.Fire();
        }

        /// <summary>
        /// Moves New, Marshalling, WaitingTimer, WaitingReentrancy, Executing and back to
        /// WaitingTimer when recurring; Dead can be entered from any state but New and always ends
        /// the sequence. State changes happen under myLock, because Terminated can run from the
        /// lifetime's termination as well as from Execute.
        /// </summary>
        public class TimedAction : IComparable<TimedAction>
        {
            [NotNull] private readonly Action myAction;
            private DateTime? myDeadline;
            private readonly TimeSpan myInterval;
            private readonly SpinWaitLockRef myLock = new SpinWaitLockRef();
            private uint myLastExecutedGeneration;
            private readonly string myName;
            private readonly Recurrence myRecurrence;
            [CanBeNull] private readonly ReentrancyGuard myReentrancyGuard;
            private readonly JetDispatcher myDispatcher;
            private readonly Lifetime myLifetime;

            /// <summary>A nested lifetime effectively owned by the JetDispatcher; terminating it causes the action to be removed from the dispatcher's queue.</summary>
            [NotNull]
            private readonly ObsoleteLifetimeAndDefinitionAtTheSameTime myQueueMembershipToken =
                (ObsoleteLifetimeAndDefinitionAtTheSameTime) Lifetimes.Define(EternalLifetime.Instance);

            private readonly Property<States> State = new Property<States>("TimedAction.State", States.New);

            [NotNull]
            public readonly SimpleSignal GottenDirty = new SimpleSignal("TimedAction.GottenDirty");

            public TimedAction([NotNull] Lifetime lifetime, [NotNull] string name, [NotNull] Action action, TimeSpan interval,
                Recurrence recurrence, [NotNull] JetDispatcher dispatcher, [CanBeNull] ReentrancyGuard reega)
            {
                if (lifetime == null) throw new ArgumentNullException("lifetime");
                if (String.IsNullOrEmpty(name)) throw new ArgumentNullException("name");
                if (action == null) throw new ArgumentNullException("action");
                if (dispatcher == null) throw new ArgumentNullException("dispatcher");
                // A zero or negative interval is rejected, because the first deadline is now plus
                // the interval.
                if (interval <= TimeSpan.Zero) throw new ArgumentOutOfRangeException("interval", interval, "The time interval must refer to a moment in the future.");

                myName = name;
                myAction = action;
                myInterval = interval;
                myRecurrence = recurrence;
                myDispatcher = dispatcher;
                myReentrancyGuard = reega;
                // Ending the caller's lifetime calls Terminated through this nested lifetime.
                myLifetime = (ObsoleteLifetimeAndDefinitionAtTheSameTime) Lifetimes.Define(lifetime);
                myLifetime.AddAction(Terminated);
                if (ReentrancyGuard.OptionTrace)
                    State.LogChanges(lifetime, "ReentrancyAlarm.TimedAction." + name);
                Reschedulle();
                State.Value = States.Marshalling;
            }

            public DateTime? Deadline
            {
                get { return myDeadline; }
            }

            public uint LastExecutedGeneration
            {
                get { return myLastExecutedGeneration; }
            }

            public string Name
            {
                get { return myName; }
            }

            /// <summary>
            /// Clearing the deadline removes the action from EligibleTimedActions, so later ticks
            /// will not start it again. It also satisfies the precondition of Reschedulle.
            /// </summary>
            public void BeginExecute(uint generation)
            {
                // We are on the Dispatcher thread here.
                myDispatcher.AssertAccess();
                using (myLock.Push())
                {
                    // A Dead action is skipped quietly, because it may still be in the ready list
                    // taken by the tick.
                    if (State.Value == States.Dead)
                        return;
                    if (State.Value != States.WaitingTimer)
                        throw new InvalidOperationException(string.Format("Unexpected execution state {0}, should have been {1}.", State.Value, States.WaitingTimer));
                    State.Value = States.WaitingReentrancy;
                }
                myDeadline = null;
                myLastExecutedGeneration = generation;
                if (myReentrancyGuard != null)
                    myReentrancyGuard.Queue(Name, Execute);
                else
                    myDispatcher.BeginInvoke(Name, Execute);
            }

            /// <summary>
            /// Adding to the collection triggers a deferred recomputation of NearestDeadline
            /// through AddRemove. Any state other than Marshalling or Dead is rejected.
            /// </summary>
            public void MarshallingComplete([NotNull] ICollectionEvents<TimedAction> queue)
            {
                if (queue == null) throw new ArgumentNullException("queue");
                myDispatcher.AssertAccess();
                using (myLock.Push())
                {
                    if (State.Value == States.Dead)
                        return;
                    if (State.Value == States.Marshalling)
                    {
                        // We are on the Dispatcher thread here.
                        queue.Add(myQueueMembershipToken, this);
                        State.Value = States.WaitingTimer;
                    }
                    else
                    {
                        throw new InvalidOperationException(string.Format("Must be in Marshalling or Dead state."));
                    }
                }
            }

            /// <summary>
            /// Reached from the guard's or dispatcher's queue. It may find the action Dead if it
            /// was cancelled while waiting there.
            /// </summary>
            private void Execute()
            {
                myDispatcher.AssertAccess();
                using (myLock.Push())
                {
                    if (State.Value == States.Dead)
                    {
                        if (ReentrancyGuard.OptionTrace)
                            Logger.LogMessage("[ReentrancyAlarm] The action {0} was cancelled while waiting on the execution queue.".FormatQuoted(myName));
                        return;
                    }
                    if (State.Value != States.WaitingReentrancy)
                        throw new InvalidOperationException(string.Format("Unexpected execution state {0}, should have been {1}.", State.Value, States.WaitingReentrancy));
                    State.Value = States.Executing;
                }
                try
                {
                    if (ReentrancyGuard.OptionTrace)
                        Logger.LogMessage("[ReentrancyAlarm] Executing the action {0}.".FormatQuoted(myName));
                    // Runs outside the lock, so the action itself may end the lifetime and call
                    // Terminated without blocking on myLock.
                    myAction();
                }
                catch (Exception e)
                {
                    Logger.LogException(e);
                }

                using (myLock.Push())
                {
                    // If the lifetime ended during the action, Terminated has already run, so the
                    // method returns without setting a new deadline.
                    if (State.Value == States.Dead)
                        return;
                    if (myRecurrence == Recurrence.Recurring)
                        State.Value = States.WaitingTimer;
                    else
                        Terminated();
                }
                Reschedulle();
            }

            /// <summary>
            /// The next deadline counts from now, so for recurring actions the interval runs from
            /// the end of the previous execution, not from its start. GottenDirty fires only on the
            /// dispatcher thread.
            /// </summary>
            private void Reschedulle()
            {
                if (myDeadline != null)
                    throw new InvalidOperationException(string.Format("Cannot reschedule when the deadline is non-Null."));
                myDeadline = DateTime.UtcNow + myInterval;
                if (myDispatcher.CheckAccess())
                    GottenDirty.Fire();
            }

            public override string ToString()
            {
                return string.Format("TimedAction {0} {1} interval {2}, {3}waiting {4}",
                    myName.QuoteIfNeeded(),
                    myRecurrence,
                    myInterval,
                    myDeadline != null ? string.Empty : "not ",
                    myDeadline != null ? myDeadline.Value.ToString("s") : "");
            }

            /// <summary>
            /// Actions with no deadline order before all scheduled ones, two with no deadline
            /// compare equal, and a null other orders first.
            /// </summary>
            public int CompareTo(TimedAction other)
            {
                if (other == null) return 1;
                if (!myDeadline.HasValue && !other.myDeadline.HasValue) return 0;
                if (!myDeadline.HasValue) return -1;
                if (!other.myDeadline.HasValue) return 1;
                return myDeadline.Value.CompareTo(other.myDeadline.Value);
            }

            /// <summary>
            /// Idempotent: a second call finds Dead and returns. It removes the action from the
            /// host's collection by terminating the membership token on the dispatcher thread.
            /// </summary>
            public void Terminated()
            {
                States previous;
                using (myLock.Push())
                {
                    if (State.Value == States.Dead)
                        return;
                    previous = State.Value;
                    State.Value = States.Dead;
                    switch (previous)
                    {
                        case States.New:
                            throw new InvalidOperationException(string.Format("Cannot cancel when in the New state."));
                    }
                    myDispatcher.BeginOrInvoke("TimedAction.Cancel", () => myQueueMembershipToken.Terminate());
                }
            }

            private enum States
            {
                New,
                Marshalling,
                WaitingTimer,
                WaitingReentrancy,
                Executing,
                Dead
            }
        }
    }
}
