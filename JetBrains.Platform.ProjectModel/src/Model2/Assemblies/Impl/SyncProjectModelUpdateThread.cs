/*
 * Runs project model update work immediately on the caller's thread instead of queuing it.
 * EnqueueJob and ExecuteOrQueueOrMergeUI count the runs in progress with an interlocked counter
 * and set IsIdle to true only when that count returns to zero. ExecuteSync runs its job without
 * touching the counter or IsIdle.
 */
using System;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Application.Components;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.model2.Assemblies.Interfaces;

namespace JetBrains.ProjectModel.Model2.Assemblies.Impl {

  [SolutionInstanceComponent(ProgramConfigurations.ALL)]
  public class SyncProjectModelUpdateThread : IProjectModelUpdateThread {
    #region fields

    /// <summary>
    /// Number of EnqueueJob or ExecuteOrQueueOrMergeUI calls currently running, nested ones
    /// included.
    /// </summary>
    private long myReentrancyCount;
    private readonly IProperty<bool> myIsIdle;

    #endregion

    #region ctor/dtor

    public SyncProjectModelUpdateThread(Lifetime lifetime) {
      myIsIdle = new Property<bool>(lifetime, "IProjectModelUpdateThread.IsIdle", true);
    }

    #endregion

    #region Implementation of IProjectModelUpdateThread

    public IProperty<bool> IsIdle { get { return myIsIdle; } }

    public void ExecuteSync(Job job) {
      job.AssertValid();
      job.Do(NullProgressIndicator.Instance);
    }

    public void EnqueueJob(Lifetime lifetime, Job job) {
      var currentCount = Interlocked.Increment(ref myReentrancyCount);
      // After the increment the count is at least one, so IsIdle becomes false for the duration of
      // the job.
      myIsIdle.SetValue(currentCount == 0);
      try
      {
          job.AssertValid();
          job.Do(NullProgressIndicator.Instance);
      }
      finally {
        // The decrement in finally keeps the count balanced even when the job throws. With
        // nesting, the outer call raises the count to 1 and the inner call to 2; when the inner
        // call ends the count is 1 and IsIdle stays false, and only when the outer call ends does
        // it reach 0 and make IsIdle true.
        currentCount = Interlocked.Decrement(ref myReentrancyCount);
        myIsIdle.SetValue(currentCount == 0);
     }
    }

    public void ExecuteOrQueueOrMergeUI(Lifetime lifetime, string name, Action action) {
      // If the lifetime has already terminated, the action is dropped silently and the counter is
      // left untouched.
      if (lifetime.IsTerminated)
        return;
      var currentCount = Interlocked.Increment(ref myReentrancyCount);
      myIsIdle.SetValue(currentCount == 0);
      try {
        action();
      } finally {
        currentCount = Interlocked.Decrement(ref myReentrancyCount);
        myIsIdle.SetValue(currentCount == 0);
      }
    }

    #endregion
  }
}
