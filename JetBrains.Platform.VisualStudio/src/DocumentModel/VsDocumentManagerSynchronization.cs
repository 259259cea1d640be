/*
 * Shell-wide component that owns one UnguardedCallbackMerger, bound to the component's lifetime
 * and the threading reentrancy guard; VsDocumentOperationsCommon passes its after-save work
 * through it.
 */
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.Impl;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Concurrency;

namespace JetBrains.VsIntegration.DocumentModel
{
  [ShellComponent]
  public class VsDocumentManagerSynchronization
  {
    public readonly UnguardedCallbackMerger UnguardedCallbacks;

    public VsDocumentManagerSynchronization(Lifetime lifetime, IThreading threading)
    {
      UnguardedCallbacks = new UnguardedCallbackMerger(lifetime, threading.ReentrancyGuard, UnguardedCallbackMerger.BehaviorFlags.LogWhenPending);
    }
  }
}
