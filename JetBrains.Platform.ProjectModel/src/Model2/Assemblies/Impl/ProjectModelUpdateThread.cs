/*
 * Runs Jobs one at a time on a dedicated background STA thread. EnqueueJob ties each job to a
 * child lifetime whose bracket adds it to an ordered queue and removes it when that lifetime ends.
 * Run waits on myQueueLock, takes the first entry, and runs it with a progress indicator that is
 * cancelled by shutdown or by the job's lifetime ending. It then terminates that lifetime. IsIdle
 * is cleared while work runs and recomputed afterwards. The thread starts and stops with the
 * constructor's lifetime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.model2.Assemblies.Interfaces;
using JetBrains.Util;
using JetBrains.Util.DataStructures;

namespace JetBrains.ProjectModel.Model2.Assemblies.Impl
{
  public class ProjectModelUpdateThread : IProjectModelUpdateThread
  {
    private readonly IShellLocks myLocks;
    private readonly Thread myThread;
    private readonly object myQueueLock = new object();
    private readonly IProperty<bool> myShouldDie;
    private readonly OrderedDictionary<Job, LifetimeDefinition> myJobQueue; //if KEY contains job from empty-lifetime (lifetime is terminated) then this job is ignored (not executed)
    private readonly IProperty<bool> myIsIdle;
    private long myUIQUeueCount;
    /// <summary>Initializes a new instance of <see cref="T:ProjectModelUpdateThread"/>.</summary>
    public ProjectModelUpdateThread(Lifetime lifetime, IShellLocks locks)
    {
      // A property rather than a field so it can flow into each job's cancellation flag.
      this.myShouldDie = new Property<bool>(lifetime, "ProjectModelUpdateThread::ShouldDie", false);
      this.myIsIdle = new Property<bool>(lifetime, "IProjectModelUpdateThread.IsIdle", true);
      this.myLocks = locks;
      this.myJobQueue = new OrderedDictionary<Job, LifetimeDefinition>();
      this.myThread = new Thread(() => Logger.Catch(() => this.Run())) {
        Name = "ProjectModelUpdateThread",
        IsBackground = true
      };
      // Apartment state must be set before the thread starts.
      this.myThread.SetApartmentState(ApartmentState.STA);
      // Start runs now; Terminate runs when the lifetime ends.
      lifetime.AddBracket(new Action(this.Start), new Action(this.Terminate));
    }
    /// <summary>Queue is idle</summary>
    public IProperty<bool> IsIdle
    {
      get
      {
        return this.myIsIdle;
      }
    }
    private void Start()
    {
      this.myThread.Start();
    }
    /// <summary>Schedule write-lock queue</summary>
    public void ExecuteOrQueueOrMergeUI(Lifetime lifetime, string name, Action action)
    {
      // Actions for an ended lifetime are dropped silently.
      if (lifetime.IsTerminated)
        return;
      // Runs inline when already on the dispatcher thread or when asynchrony is prohibited.
      // Otherwise it is queued to run under a read lock.
      if (this.myLocks.Dispatcher.CheckAccess() || this.myLocks.Dispatcher.IsAsyncBehaviorProhibited)
        action();
      else
        this.myLocks.ExecuteOrQueueReadLock(lifetime, name, action);
    }
    public void EnqueueJob(Lifetime lifetime, Job job)
    {
      job.AssertValid();
      lock (this.myQueueLock)
      {
        // A child of the caller's lifetime, so ending the caller's lifetime before the job runs
        // removes it from the queue.
        LifetimeDefinition lifetimeDefinition = Lifetimes.Define(lifetime, "ProjectModelUpdateThread.EnqueueJob");
        Lifetime jobLifetime = lifetimeDefinition.Lifetime;
        Action addToQueue = () =>
        {
          lock (this.myQueueLock)
          {
            this.myJobQueue.Add(job, lifetimeDefinition);
            Monitor.PulseAll(this.myQueueLock);
          }
        };
        Action removeFromQueue = () =>
        {
          lock (this.myQueueLock)
          {
            this.myJobQueue.Remove(job);
          }
        };
        // AddBracket runs addToQueue right away, so the job is enqueued and the worker woken while
        // myQueueLock is still held; the lock is reentrant for this thread.
        jobLifetime.AddBracket(addToQueue, removeFromQueue);
      }
    }
    public void ExecuteSync(Job job)
    {
      job.AssertValid();
      // Runs on the calling thread under read then write lock, bypassing the queue.
      using (this.myLocks.UsingReadLock())
      {
        using (this.myLocks.UsingWriteLock())
        {
          this.SetNotIdle();
          try
          {
            job.AssertValid();
            // A null progress indicator, so this job cannot be cancelled.
            job.Do(NullProgressIndicator.Instance);
          }
          finally
          {
            this.UpdateIdle();
          }
        }
      }
    }
    private void Run()
    {
      Thread currentThread = Thread.CurrentThread;
      currentThread.Priority = ThreadPriority.Normal;
      while (true)
      {
        try
        {
          lock (this.myQueueLock)
          {
            // The loop re-checks after each wake-up; wakes come from enqueueing or from the
            // ShouldDie setter.
            while (this.myJobQueue.Count == 0 && !this.ShouldDie)
              Monitor.Wait(this.myQueueLock);
          }
          this.SetNotIdle();
          if (!this.ShouldDie)
          {
            KeyValuePair<Job, LifetimeDefinition> item;
            // The first entry is taken, not removed. It leaves the queue when
            // jobLifetimeDefinition.Terminate fires the removal bracket after the job runs.
            lock (this.myQueueLock)
              item = this.myJobQueue.First<KeyValuePair<Job, LifetimeDefinition>>();
            Job job = item.Key;
            LifetimeDefinition jobLifetimeDefinition = item.Value;
            this.Run_ExecJob(job, jobLifetimeDefinition.Lifetime);
            // Ending the job lifetime removes the entry, detaches the write-lock handler and
            // cancels the indicator.
            jobLifetimeDefinition.Terminate();
            this.UpdateIdle();
          }
          else
            break;
        }
        catch (Exception ex)
        {
          // The loop survives any failure; cancellations are not logged.
          if (!ex.ContainsProcessCancelledException())
            Logger.LogException(ex);
        }
      }
    }
    private void UpdateIdle()
    {
      bool isQueueEmpty;
      lock (this.myQueueLock)
        isQueueEmpty = this.myJobQueue.Count == 0;
      long uiQueueCount = Interlocked.Read(ref this.myUIQUeueCount);
      // Idle only when both the job queue and the UI queue count are empty.
      this.myIsIdle.BeginSetGuarded<bool>(isQueueEmpty && uiQueueCount == 0L, null);
    }
    private void SetNotIdle()
    {
      this.myIsIdle.SetValue(false);
    }
    private void Run_ExecJob([NotNull] Job job, Lifetime lifetime)
    {
      if (job == null)
        throw new ArgumentNullException("job");
      job.AssertValid();
      ProgressIndicator progressIndicator = new ProgressIndicator(lifetime);
      // Shutdown cancels the running job through its indicator for as long as the job lifetime
      // lasts.
      this.myShouldDie.FlowInto<bool>(lifetime, progressIndicator.IsCanceled);
      lifetime.AddBracket(() => this.myLocks.BeforeAcquiringWriteLock += new EventHandler<BeforeAcquiringWriteLockEventArgs>(this.OnAcquireWriteLockInvoked), () => this.myLocks.BeforeAcquiringWriteLock -= new EventHandler<BeforeAcquiringWriteLockEventArgs>(this.OnAcquireWriteLockInvoked));
      try
      {
        progressIndicator.CheckForInterrupt();
        job.Do(progressIndicator);
      }
      catch (Exception ex)
      {
        if (!ex.ContainsProcessCancelledException())
          Logger.LogException(ex);
      }
    }
    private void OnAcquireWriteLockInvoked(object sender, BeforeAcquiringWriteLockEventArgs e)
    {
      // Only blocking acquisitions on this worker thread are reported; try-acquire stays allowed.
      if (!e.IsTryAcquire && ReferenceEquals(Thread.CurrentThread, this.myThread))
        Logger.LogError("AquireWriteLock should not be used in a cache job. Use TryAquireWriteLock (TryWriteLockCookie) and check for progress interruption.");
    }
    private void Terminate()
    {
      // The setter pulses the waiting loop; Join then blocks until the current job returns and Run
      // breaks out.
      this.ShouldDie = true;
      this.myThread.Join();
    }
    private bool ShouldDie
    {
      get
      {
        return this.myShouldDie.Value;
      }
      set
      {
        // Setting and pulsing under the queue lock keeps Run from missing the wake-up between its
        // check and its Wait.
        lock (this.myQueueLock)
        {
          this.myShouldDie.SetValue(value);
          Monitor.PulseAll(this.myQueueLock);
        }
      }
    }
  }
}
