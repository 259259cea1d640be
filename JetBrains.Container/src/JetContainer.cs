/*
 * The default container. It starts logging, wraps a ComponentContainer with EnsureLoaded handling,
 * and binds assemblies through a binder that adds only ComponentImplementationAttribute types
 * accepted by the configuration. It can optionally become the static ContainerBase instance. It
 * registers itself and the logging initializer as instances it does not own, so both can be
 * injected. Dispose undoes the setup in order: it empties the static slot, unsubscribes the
 * binder, disposes the components and finally shuts logging down.
 */
using System;
using System.Collections;
using log4net;

namespace JetBrains.Container
{
  public class JetContainer : ContainerBase
  {
    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();

    private readonly ComponentContainer myContainer;
    private readonly IComponentContainerAssemblyBinder myBinder;
    private readonly ILoggerInitializer myLoggingInitializer;
    private readonly bool myRegisterStaticInstance;
    private readonly string myConfiguration;

    public JetContainer() : this(true, Configurations.STANDALONE)
    {
    }

    public JetContainer(bool registerStaticInstance, string configuration)
    {
      myConfiguration = configuration;
      myLoggingInitializer = new Log4netDefaultLoggerInitializer();
      myRegisterStaticInstance = registerStaticInstance;

      myLoggingInitializer.InitializeLogging();

      // The logger name takes the first three characters of the configuration padded with spaces,
      // then trims. For example, "standalone" gives "J.sta" and "qa" gives "J.qa".
      myContainer = new ComponentContainer("J." + (configuration+"   ").Substring(0, 3).Trim());
      // This object is not stored anywhere. The container keeps it alive through the handlers it
      // subscribes.
      new EnshureLoadedBinder(myContainer);

      myBinder = new ComponentContainerSimpleBinder(new ComponentConfigurationCheckingCollector(myContainer, myConfiguration), typeof(ComponentImplementationAttribute));

      if (registerStaticInstance)
        RegisterStaticInstance(this);

      // Registered without ownership, so disposing the container neither calls back into this
      // object's Dispose nor shuts logging down early.
      myContainer.RegisterComponent(myLoggingInitializer, false);
      myContainer.RegisterComponent(this, false);
      
      LOG.Info("Components started with configuration: " + myConfiguration);
    }

    public override IComponentContainerAssemblyBinder Binder
    {
      get { return myBinder; }
    }

    public override object GetComponent(Type type)
    {
      return myContainer.GetComponent(type);
    }
  
    public override ArrayList GetComponents(Type type)
    {
      // Wrapped as read-only because ComponentContainer returns its internal list.
      return ArrayList.ReadOnly(myContainer.GetComponents(type));
    }
  
    public override void RegisterComponent(object component)
    {
      RegisterComponent(component, true);
    }

    /// <summary>
    /// Types added directly here skip the configuration filter that binder-found types pass
    /// through.
    /// </summary>
    public override void AddComponent(Type impl)
    {
      myContainer.AddComponent(impl);
    }
  
    public override void Dispose()
    {
      LOG.Info("JetContainer dispose started");

      if (myRegisterStaticInstance)
        DisposeStaticInstance(this);

      myBinder.Dispose();
      myContainer.Dispose();

      if (myLoggingInitializer.IsInitialized)
        myLoggingInitializer.ShutdownLogging();

      LOG.Info("JetContainer disposed");
    }

    public override event OnGetComponentDelegate OnGetComponent
    {
      add { myContainer.OnGetComponent += value; }
      remove { myContainer.OnGetComponent -= value; }
    }

    public override void RegisterComponent(object instance, bool dispose)
    {
      if(instance == null)
        throw new ArgumentNullException("instance");

      LOG.InfoFormat("Component {0} registered", instance.GetType().FullName);

      myContainer.RegisterComponent(instance, dispose);
    }
  }
}
