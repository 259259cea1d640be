using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Threading;

namespace JetBrains.UI.Application.Progress
{
  /// <summary>
  /// Shop of worker threads.
  /// </summary>
  [ShellComponent]
  public class WorkerThreadShop : IDisposable
  {
    // ReSharper disable once InconsistentNaming
    private readonly ObsoleteLifetimeAndDefinitionAtTheSameTime Disposables = 
      (ObsoleteLifetimeAndDefinitionAtTheSameTime)Lifetimes.Define(EternalLifetime.Instance);
    // ReSharper disable once InconsistentNaming
    private readonly CollectionEvents<JetDispatcher> myThreads = new CollectionEvents<JetDispatcher>("WorkerThreadShop");

    /// <summary>
    /// Create a live thread shop
    /// </summary>
    public WorkerThreadShop()
    {
      // Removing a thread from the collection, which happens when its lifetime ends, asks its
      // dispatcher to shut down.
      myThreads.AddRemove.Advise_Remove(Disposables,
        args => args.Value.BeginInvokeShutdown());
    }

    /// <summary>
    /// Create a thread. Threading will terminate after end of the lifetime.
    /// </summary>
    /// <param name="lifetime">The thread is shut down when this lifetime ends.</param>
    /// <param name="name">Name of the thread, for debugging purposes.</param>
    /// <returns></returns>
    [NotNull]
    public JetDispatcher Create([NotNull] Lifetime lifetime, [NotNull] string name)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (name == null) throw new ArgumentNullException("name");

      // The dispatcher is created eternal; only the given lifetime, through the collection,
      // decides when it stops.
      var result = JetDispatcher.CreateDispatcherThread(EternalLifetime.Instance, name);
      myThreads.Add(lifetime, result);
      return result;
    }

    public void Dispose()
    {
      // Threads still registered are asked to shut down here, since terminating detaches the
      // removal handler.
      foreach (var thread in myThreads)
        thread.BeginInvokeShutdown();
      Disposables.Terminate();
    }
  }
}
