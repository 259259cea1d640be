using System;
using System.Collections;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;

namespace JetBrains.BuildServer.CommonLoggers.Impl
{
  /// <summary>
  /// The logging context of the build step's own flow; new flows come from the IFlowIdGenerator.
  /// </summary>
  [ComponentImplementation]
  public class LoggingContext : ILoggingContext
  {
    private readonly ServiceMessageLogger myLogger;
    private readonly ServiceMessageOutput myOutput;
    private readonly IFlowIdGenerator myGenerator;

    public LoggingContext(ServiceMessageLogger logger, ServiceMessageOutput output, IFlowIdGenerator generator)
    {
      myLogger = logger;
      myOutput = output;
      myGenerator = generator;
    }

    public ITextMessage TextMessage
    {
      get { return myLogger; }
    }

    public IExtensibleLoggingContext ForNewFlowId()
    {
      return new FlowLoggingContext(myOutput, myGenerator.GenerateFlowId());
    }
  }

  /// <summary>
  /// The logging context of one started flow. Dispose closes the blocks the flow left open,
  /// disposes its container and finishes the flow.
  /// </summary>
  public class FlowLoggingContext : IExtensibleLoggingContext
  {
    private readonly ServiceMessageOutput myOutput;
    private readonly IDisposableFlowId myFlow;
    private readonly ServiceMessageLogger myLogger;
    private readonly FlowContainer myContainer;
    private bool myIsDisposed;

    public FlowLoggingContext(ServiceMessageOutput output, IDisposableFlowId flow)
    {
      myOutput = output;
      myFlow = flow;
      myLogger = new ServiceMessageLogger(output, new FlowHolder(flow.FlowId));
      myContainer = new FlowContainer("flow " + flow.FlowId);
      myContainer.RegisterComponent(output, false);
      myContainer.RegisterComponent(myLogger, false);
      myContainer.RegisterComponent(this, false);
    }

    public ITextMessage TextMessage
    {
      get { return myLogger; }
    }

    public IExtensibleLoggingContext ForNewFlowId()
    {
      return new FlowLoggingContext(myOutput, myFlow.GenerateFlowId());
    }

    public IContainer Container
    {
      get { return myContainer; }
    }

    public bool IsDisposed
    {
      get { return myIsDisposed; }
    }

    public void Dispose()
    {
      lock (this)
      {
        if (myIsDisposed) return;
        myIsDisposed = true;
      }
      try
      {
        myContainer.Dispose();
        myLogger.ClosePendingBlocks();
      }
      finally
      {
        myFlow.Dispose();
      }
    }
  }

  /// <summary>
  /// A container of its own for one flow: only what is registered or added to it. Components may
  /// take it as IComponentContainer to look others up.
  /// </summary>
  public class FlowContainer : IContainer, IComponentContainer
  {
    private readonly ComponentContainer myContainer;
    private IComponentContainerAssemblyBinder myBinder;

    public FlowContainer(string name)
    {
      myContainer = new ComponentContainer(name);
    }

    /// <summary>
    /// Made on first use: a binder follows the domain's assembly loads until it is disposed.
    /// </summary>
    public IComponentContainerAssemblyBinder Binder
    {
      get
      {
        lock (this)
        {
          if (myBinder == null)
            myBinder = new ComponentContainerSimpleBinder(myContainer, typeof (ComponentImplementationAttribute));
          return myBinder;
        }
      }
    }

    public object GetComponent(Type type)
    {
      return myContainer.GetComponent(type);
    }

    public ArrayList GetComponents(Type type)
    {
      return ArrayList.ReadOnly(myContainer.GetComponents(type));
    }

    public void RegisterComponent(object component)
    {
      RegisterComponent(component, true);
    }

    public void RegisterComponent(object instance, bool dispose)
    {
      if (instance == null) throw new ArgumentNullException("instance");
      // The container may be registered in itself; it must not dispose itself then.
      myContainer.RegisterComponent(instance, dispose && instance != this);
    }

    public event OnGetComponentDelegate OnGetComponent
    {
      add { myContainer.OnGetComponent += value; }
      remove { myContainer.OnGetComponent -= value; }
    }

    public void AddComponent(Type impl)
    {
      myContainer.AddComponent(impl);
    }

    public void Dispose()
    {
      IComponentContainerAssemblyBinder binder;
      lock (this)
      {
        binder = myBinder;
        myBinder = null;
      }
      if (binder != null) binder.Dispose();
      myContainer.Dispose();
    }
  }
}
