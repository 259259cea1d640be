/*
 * Holds one component type for a container: it picks the constructor that injection can satisfy
 * and builds the instance lazily. Resolve must run first. It asks the container for each
 * constructor parameter, keeps the single constructor whose required parameters all resolve, and
 * stores its argument descriptors. Reading Instance builds the object through
 * CreateInstanceChecked, CreateInstance and CreateInstanceImpl, moving myState from Null to
 * Initializing to Initialized, or to Corrupted on failure. Dispose releases the instance and any
 * local argument descriptors that implement IDisposable, ending in Disposed.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Reflection;

namespace JetBrains.Application.Components
{
  /// <summary>
  /// Represents avaliable (resolved) component
  /// </summary>
  public class TypeComponentDescriptor : IComponentDescriptor, IDisposable
  {
    /// <summary>
    /// Stays null until CreateInstanceImpl succeeds, and Dispose sets it back to null.
    /// </summary>
    [CanBeNull]
    private object myInstance;

    [NotNull]
    private readonly Type myType;

    [NotNull]
    private readonly IComponentContainer myContainer;

    [NotNull]
    internal IComponentContainer Container
    {
      get { return myContainer; }
    }

    /// <summary>
    /// CreateInstanceChecked builds an instance only while this is Null. Once it is Corrupted,
    /// Instance returns null and does not try again.
    /// </summary>
    private ComponentState myState;

    /// <summary>
    /// Disposables localy created by component factories.
    /// </summary>
    [CanBeNull]
    private List<IDisposable> myLocalDisposables;

    /// <summary>
    /// Set by Resolve with one entry per constructor parameter, in order. An entry is null when the
    /// container resolved nothing for an optional parameter.
    /// </summary>
    [CanBeNull]
    private List<IObjectDescriptor> myConstructorArguments;

    /// <summary>
    /// Non-null only after a successful Resolve, so a second call to Resolve throws.
    /// </summary>
    [CanBeNull]
    private ConstructorInfo myConstructor;

    public TypeComponentDescriptor([NotNull] IComponentContainer container, [NotNull] Type type)
    {
      if (container == null) throw new ArgumentNullException("container");
      if (type == null) throw new ArgumentNullException("type");

      myType = type;
      myContainer = container;
    }

    /// <summary>
    /// On the first read in the Null state this builds the instance. Errors raised while building
    /// are not routed through OnError and reach the caller. The other non-Corrupted states are
    /// reported through OnError.LogException instead of being thrown, and the getter then returns
    /// null.
    /// </summary>
    public object Instance
    {
      get
      {
        if (myState == ComponentState.Corrupted)
          return null;

        if (myInstance != null)
          return myInstance;

        CreateInstanceChecked(OnError.LogException);

        return myInstance;
      }
    }

    [NotNull]
    public Type Type
    {
      get
      {
        return myType;
      }
    }

    public ComponentState State
    {
      get { return myState; }
    }

    public IEnumerable<Type> Interfaces
    {
      get { return myType.GetAllAssignableToTypes(); }
    }

    /// <summary>
    /// Every public instance constructor is tried. Example: with constructors (A) and (A, B) where
    /// only A resolves, (A, B) is rejected with B and (A) is chosen. If B also resolves, both are
    /// satisfied and an ambiguity exception is thrown.
    /// </summary>
    public void Resolve()
    {
      if (myConstructor != null)
      {
        throw new InvalidOperationException(string.Format("The component {0} already resolved.", this));
      }
      if (myType.IsAbstract)
      {
        throw new InvalidOperationException(string.Format("The component {0} shouldn't be abstract.", myType.Name));
      }
      if (myType.IsGenericTypeDefinition)
      {
        throw new InvalidOperationException(string.Format("The component {0} shouldn't be open generic type.", myType.Name));
      }
      if (!myType.IsClass)
      {
        throw new InvalidOperationException(string.Format("The component {0} should be a class.", myType.Name));
      }

      var constructors = myType.GetConstructors(BindingFlags.Public | BindingFlags.Instance);
      if (constructors.Length == 0)
      {
        throw new InvalidOperationException(string.Format("The component {0} doesn't have public instance constructors.", myType.Name));
      }

      var satisifedConstructorsList = new List<Pair<ConstructorInfo, List<IObjectDescriptor>>>();
      var constructorsRejected = new List<Pair<ConstructorInfo, List<Type>>>();
      foreach (var ctor in constructors)
      {
        var parameters = ctor.GetParameters();
        var args = new List<IObjectDescriptor>();
        var unsatisifedArgs = new List<Type>(); // only non-optional arguments
        foreach (var parameter in parameters)
        {
          // This descriptor is passed as the requester of each dependency.
          var arg = myContainer.Resolve(parameter.ParameterType, this);
          // An unresolved optional parameter still counts as satisfied and is passed as null.
          if (arg == null && !parameter.IsOptional)
            unsatisifedArgs.Add(parameter.ParameterType);
          args.Add(arg);
        }

        if (unsatisifedArgs.IsEmpty())
        {
          satisifedConstructorsList.Add(Pair.Of(ctor, args));
        }
        else
        {
          constructorsRejected.Add(Pair.Of(ctor, unsatisifedArgs));
        }
      }

      if (satisifedConstructorsList.Count == 0)
      {
        // This branch applies only when exactly one constructor was rejected. The message names
        // its first missing type and adds " etc" when two or more are missing, so missing Foo and
        // Bar gives "requires Foo etc".
        var errorMessage = constructorsRejected.CountIs(1)
          ? string.Format("The component {0} constructor requires {1}{2}, which we do not have.", myType.Name, constructorsRejected.Single().Second.First().Name, constructorsRejected.Single().Second.HasAtLeast(2) ? " etc" : "")
          : string.Format("The component {0} constructors cannot be satisifed by injection.", myType.Name);
        var ex = new InvalidOperationException(errorMessage);
        AddRejectedConstructorsData(ex, constructorsRejected);

        throw ex;
      }

      if (satisifedConstructorsList.Count > 1)
      {
        var ex = new InvalidOperationException(string.Format("The component {0} constructors are ambiguous: more than one is satisifed by injection.", myType.Name)
        );
        AddRejectedConstructorsData(ex, constructorsRejected);
        throw ex;
      }

      // Dispose below reaches the instance only through IDisposable, so a public parameterless
      // Dispose on a non-IDisposable type would never run. Such a type gets a logged error
      // instead.
      if (!typeof(IDisposable).IsAssignableFrom(myType))
      {
        var disposeMethod = myType.GetMethod("Dispose", BindingFlags.Instance | BindingFlags.Public);
        if (disposeMethod != null && disposeMethod.GetParameters().Length == 0)
        {
          Logger.LogError("Parameterless Dispose method in {0} will not be called unless component implements IDisposable", myType.Name);
        }
      }

      // Exactly one satisfied constructor remains at this point.
      myConstructor = satisifedConstructorsList[0].First;
      myConstructorArguments = satisifedConstructorsList[0].Second;
    }

    void CreateInstanceImpl()
    {
      // Calling this before Resolve marks the component Corrupted, so later reads of Instance
      // return null.
      if (myConstructorArguments == null)
      {
        myState = ComponentState.Corrupted;
        throw new InvalidOperationException(string.Format("The component {0} doesn't have arguments resolved.", myType.Name));
      }
      if (myConstructor == null)
      {
        myState = ComponentState.Corrupted;
        throw new InvalidOperationException(string.Format("The component {0} doesn't have constructor resolved.", myType.Name));
      }

      // The state is set before argument instances are read. A dependency cycle that reaches back
      // to this descriptor then hits the Initializing case in CreateInstanceChecked instead of
      // recursing.
      myState = ComponentState.Initializing;
      try
      {
        var args = new object[myConstructorArguments.Count];
        for (int i = 0; i < myConstructorArguments.Count; i++)
        {
          var argDescriptor = myConstructorArguments[i];
          if (argDescriptor != null)
          {
            // Reading an argument's Instance may build other components first.
            var arg = argDescriptor.Instance;
            if (arg == null)
            {
              throw new InvalidOperationException(string.Format("The component's {0} argument #{2} {1} is corrupted.", myType.Name, argDescriptor, i));
            }
            args[i] = arg;
          }
          else
          {
            args[i] = null;
          }

          // Disposable local descriptors are tracked so they are disposed together with this
          // component. This happens before the constructor runs, so the catch block can release
          // them if construction fails.
          var localDescriptor = argDescriptor as ILocalObjectDescriptor;
          if (localDescriptor != null)
          {
            var disposable = localDescriptor as IDisposable;
            if (disposable != null)
            {
              if (myLocalDisposables == null)
                myLocalDisposables = new List<IDisposable>();
              myLocalDisposables.Add(disposable);
            }
          }
        }

        // With no arguments the chosen constructor is the parameterless one, and
        // Activator.CreateInstance builds the type through it.
        object inst = args.Length == 0
          ? Activator.CreateInstance(myType)
          : myConstructor.Invoke(args);

        myInstance = inst;
        myState = ComponentState.Initialized;
      }
      catch
      {
        // A failure anywhere disposes the local disposables gathered so far and marks the
        // component Corrupted, so it is never rebuilt.
        if (myLocalDisposables != null)
        {
          foreach (var disposable in myLocalDisposables)
            disposable.Dispose();

          myLocalDisposables = null;
        }
        myState = ComponentState.Corrupted;
        throw;
      }
    }

    void CreateInstance()
    {
      // Only a ComponentContainer gets the access check and dependency tracking around
      // construction. Any other container type goes straight to construction.
      var componentContainer = myContainer as ComponentContainer;
      if (componentContainer != null)
      {
        componentContainer.AssertAccess();
        using (componentContainer.TrackDynamicDependencies(this))
        {
          CreateInstanceImpl();
        }
      }
      else
      {
        CreateInstanceImpl();
      }
    }

    void CreateInstanceChecked(OnError onError)
    {
      // Only the Null state leads to construction. Every other state produces an exception that is
      // handed to onError.
      switch (myState)
      {
        case ComponentState.Null:
          CreateInstance();
          break;

        case ComponentState.Initializing:
          var initEx = new InvalidOperationException(string.Format("Could not create the component {0} because it is being initialized. Do we have undetected circular dependency?", this));
          onError.Handle(initEx);
          break;

        case ComponentState.Initialized:
          var invalidEx = new InvalidOperationException(string.Format("Could not get the component {0}. {1}", this, "Instance is null in Initialized state"));
          onError.Handle(invalidEx);
          break;

        case ComponentState.Corrupted:
          var corruptedEx = new InvalidOperationException(string.Format("Could not get the component {0} because it is corrupted", this));
          onError.Handle(corruptedEx);
          break;

        case ComponentState.Disposing:
          var disposingEx = new InvalidOperationException(string.Format("Could not get the component {0} because it is being disposed", this));
          onError.Handle(disposingEx);
          break;

        case ComponentState.Disposed:
          var disposedEx = new InvalidOperationException(string.Format("Could not get the component {0} because it is already disposed", this));
          onError.Handle(disposedEx);
          break;

        default:
          throw new InvalidOperationException(string.Format("Unknown component state {0}", State));
      }
    }

    static void AddRejectedConstructorsData(Exception ex, IEnumerable<Pair<ConstructorInfo, List<Type>>> constructorsRejected)
    {
    }

    /// <summary>
    /// Disposes an instance. The related container information not changed.
    /// </summary>
    public void Dispose()
    {
      // The instance is captured before the field is cleared, and the state is set to Disposing. A
      // read of Instance during disposal therefore reaches the Disposing case rather than building
      // a new instance.
      var disposable = myInstance as IDisposable;
      myState = ComponentState.Disposing;
      myInstance = null;
      try
      {
        if (disposable != null)
          disposable.Dispose();

        if (myLocalDisposables != null)
        {
          foreach (var disposable1 in myLocalDisposables)
            disposable1.Dispose();

          myLocalDisposables = null;
        }
      }
      catch
      {
        // A failed disposal leaves the component Corrupted, so Instance returns null afterwards.
        myState = ComponentState.Corrupted;
        throw;
      }
      myState = ComponentState.Disposed;
    }

    /// <summary>
    /// Used in the exception messages above, which is why they show the current state.
    /// </summary>
    public override string ToString()
    {
      return string.Format("TypeComponent {{ {0}, State: {1} }}", myType.Name, State);
    }
  }
}
