/*
 * Stores component types and instances and builds instances on demand through constructor
 * injection. AddComponent and RegisterComponent publish a type under itself and under its base
 * classes and interfaces that lie outside the core library. GetComponents maps a key to its
 * implementation types and lets OnGetComponent handlers replace that list. It then creates each
 * implementation that has no instance yet, resolving constructor parameters recursively, and
 * returns the instances stored under the key. A set of types currently being resolved detects
 * circular dependencies. Dispose clears every map and disposes owned instances in reverse order of
 * registration.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using JetBrains.Container.Utils;
using log4net;

namespace JetBrains.Container
{
  public class ComponentContainer : IComponentContainer, IComponentCollector
  {
    readonly ILog LOG;

    public ComponentContainer(string name)
    {
      LOG = LogManager.GetLogger(GetType().FullName + "." + name);
    }

    /// <summary>
    /// Types from the assembly that defines string are never used as keys, so components are not
    /// published under framework interfaces such as IDisposable or under object.
    /// </summary>
    private static readonly Assembly MSCORLIB = typeof(string).Assembly; 

    /// <summary>
    /// Instances the container owns and disposes, kept in registration order.
    /// </summary>
    private readonly ArrayList myDisposables = new ArrayList();
    /// <summary>
    /// Handlers are kept in a list, so they run in subscription order. Removing a handler removes
    /// its first occurrence.
    /// </summary>
    private readonly ArrayList myOnGetComponent = new ArrayList();
    /// <summary>
    /// Maps an implementation type to every key it was published under: itself, its bases and its
    /// interfaces. Having an entry here also marks the type as already published.
    /// </summary>
    private readonly OneToManyMap myImplements = new OneToManyMap();
    /// <summary>
    /// Maps a key type to the implementation types published under it.
    /// </summary>
    private readonly OneToManyMap myComponentImpl = new OneToManyMap();
    /// <summary>
    /// Maps a key type to the instances stored for it. An implementation type appears as a key here
    /// once an instance of it exists.
    /// </summary>
    private readonly OneToManyMap myComponentInstances = new OneToManyMap();

    private event DGetComponent myBeforeGetComponent;

    public event DGetComponent BeforeGetComponent
    {
      add { myBeforeGetComponent += value; }
      remove { myBeforeGetComponent -= value; }
    }

    public void AddComponent(Type impl)
    {
      LOG.InfoFormat("Component {0} added", impl.FullName);
      
      PublishType(impl);
    }

    /// <summary>
    /// Exactly one MapTypeAttribute declared directly on the type redirects the lookup to its
    /// MappedType. Each call starts a fresh in-progress set. The list returned is the container's
    /// own stored list, not a copy.
    /// </summary>
    public ArrayList GetComponents(Type component)
    {
      object[] arr = component.GetCustomAttributes(typeof (MapTypeAttribute), false);
      if (arr.Length == 1)
      {
        component = ((MapTypeAttribute) arr[0]).MappedType;
      }

      return LoadTypes(component, new Hashset());
    }

    /// <summary>
    /// Resolves a single constructor parameter. For example, if A needs B and B needs A, resolving
    /// A puts A in the set, then B, then meets A again and throws. The finally block removes the
    /// type, so sibling parameters may still ask for the same type. An array parameter gets every
    /// instance of its element type, even none. Any other type needs exactly one instance.
    /// </summary>
    private object GetComponentInternal(Type type, Hashset calledTypes)
    {
      if (calledTypes.Contains(type))
        throw new ComponentContainerException("Circular dependency was detected on type " + type.FullName);

      calledTypes.Add(type);

      try
      {
        if (type.IsArray)
        {
          Type elementType = type.GetElementType();
          // The result is typed to the element type. For example, an IFoo[] parameter with two
          // IFoo components receives a two-element IFoo[].
          return LoadTypes(elementType, calledTypes).ToArray(elementType);
        }

        ArrayList instances = LoadTypes(type, calledTypes);

        switch (instances.Count)
        {
          case 1:
            return instances[0];
          case 0:
            throw new ComponentContainerException("No candidates found for interface " + type);
          default:
            StringBuilder builder = new StringBuilder();
            builder.Append("Several instances of ");
            builder.Append(type.FullName);
            builder.Append(" with types :");
            foreach(object item in instances)
              builder.AppendFormat("{0}, ", item.GetType());
            builder.Append(" was found. Can't make a choise");
            throw new ComponentContainerException(builder.ToString());
        }
      }
      finally
      {
        calledTypes.Remove(type);
      }
    }

    /// <summary>
    /// BeforeGetComponent fires first so handlers can request other components. The registered list
    /// is copied before handlers see it. Each implementation without an instance under its own type
    /// is constructed, including extra types a handler added, but only the instances stored under
    /// component are returned.
    /// </summary>
    private ArrayList LoadTypes(Type component, Hashset calledTypes)
    {
      if (myBeforeGetComponent != null)
        myBeforeGetComponent(component);
      
      var registeredTypes = myComponentImpl.Get(component);
      
      var implTypes = new ArrayList(registeredTypes);
      
      ICollection result = CallOnGetComponent(component, implTypes);

      foreach (Type impl in result)
      {
        if (!myComponentInstances.Contains(impl))
          LoadType(GetComponentConstructor(impl), calledTypes);
      }

      return myComponentInstances.Get(component);
    }

    public event OnGetComponentDelegate OnGetComponent
    {
      add { myOnGetComponent.Add(value); }
      remove { myOnGetComponent.Remove(value); }
    }

    /// <summary>
    /// The union of all non-null handler results replaces the registered list. If every handler
    /// returns null or nothing, the registered list is used unchanged. The Hashset merges
    /// duplicates and does not keep order.
    /// </summary>
    private ICollection CallOnGetComponent(Type interfaceType, ArrayList implementationTypes)
    {
      var implementations = new Hashset();

      foreach (OnGetComponentDelegate d in myOnGetComponent)
      {
        IEnumerable collection = d(interfaceType, implementationTypes);
        
        if (collection != null)
          implementations.AddRange(collection);
      }

      return (implementations.Values.Count > 0) ? implementations.Values : implementationTypes;
    }

    /// <summary>
    /// Public constructors are used when there are any. Non-public ones are searched only when none
    /// are public. Exactly one constructor must be found, so a class with two public constructors
    /// throws.
    /// </summary>
    private static ConstructorInfo GetComponentConstructor(Type type)
    {
      ConstructorInfo[] constructors = type.GetConstructors();

      if (constructors.Length == 0)
      {
        // no public constructors - looking for non-public ones
        constructors = type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
      }

      if (constructors.Length != 1)
      {
        throw new ComponentContainerException("Failed to create component " + type.FullName + " no constructors found.");
      }

      return constructors[0];
    }

    /// <summary>
    /// Parameters share the caller's in-progress set, and a failure is wrapped with the declaring
    /// type, so nested failures build a chain of messages. Dependencies are registered before the
    /// instance that needs them.
    /// </summary>
    private void LoadType(ConstructorInfo constructor, Hashset calledTypes)
    {
      ParameterInfo[] parameters = constructor.GetParameters();
      object[] initargs = new object[parameters.Length];

      for (int i = 0; i < parameters.Length; i++)
      {
        Type parameterType = parameters[i].ParameterType;
        
        try
        {
          initargs[i] = GetComponentInternal(parameterType, calledTypes);
        }
        catch (Exception e)
        {
          throw new ComponentContainerException("Failed to create component " + constructor.DeclaringType + ": " + e.Message, e);
        }
      }

      try
      {
        object instance = constructor.Invoke(initargs);
        RegisterComponent(instance);

        LOG.InfoFormat("Instance of type {0} created", instance.GetType().FullName);
      }
      catch (TargetInvocationException e)
      {
        // Reflection wraps an exception thrown by the constructor. It is unwrapped so the message
        // shows the real cause.
        var inner = e.InnerException ?? e;
        throw new ComponentContainerException("Failed to create instance of type: " + constructor.DeclaringType + ". " + inner.Message, inner);
      }
    }

    public void RegisterComponent(object instance)
    {
      RegisterComponent(instance, true);
    }

    /// <summary>
    /// Passing dispose as false registers the instance without the container taking ownership of
    /// it. Registering the same instance twice stores it twice under each key, and GetComponent
    /// then reports more than one implementation.
    /// </summary>
    public void RegisterComponent(object instance, bool dispose)
    {
      LOG.InfoFormat("Component instance of type {0} registered", instance.GetType().FullName);

      if (instance is IDisposable)
      {
        if (dispose)
          myDisposables.Add(instance);
      }

      PublishComponent(instance);
    }

    /// <summary>
    /// The instance is stored under every key its concrete type was published to. For example, an
    /// instance of Foo : Base, IFoo is stored under Foo, Base and IFoo.
    /// </summary>
    private void PublishComponent(object component)
    {
      Type type = component.GetType();

      PublishType(type);

      ArrayList implTypes = myImplements.Get(type);

      foreach (Type implType in implTypes)
        myComponentInstances.Put(implType, component);
    }

    /// <summary>
    /// Walks interfaces and base classes breadth-first. The visited set keeps an interface that is
    /// reachable by several paths from being enqueued twice. The walk stops at core-library types,
    /// and those types are not recorded. A type that is already published returns at once, so
    /// adding it again has no effect.
    /// </summary>
    private void PublishType(Type atype)
    {
      if (myImplements.Contains(atype))
        return;

      Queue queue = new Queue();
      Hashset visited = new Hashset();

      queue.Enqueue(atype);
      visited.Add(atype);

      while (queue.Count > 0)
      {
        Type impl = (Type) queue.Dequeue();

        foreach (Type interfaceType in impl.GetInterfaces())
        {
          if (!visited.Contains(interfaceType) && !impl.Assembly.Equals(MSCORLIB))
          {
            visited.Add(interfaceType);
            queue.Enqueue(interfaceType);
          }
        }

        Type baseType = impl.BaseType;
        if (baseType != null && !visited.Contains(baseType) && !impl.Assembly.Equals(MSCORLIB))
        {
          visited.Add(baseType);
          queue.Enqueue(baseType);
        }
      }

      foreach (Type t in visited.Values)
      {
        if (t.Assembly.Equals(MSCORLIB))
          continue;

        myComponentImpl.Put(t, atype);
        myImplements.Put(atype, t);
      }
    }

    /// <summary>
    /// The maps are cleared first. Disposables then run in reverse registration order, so
    /// dependents, which are registered after their dependencies, are disposed first. An exception
    /// from one disposable is logged and the rest still run.
    /// </summary>
    public void Dispose()
    {
      LOG.Info("ComponentContainer is disposing");

      ArrayList disposables = new ArrayList(myDisposables);
      myDisposables.Clear();
      myComponentImpl.Clear();
      myComponentInstances.Clear();
      myImplements.Clear();
      disposables.Reverse();
      foreach (IDisposable disposable in disposables)
      {
        try
        {
          LOG.DebugFormat("Disposing {0}", disposable.GetType());
          disposable.Dispose();
        }
        catch (Exception e)
        {
          LOG.Error("Exception while component container disposal", e);
        }
      }

      LOG.Info("ComponentContainer is disposed");
    }

    /// <summary>
    /// Requires exactly one instance. With zero or several, it dumps the table of keys and
    /// implementations at debug level before throwing.
    /// </summary>
    public object GetComponent(Type type)
    {
      ArrayList list = GetComponents(type);

      if (list.Count == 1) return list[0];

      DebugComponents();

      if (list.Count == 0)
      {
        throw new ComponentContainerException("Component " + type.AssemblyQualifiedName + " was not found");
      }

      throw new ComponentContainerException("Component " + type.AssemblyQualifiedName + " has more than one implementation");
    }

    /// <summary>
    /// Writes one line per key with its distinct implementation names sorted, then sorts all the
    /// lines. Nothing is built unless debug logging is enabled.
    /// </summary>
    private void DebugComponents()
    {
      if (!LOG.IsDebugEnabled)
        return;

      using (log4net.NDC.Push("All component implementations"))
      {
        Hashset list = new Hashset();

        foreach (Type key in myComponentImpl.Keys)
        {
          Hashset assemblys = new Hashset();
          
          foreach (var impl in myComponentImpl.Get(key))
            assemblys.Add(((Type) impl).AssemblyQualifiedName);
          
          ArrayList implNames = new ArrayList(assemblys.Values);
          implNames.Sort();

          list.Add(key.AssemblyQualifiedName + " => " + string.Join(", ", (string[]) implNames.ToArray(typeof(string))));
        }

        ArrayList result = new ArrayList(list.Values);
        result.Sort();

        LOG.Debug("--- BEGIN currently loaded type");
        foreach (string value in result)
          LOG.Debug(value);

        LOG.Debug("--- END currently loaded types");
      }
    }
  }
}
