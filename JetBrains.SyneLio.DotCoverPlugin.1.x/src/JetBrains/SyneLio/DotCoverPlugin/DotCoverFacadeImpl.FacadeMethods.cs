/*
 * Exposes the dotCover mediator to SyneLio through a shell component that registers itself in a
 * shared holder when constructed and clears the holder on dispose. Each call is run on the shell's
 * primary dispatcher inside the reentrancy guard and a read lock. Exceptions raised inside are
 * captured and rethrown to the caller as DotCoverException.
 */
using System;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.SyneLio.DotCoverFacade;
using JetBrains.dotCover.SyneLioMediator;

namespace JetBrains.SyneLio.DotCoverPlugin
{
    [ShellComponent]
    public class DotCoverFacadeImpl : IDotCoverFacade, IDisposable
    {
        private readonly ISyneLioMediator myMediator;

        public DotCoverFacadeImpl(ISyneLioMediator mediator)
        {            
            myMediator = mediator;
            DotCoverFacadeHolder.Instance.DotCoverFacade = this;
            LogMessage("DotCover plugin succesfully installed.");
        }

        public void OpenSnapshot(string snapshotLocation)
        {
            DotCoverException exception = null;
            // The lambda stores any failure instead of letting it escape the dispatched call, and
            // it is rethrown once RunGuarded returns. If no shell exists, the action never runs
            // and the method returns normally.
            RunGuarded(() => 
                {
                    try
                    {
                        myMediator.OpenSnapshot(snapshotLocation, NullProgressIndicator.Instance);
                    }
                    catch (Exception e)
                    {
                        exception = new DotCoverException(e);
                    }
                });
            if (exception != null)
            {
                throw exception;
            }            
        } 

        public void Dispose()
        {
            DotCoverFacadeHolder.Instance.DotCoverFacade = null;
        }

        private static void RunGuarded(Action action)
        {
            if (!Shell.HasInstance)
            {
                LogMessage("Shell is not available");
                return;
            }                

            var dispatcher = Shell.Instance.PrimaryDispatcher;
            // Layers are applied in order: first the primary dispatcher, then the reentrancy
            // guard, then a read lock around the action.
            dispatcher.Invoke("DotCoverFacadeImpl.RunGuarded", () => 
                Shell.Instance.Invocator.ReentrancyGuard.Execute("DotCoverFacadeImpl.RunGuarded", () => 
                    ReadLockCookie.Execute(action)));
        }

        private static void LogMessage(string message)
        {
            Util.Logger.LogMessage("[SyneLio.DotCoverFacade] {0}", message);
        }
    }
}
