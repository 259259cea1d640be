/*
 * Coalesces repeated requests to run a user action: while one run is queued through the supplied
 * execute-or-queue delegate, further requests are dropped, and the queued run skips the action
 * once the lifetime has terminated.
 */
using System;
using System.Threading;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Annotations;

namespace JetBrains.Application
{
    public class ExecuteOrQueueSingular
    {
        [NotNull] private readonly Action<Action> myFExecuteOrQueue;

        private readonly Lifetime myLifetime;
        private readonly Action myFUserAction;

        private int myIsPendingExecution;
        [CanBeNull] private readonly string myName;

        public ExecuteOrQueueSingular([NotNull] Lifetime lifetime, [NotNull] Action FUserAction,
            [NotNull] Action<Action> FExecuteOrQueue)
        {
            if (lifetime == null) throw new ArgumentNullException("lifetime");
            if (FUserAction == null) throw new ArgumentNullException("FUserAction");
            if (FExecuteOrQueue == null) throw new ArgumentNullException("FExecuteOrQueue");

            myLifetime = lifetime;
            myFUserAction = FUserAction;
            myFExecuteOrQueue = FExecuteOrQueue;
        }

        public void ExecuteOrQueue()
        {
            // The atomic swap from 0 to 1 lets only one caller queue OnExecute; all other callers
            // return until the flag is cleared.
            if (Interlocked.CompareExchange(ref myIsPendingExecution, 1, 0) != 0)
                return;

            myFExecuteOrQueue(OnExecute);
        }

        private void OnExecute()
        {
            // The flag is cleared before the action runs, so a request that arrives during the
            // action queues a fresh run and is not lost.
            myIsPendingExecution = 0;
            if (myLifetime.IsTerminated)
                return;

            myFUserAction();
        }
    }
}
