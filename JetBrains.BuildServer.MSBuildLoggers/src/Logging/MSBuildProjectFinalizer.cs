/*
 * Decides when a project's logging context may be disposed. It waits until every use counted by
 * InstaceUsed has called DisposeLoggingContext and every registered child has been disposed.
 * Finalizers form a tree through Parent and RegisterChild. Disposing a context notifies its
 * parent, which then disposes its own context if it was only waiting for its children. The shared
 * state is guarded by locking the instance.
 */
namespace JetBrains.BuildServer.MSBuildLoggers.Logging
{
  using System;
  using System.Collections.Generic;
  using JetBrains.BuildServer.CommonLoggers.Messages;
  using JetBrains.BuildServer.MSBuildLoggers.Logging.Versions;
  using JetBrains.Container;
  using log4net;

  public class MSBuildProjectFinalizer : IDisposable
  {
    private readonly IExtensibleLoggingContext myContext;
    private readonly MSBuildLoggingKey myKey;
    private MSBuildProjectFinalizer myParent;
    private readonly List<MSBuildLoggingKey> myChildern = new List<MSBuildLoggingKey>();
    /// <summary>
    /// Set when the last use ended while children remained, so that the final ChildDisposed
    /// finishes the disposal.
    /// </summary>
    private bool myDisposeRequired = false;
    private int myUsedInstances = 0;
    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();

    public MSBuildProjectFinalizer(IExtensibleLoggingContext context, MSBuildLoggingKey key)
    {
      myContext = context;
      myKey = key;
    }

    public MSBuildProjectFinalizer Parent
    {
      get
      {
        lock (this)
        {
          return myParent;
        }
      }
      set
      {
        lock (this)
        {
          myParent = value;
        }
      }
    }

    public void RegisterChild(MSBuildLoggingKey key)
    {
      lock (this)
      {
        myChildern.Add(key);
      }
    }

    private void ChildDisposed(MSBuildLoggingKey key)
    {
      lock (this)
      {
        myChildern.Remove(key);
        if (myChildern.Count != 0 || !myDisposeRequired)
          return;
      }
      DisposeLoggingContext();
    }

    public void InstaceUsed()
    {
      lock (this)
      {
        myUsedInstances++;
      }
    }

    public void DisposeLoggingContext()
    {
      lock (this)
      {
        // Decrements before testing. With two recorded uses, the first call leaves 1 and returns;
        // the second reaches 0 and goes on.
        if (--myUsedInstances > 0)
          return;
        if (myChildern.Count > 0)
        {
          myDisposeRequired = true;
          return;
        }
      }
      LOG.InfoFormat("Disposing container. {0}", myKey);
      myContext.Dispose();

      var parent = Parent;
      if (parent != null)
        parent.ChildDisposed(myKey);
    }

    void IDisposable.Dispose()
    {
      LOG.InfoFormat("Container disposed. {0}", myKey);
    }
  }
}
