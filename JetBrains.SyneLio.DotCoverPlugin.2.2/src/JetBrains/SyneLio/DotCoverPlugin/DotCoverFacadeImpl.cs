/*
 * Registers itself in a shared holder for as long as its lifetime lasts, and passes
 * snapshot-opening requests to a mediator under a read lock. The constructor sets the holder's
 * facade when the lifetime starts and clears it when the lifetime ends. OpenSnapshot sends the
 * mediator call through RunGuarded, which drops the call once the lifetime has ended and otherwise
 * runs or queues it under the shell read lock.
 */
using System;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.dotCover.SyneLioMediator;
using JetBrains.SyneLio.DotCoverFacade;

namespace JetBrains.SyneLio.DotCoverPlugin
{
    [ShellComponent]
    public class DotCoverFacadeImpl : IDotCoverFacade
    {
        private readonly Lifetime myLifetime;
        private readonly ISyneLioMediator myMediator;
        private readonly IShellLocks myShellLocks;

        public DotCoverFacadeImpl(Lifetime lifetime, ISyneLioMediator mediator, IShellLocks shellLocks)
        {
            myLifetime = lifetime;
            myMediator = mediator;
            myShellLocks = shellLocks;

            var holder = DotCoverFacadeHolder.Instance;
            // The second action sets the holder back to null when the lifetime ends, so the holder
            // never hands out a facade whose lifetime is over.
            myLifetime.AddBracket(() => holder.DotCoverFacade = this, () => holder.DotCoverFacade = null);
            LogMessage("DotCover plugin succesfully installed.");
        }

        public void OpenSnapshot(string snapshotLocation)
        {
            DotCoverException exception = null;
            // A failure from the mediator is stored in the captured variable instead of escaping
            // the locked action; the check after RunGuarded returns rethrows it wrapped as a
            // DotCoverException.
            RunGuarded("OpenSnapshot", () =>
                {
                    try
                    {
                        myMediator.OpenSnapshot(snapshotLocation, NullProgressIndicator.Instance);
                    }
                    catch(Exception e)
                    {
                        exception = new DotCoverException(e);
                    }
                });
            
            if(exception != null)
                throw exception;
        }

        private void RunGuarded(string actionName, Action action)
        {
            // After termination the action is not scheduled at all, so OpenSnapshot just logs and
            // returns without throwing.
            if(myLifetime.IsTerminated)
            {
                LogMessage(String.Format("Failed to execute action '{0}'. DotCoverFacadeImpl lifetime was terminated.", actionName));
                return;
            }

            myShellLocks.ExecuteOrQueueReadLock(myLifetime, actionName, action);
        }

        private static void LogMessage(string message)
        {
            JetBrains.Util.Logger.LogMessage("[SyneLio.DotCoverFacade] {0}", message);
        }
    }
}
