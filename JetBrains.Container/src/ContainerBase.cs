/*
 * Keeps one process-wide container in a static slot and declares the members every container
 * exposes. Registering while the slot is filled throws. DisposeStaticInstance empties the slot, so
 * a container that registers must be disposed before another one can register.
 */
using System;
using System.Collections;
using log4net;

namespace JetBrains.Container
{
  public abstract class ContainerBase : IContainer
  {
    private static IContainer containerInstance;
    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();

    public static bool HasInstance
    {
      get { return containerInstance != null; }
    }

    /// <summary>
    /// Throws instead of returning null, so check HasInstance first where the container may not
    /// exist yet.
    /// </summary>
    public static IContainer Instance
    {
      get
      {
        if (containerInstance == null)
        {
          LOG.Error("ContainerBase.Instance: Container not yet initialized");
          throw new ComponentContainerException("ContainerBase.Instance: Container not yet initialized");
        }
        return containerInstance;
      }
    }

    protected static void RegisterStaticInstance(IContainer instance)
    {
      if (containerInstance != null)
      {
        LOG.Error("ContainerBase.RegisterInstance: container has been already defined");
        throw new ComponentContainerException("ContainerBase.RegisterInstance: container has been already defined");
      }
      containerInstance = instance;
    }

    /// <summary>
    /// Empties the slot whatever instance is passed in. It throws only when nothing is registered.
    /// </summary>
    protected static void DisposeStaticInstance(IContainer instance)
    {
      if (containerInstance == null)
      {
        LOG.Error("ContainerBase.DisposeInstance: Container not yet initialized");
        throw new ComponentContainerException("ContainerBase.DisposeInstance: Container not yet initialized");
      }

      containerInstance = null;
    }

    public abstract IComponentContainerAssemblyBinder Binder { get; }
    public abstract object GetComponent(Type type);
    public abstract ArrayList GetComponents(Type type);
    public abstract void RegisterComponent(object component);
    public abstract void RegisterComponent(object instance, bool dispose);
    public abstract event OnGetComponentDelegate OnGetComponent;
    public abstract void AddComponent(Type impl);
    public abstract void Dispose();
  }
}
