/*
 * A dependency-injection container that registers component descriptors under lifetimes, maps them
 * by interface type, resolves and instantiates them, and disposes each registered batch in
 * dependency order when its lifetime ends. Inject and ChainTo configure it, and Compose moves the
 * state from Null to Initialized and resolves everything registered so far; later registrations
 * are resolved immediately. Resolve tries, in order, a single registered component,
 * IEnumerable<T>, IViewable<T>, Lifetime, the container itself, Lazy<T> and then chained
 * containers; ResolveDynamic skips the Lifetime and container steps. View callbacks fire for
 * existing and future descriptors of a type. CatalogueComponentContainer filters and selects parts
 * from catalogues, binds them and sends them through the same registration path.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

using JetBrains.Application.Parts;
using JetBrains.Metadata.Reader.API;
using JetBrains.Threading;
using Logger = JetBrains.Util.Logger;
using Lazy = JetBrains.Util.Lazy.Lazy;

namespace JetBrains.Application.Components {
  public class ComponentContainer : IComponentContainer {
    /// <summary>
    /// Each registered descriptor with the lifetime of the registration that added it. View
    /// intersects this lifetime with the viewer's lifetime, and entries are removed when the
    /// registration lifetime terminates.
    /// </summary>
    private readonly Dictionary<IComponentDescriptor, Lifetime> myDescriptors;
    private readonly ComponentInterfaceMap myInterfaceMap;
    private readonly ComponentDependencyMap myDependencyMap;

    /// <summary>
    /// Viewer callbacks keyed by the type they watch, each paired with the viewer's lifetime.
    /// NotifyViewers looks them up by the interface types of newly registered descriptors.
    /// </summary>
    private readonly OneToListMap<Type, Pair<Lifetime, Action<Lifetime, IComponentDescriptor>>> myViewers =
      new OneToListMap<Type, Pair<Lifetime, Action<Lifetime, IComponentDescriptor>>>();

    /// <summary>
    /// Containers consulted last during resolution and also handed to enumerable and viewable
    /// descriptors. Only ChainTo adds to this list, and only before Compose.
    /// </summary>
    private readonly List<IComponentContainer> myChainedContainers = new List<IComponentContainer>();

    private readonly string myId;
    private readonly Lifetime myLifetime;
    /// <summary>
    /// Captured from the thread that constructs the container. AssertAccess checks later calls
    /// against this dispatcher.
    /// </summary>
    private readonly JetDispatcher myDispatcher = JetDispatcher.CurrentDispatcher;

    /// <summary>
    /// Starts as Null. Compose sets Initialized, and the lifetime actions it registers set
    /// Disposing and Disposed when the container lifetime terminates.
    /// </summary>
    private ComponentContainerState myState;

    /// <summary>
    /// Cache of IEnumerable&lt;T&gt; descriptors keyed by the requested type. It is replaced by a
    /// new dictionary rather than mutated, so a reader holding the old instance never sees it
    /// change.
    /// </summary>
    private Dictionary<Type, IObjectDescriptor> myEnumerables = new Dictionary<Type, IObjectDescriptor>();

    /// <summary>
    /// Only lifetime is null-checked. The id is stored as given and is used in ToString, in error
    /// messages and as the prefix of per-component lifetime names.
    /// </summary>
    public ComponentContainer([NotNull] Lifetime lifetime, [NotNull] string id) {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      
      myId = id;
      myLifetime = lifetime;

      myDescriptors = new Dictionary<IComponentDescriptor, Lifetime>();
      myInterfaceMap = new ComponentInterfaceMap();
      myDependencyMap = new ComponentDependencyMap(this, myInterfaceMap);
    }

    protected string Id { get { return myId; } }
    protected ComponentContainerState State { get { return myState; } }

    /// <summary>
    /// Calls the viewer right away for every descriptor already mapped under T, passing a lifetime
    /// that ends when either that descriptor's registration or the viewer's lifetime ends. It then
    /// stores the viewer under its lifetime so that NotifyViewers reaches it for later
    /// registrations.
    /// </summary>
    internal void View<T>(Lifetime lifetime, Action<Lifetime, IComponentDescriptor> viewer) {
      ComponentInterfaceMapEntry descriptors;
      if (myInterfaceMap.TryGetValue(typeof(T), out descriptors)) {
        foreach (IComponentDescriptor descriptor in descriptors) {
          viewer(
            Lifetimes.CreateIntersection(myDescriptors[descriptor], lifetime), 
            descriptor);
        }
      }

      myViewers.Add(lifetime, typeof(T), Pair.Of(lifetime, viewer));
    }

    /// <summary>
    /// For each type that a registration newly mapped, invokes every viewer of that type once per
    /// new descriptor, using the intersection of the registration and viewer lifetimes. Example:
    /// two new IFoo descriptors and three IFoo viewers give six calls.
    /// </summary>
    private void NotifyViewers(
      Lifetime lifetime, OneToListMap<Type, IComponentDescriptor> typeMap) {
      foreach (KeyValuePair<Type, IList<IComponentDescriptor>> pair in typeMap) {
        OneToListMap<Type, Pair<Lifetime, Action<Lifetime, IComponentDescriptor>>>.ValueCollection actions =
          myViewers[pair.Key];

        foreach (var actionPair in actions) {
          foreach (IComponentDescriptor descriptor in pair.Value) {
            actionPair.Second.Invoke(
              Lifetimes.CreateIntersection(lifetime, actionPair.First), 
              descriptor);
          }
        }
      }
    }

    /// <summary>
    /// Adds one batch of descriptors under a single lifetime in this order: record the lifetimes,
    /// schedule their removal, map the interfaces, resolve if already composed, notify viewers,
    /// then schedule disposal. Before Compose (state Null) the descriptors are only recorded, and
    /// Compose resolves them all at once.
    /// </summary>
    protected void RegisterDescriptors(Lifetime lifetime, IList<IComponentDescriptor> descriptors) {
      AssertAccess();

      // Dictionary.Add throws ArgumentException if the same descriptor instance is registered
      // twice.
      foreach (IComponentDescriptor descriptor in descriptors)
        myDescriptors.Add(descriptor, lifetime);
      
      lifetime.AddAction(() => {
        foreach (IComponentDescriptor descriptor in descriptors)
          myDescriptors.Remove(descriptor);
      }); 

      // Holds the types each descriptor was mapped under. It is used both to notify viewers and to
      // remove exactly these entries on termination.
      OneToListMap<Type, IComponentDescriptor> interfaceMap =
        myInterfaceMap.AddDescriptors(descriptors);

      // After Compose, a late registration, such as parts from a catalogue added later, is
      // resolved and instantiated right away.
      if (myState != ComponentContainerState.Null)
        ResolveDescriptors(descriptors);

      NotifyViewers(lifetime, interfaceMap);

      // When the batch lifetime ends, its components are disposed in dependency order first, and
      // only then are their dependency records and interface mappings removed.
      lifetime.AddAction(() => {
        AssertAccess();
        
        foreach (IComponentDescriptor descriptor in
          EnumerateDescriptorsInDisposeOrder(descriptors))
          DisposeDescriptor(descriptor);
        
        myDependencyMap.RemoveDependencies(descriptors);
        myInterfaceMap.RemoveDescriptors(interfaceMap);
      }); 
    }

    /// <summary>
    /// Topologically sorts the batch. For each descriptor, the edges point to the members of the
    /// same batch that are mapped under a type it depends on. Descriptors outside the batch are
    /// filtered out, so only dependencies within one registration affect the order.
    /// </summary>
    private IEnumerable<IComponentDescriptor> EnumerateDescriptorsInDisposeOrder(
      IList<IComponentDescriptor> descriptors) {

      // A set gives constant-time membership checks when restricting dependency descriptors to
      // this batch.
      JetHashSet<IComponentDescriptor> descriptorSet =
        new JetHashSet<IComponentDescriptor>(descriptors);
      
      return descriptors.SparseTopoSort(descriptor => {
        List<IComponentDescriptor> depList = new List<IComponentDescriptor>();
        ComponentInterfaceMapEntry tmpEntry;
        foreach (Type depType in myDependencyMap.GetDependencies(descriptor))
          if (myInterfaceMap.TryGetValue(depType, out tmpEntry))
            foreach (IComponentDescriptor depCompDescr in tmpEntry)
              if (descriptorSet.Contains(depCompDescr))
                depList.Add(depCompDescr);

        return depList;
      });
    }

    /// <summary>
    /// Runs two passes: first Resolve on every descriptor, then a read of Instance on every
    /// descriptor so that each component gets created. A failure in either pass is wrapped in an
    /// InvalidOperationException naming the component and then logged. The loop continues, so one
    /// broken component does not block the others.
    /// </summary>
    private void ResolveDescriptors(IEnumerable<IComponentDescriptor> descriptors) {

      // first resolve-only references
      var processedDescriptors = descriptors.ToList();

      foreach (IComponentDescriptor initializable in processedDescriptors)
        try {
          initializable.Resolve();
        } catch (Exception ex) {
          var thisEx = new InvalidOperationException(
            string.Format(
              "Initial resolution of the component {0} has failed.", 
              initializable), 
            ex);
          Logger.LogException(thisEx);
        }

      foreach (IComponentDescriptor initializable in processedDescriptors) {
        try {
          // Reading Instance forces creation; the value itself is discarded.
          var dummy = initializable.Instance;
        } catch (Exception ex) {
          var thisEx = new InvalidOperationException(
            string.Format(
              "Initial instantiation of the component {0} has failed.",
              initializable),
            ex);
          Logger.LogException(thisEx);
        }
      }
    }

    /// <summary>
    /// Only an Initialized descriptor is disposed, and only if it implements IDisposable;
    /// exceptions from Dispose are logged. The Initializing, Disposing and Disposed states are
    /// logged as errors without throwing, Corrupted and Null are skipped silently, and any other
    /// state value throws.
    /// </summary>
    private void DisposeDescriptor(IComponentDescriptor descriptor) {
      switch (descriptor.State) {
        case ComponentState.Initialized: {
          try {
            IDisposable disposable = descriptor as IDisposable;
            if (disposable != null)
              disposable.Dispose();
          } catch (Exception ex) {
            Logger.LogException(
              string.Format("Could not dispose of the component {0}.", descriptor), ex);
          }

          break;
        }

        case ComponentState.Initializing: {
          var ex = new InvalidOperationException(
            "The component is being initialized and cannot be disposed.");
          Logger.LogException(ex);
          break;
        }

        case ComponentState.Disposing: {
          var ex = new InvalidOperationException("The component is already in disposing state.");
          Logger.LogException(ex);
          break;
        }

        case ComponentState.Disposed: {
          var ex = new InvalidOperationException("The component has already been destroyed.");
          Logger.LogException(ex);
          break;
        }

        case ComponentState.Corrupted:
        case ComponentState.Null: {
          break;
        }

        default: {
          throw new InvalidOperationException(
            string.Format("Unknown state {0}", descriptor.State));
        }
      }
    }

    /// <summary>
    /// Checks the calling thread against the dispatcher captured at construction.
    /// </summary>
    internal void AssertAccess() {
      myDispatcher.AssertAccess();
    }

    /// <summary>
    /// Allowed only while the state is Null, that is, before Compose. Returns this so calls can be
    /// chained fluently.
    /// </summary>
    public ComponentContainer ChainTo(IComponentContainer container) {
      if (myState != ComponentContainerState.Null) {
        var exception = new InvalidOperationException(
          string.Format("Cannot chain to other containers in {0} state", myState));
        throw exception;
      }

      myChainedContainers.Add(container);
      return this;
    }

    /// <summary>
    /// Registers a descriptor for T under the container lifetime. Only the Disposed state is
    /// rejected, so injecting after Compose is allowed, and RegisterDescriptors then resolves the
    /// new component immediately.
    /// </summary>
    public ComponentContainer Inject<T>() {
      if (myState == ComponentContainerState.Disposed) {
        var exception = new InvalidOperationException(
          string.Format("Cannot inject more instances in {0} state", myState));
        throw exception;
      }
        

      RegisterDescriptors(myLifetime, new TypeComponentDescriptor[] { new TypeComponentDescriptor(this, typeof(T)) });
      return this;
    }

    public ComponentContainer Inject([NotNull] Type type) {
      if (type == null)
        throw new ArgumentNullException("type");

      if (myState == ComponentContainerState.Disposed) {
        var exception = new InvalidOperationException(
          string.Format("Cannot inject more instances in {0} state", myState));
        throw exception;
      }

      RegisterDescriptors(myLifetime, new TypeComponentDescriptor[] { new TypeComponentDescriptor(this, type) });
      return this;
    }

    /// <summary>
    /// The state check happens before the null check. The existing instance is wrapped as an
    /// ObjectComponentDescriptor rather than constructed.
    /// </summary>
    public ComponentContainer Inject([NotNull] object instance) {
      if (myState == ComponentContainerState.Disposed) {
        var exception = new InvalidOperationException(
          string.Format("Cannot inject more instances in {0} state", myState));
        throw exception;
      }

      if (instance == null)
        throw new ArgumentNullException("instance");
      
      RegisterDescriptors(myLifetime, new ObjectComponentDescriptor[] {new ObjectComponentDescriptor(instance)});
      return this;
    }

    /// <summary>
    /// Compose calls this hook before its state check, while the state is still Null, so
    /// registrations made here are resolved together with the rest. The default does nothing.
    /// </summary>
    protected virtual void InjectCustom(Lifetime lifetime) {}

    /// <summary>
    /// Registrations made before this call are only recorded. Compose runs InjectCustom, rejects a
    /// container that is not in the Null state, sets Initialized and then resolves and instantiates
    /// every descriptor registered so far.
    /// </summary>
    public ComponentContainer Compose() {
      InjectCustom(myLifetime);

      if (myState != ComponentContainerState.Null) {
        var exception = new InvalidOperationException(
          string.Format("Container {0} was already composed.", myId));
        throw exception;
      }
      myState = ComponentContainerState.Initialized;
      // Makes the state end at Disposed when the container lifetime terminates.
      myLifetime.AddAction(() => myState = ComponentContainerState.Disposed);

      ResolveDescriptors(myDescriptors.Keys);

      // On termination, throws unless the container is Initialized, and otherwise marks it
      // Disposing.
      myLifetime.AddAction(() => {
        if (myState != ComponentContainerState.Initialized) {
          var exception = new InvalidOperationException(
            string.Format("Component container cannot be disposed in the {0} state.", myState));
          throw exception;
        }
        myState = ComponentContainerState.Disposing;
      });

      return this;
    }

    protected void AddExceptionData(Exception ex) {
    }

    /// <summary>
    /// Produces, for example, "'Shell' (JetBrains.Application.Components.ComponentContainer)",
    /// since base.ToString returns the type's full name.
    /// </summary>
    public override string ToString() {
      return string.Format("'{0}' ({1})", myId, base.ToString());
    }

    #region Dynamic dependencies

    /// <summary>
    /// ResolveDynamic later asks the same dependency map for the current dynamic dependee via
    /// TryGetDynamicDependee.
    /// </summary>
    public IDisposable TrackDynamicDependencies(IComponentDescriptor componentDescriptor) {
      return myDependencyMap.TrackDynamicDependencies(componentDescriptor);
    }

    #endregion

    #region Descriptors support

    /// <summary>
    /// Same chain as ResolveImpl without the Lifetime and container steps. Those steps require a
    /// non-null dependee (their descriptor constructors throw on null), whereas the dependee here
    /// may be null.
    /// </summary>
    private IObjectDescriptor ResolveDynamicImpl(System.Type type, IComponentDescriptor dependee) {
      return
        TryGetComponentDescriptor(type, dependee) ??
        TryGetEnumerableDescriptor(type, dependee) ??
        TryGetViewableDescriptor(type, dependee) ??

        TryCreateLazyDescriptor(type, dependee) ??
        TryGetChainedComponentDescriptor(type, dependee);
    }

    /// <summary>
    /// The first non-null result wins. Example: a request for Lazy&lt;IFoo&gt; gets null from the
    /// component step (unless the custom hook supplies it), null from the enumerable, viewable,
    /// Lifetime and container steps, and is then handled by the Lazy step.
    /// </summary>
    private IObjectDescriptor ResolveImpl(System.Type type, IComponentDescriptor dependee) {
      return
        TryGetComponentDescriptor(type, dependee) ??
        TryGetEnumerableDescriptor(type, dependee) ??
        TryGetViewableDescriptor(type, dependee) ??

        TryCreateLifetimeDescriptor(type, dependee) ??
        TryCreateContainerDescriptor(type, dependee) ??
        TryCreateLazyDescriptor(type, dependee) ??
        TryGetChainedComponentDescriptor(type, dependee);
    }

    /// <summary>
    /// Reached from TryGetComponentDescriptor when the interface map yields no descriptor for the
    /// type. Returning null lets the resolution chain continue.
    /// </summary>
    protected virtual IObjectDescriptor TryCreateCustomDescriptor(System.Type type, IComponentDescriptor dependee) {
      return null;
    }

    /// <summary>
    /// The dependee comes from the dependency map and may be null, in which case no dependency is
    /// recorded for the lookup.
    /// </summary>
    public IObjectDescriptor ResolveDynamic(System.Type type) {

      IComponentDescriptor dependee = myDependencyMap.TryGetDynamicDependee();
      IObjectDescriptor result = null;
      
      result = ResolveDynamicImpl(type, dependee);
      return result;
    }

    /// <summary>
    /// A dependee is required here, so the resolved types are recorded as its dependencies and
    /// later drive the dispose order.
    /// </summary>
    public IObjectDescriptor Resolve(System.Type type, IComponentDescriptor dependee) {
      if (dependee == null)
        throw new ArgumentNullException("dependee");
      IObjectDescriptor result = null;

      result = ResolveImpl(type, dependee);
      return result;
    }

    [CanBeNull]
    private IObjectDescriptor TryGetComponentDescriptor(Type type, [CanBeNull] IComponentDescriptor dependee) {
      ComponentInterfaceMapEntry descriptorsForType;
      if (myInterfaceMap.TryGetValue(type, out descriptorsForType)) {
        IComponentDescriptor component;
        try {
          component = descriptorsForType.SingleOrDefault();
          if (component != null) {
            if (dependee != null)
              myDependencyMap.AddDependency(dependee, type);
            return component;
          }
        } catch (Exception ex) {
          LogException(ex, type, descriptorsForType);
          IComponentDescriptor firstInstance = descriptorsForType.FirstOrDefault();
          if (firstInstance != null)
            return firstInstance;
        }
      }

      return TryCreateCustomDescriptor(type, dependee);
    }

    private static void LogException(Exception e, Type type, IEnumerable<IComponentDescriptor> descriptors) {
      Logger.LogException(e);
    }

    /// <summary>
    /// Queries each chained container through ResolveDynamic. If two containers return different
    /// descriptors, the conflict is logged and the first one found is returned. The same descriptor
    /// returned by several containers is accepted.
    /// </summary>
    private IObjectDescriptor TryGetChainedComponentDescriptor(Type type, IComponentDescriptor dependee) {
      IObjectDescriptor result = null;
      foreach (var container in myChainedContainers) {
        IObjectDescriptor objectDescriptor = container.ResolveDynamic(type);
        if (objectDescriptor != null) {
          if (result != null && !ReferenceEquals(result, objectDescriptor)) {
            InvalidOperationException exception = new InvalidOperationException(
              string.Format("There are multiple implementations for type {0} in chained containers", type.Name));
            Logger.LogException(exception);
            return result;
          }
          result = objectDescriptor;
        }
      }
      return result;
    }

    /// <summary>
    /// A request for IComponentContainer gets a wrapper bound to the requesting dependee rather
    /// than the container itself.
    /// </summary>
    [CanBeNull]
    private IObjectDescriptor TryCreateContainerDescriptor(
      Type type, [NotNull] IComponentDescriptor dependee) {
      if (type != typeof(IComponentContainer))
        return null;
      
      return new ChainedComponentContainer(this, dependee);
    }

    [CanBeNull]
    private IObjectDescriptor TryCreateLifetimeDescriptor(
      Type type, [NotNull] IComponentDescriptor dependee) {
      if (type != typeof(Lifetime))
        return null;

      return new LifetimeDescriptor(Id, dependee);
    }

    /// <summary>
    /// Forwards lookups to the owning container, substituting the captured dependee in Resolve, and
    /// appends context to any InvalidOperationException message. Its Instance is the wrapper
    /// itself, so this wrapper is what gets injected.
    /// </summary>
    protected class ChainedComponentContainer : ILocalObjectDescriptor, IComponentContainer {
      private readonly ComponentContainer myComponentContainer;
      private readonly IComponentDescriptor myDependee;

      public ChainedComponentContainer(
        ComponentContainer componentContainer, [NotNull] IComponentDescriptor dependee) {

        if (dependee == null)
          throw new ArgumentNullException("dependee");
        
        myComponentContainer = componentContainer;
        myDependee = dependee;
      }

      public IObjectDescriptor ResolveDynamic(System.Type type) {
        try {
          return myComponentContainer.ResolveDynamic(type);
        } catch (InvalidOperationException ex) {
          throw new InvalidOperationException(
            string.Format(
              "{0} -- via dynamic query", ex.Message),
            ex);
        }
      }

      /// <summary>
      /// The dependee argument appears only in the error message; the lookup uses myDependee.
      /// </summary>
      public IObjectDescriptor Resolve(System.Type type, IComponentDescriptor dependee) {
        try {
          return myComponentContainer.Resolve(type, myDependee);
        } catch (InvalidOperationException ex) {
          throw new InvalidOperationException(
            string.Format(
              "{0} -- for {1}", ex.Message, dependee),
            ex);
        }
      }

      public object Instance {
        get { return this; }
      }

      public override string ToString() {
        return string.Format("Chain to {0} via {1}", myComponentContainer, myDependee);
      }
    }

    /// <summary>
    /// Gives each dependee its own lifetime named "&lt;container id&gt;.&lt;dependee&gt;", for
    /// example "Shell.Foo". The lifetime is defined under EternalLifetime.Instance on the first
    /// read of Instance and terminated on Dispose; calling Dispose before any read does nothing.
    /// </summary>
    private class LifetimeDescriptor : ILocalObjectDescriptor, IDisposable {
      private readonly string myID;
      private LifetimeDefinition myLifetimeDefinition;

      public LifetimeDescriptor(
        [NotNull] string id, [NotNull] IComponentDescriptor dependee) {

        if (id == null)
          throw new ArgumentNullException("id");
        if (dependee == null)
          throw new ArgumentNullException("dependee");
        
        myID = id + "." + dependee;
      }

      public object Instance {
        get {
          return (myLifetimeDefinition ?? (myLifetimeDefinition = Lifetimes.Define(
            EternalLifetime.Instance, myID))).Lifetime;
        }
      }

      public void Dispose() {
        if (myLifetimeDefinition != null)
          myLifetimeDefinition.Terminate();
      }
    }

    /// <summary>
    /// Instance is a Lazy&lt;T&gt; that reads targetDescriptor.Instance and casts it to T on first
    /// access. With a null target, the field stays null and Instance returns null.
    /// </summary>
    public class LazyDescriptor<T> : ILocalObjectDescriptor {
      private readonly JetBrains.Util.Lazy.Lazy<T> myLazy;

      public LazyDescriptor(IObjectDescriptor targetDescriptor) {
        if (targetDescriptor != null)
          myLazy = Lazy.Of(() => (T) targetDescriptor.Instance);
      }

      public object Instance {
        get { return myLazy; }
      }
    }

    public static class LazyDescriptor {
      [CanBeNull]
      public static Type TryExtractTypeUnderLazy([CanBeNull] Type typePossiblyLazy) {
        if (typePossiblyLazy == null)
          return null;

        Type typeDefinition;
        if (!typePossiblyLazy.IsGenericType || (typeDefinition = typePossiblyLazy.GetGenericTypeDefinition()) == null)
          return null;

        // Fast-check:
        if (!typeDefinition.Name.StartsWith("Lazy`", StringComparison.OrdinalIgnoreCase))
          return null;

        // Strict check:
        if (typeDefinition != typeof (JetBrains.Util.Lazy.Lazy<>)) {
          var exception = new InvalidOperationException("Unsupported Lazy type. The component container supports importing Lazy parameters, but only of our own make. For example, System.Lazy`1 type is declared in NetFX 4 and cannot be supported in the core API at the moment. You are trying to use a type with the same name, but of a different origin.");
          Logger.LogException(exception);
          return null;
        }

        // Lazy<> has exactly one type argument.
        return typePossiblyLazy.GetGenericArguments().Single();
      }

      [NotNull]
      public static IObjectDescriptor Create(
        [NotNull] Type typeUnderLazy, [NotNull] IObjectDescriptor descriptorUnderLazy) {

        if (typeUnderLazy == null)
          throw new ArgumentNullException("typeUnderLazy");
        if (descriptorUnderLazy == null)
          throw new ArgumentNullException("descriptorUnderLazy");
        
        Type resultType = typeof (LazyDescriptor<>).MakeGenericType(typeUnderLazy);
        return (IObjectDescriptor) Activator.CreateInstance(resultType, descriptorUnderLazy);
      }
    }

    #region Collections descriptor

    [CanBeNull]
    private IObjectDescriptor TryCreateLazyDescriptor(
      [NotNull] Type type, [CanBeNull] IComponentDescriptor dependee) {

      Type typeUnderLazy = LazyDescriptor.TryExtractTypeUnderLazy(type);
      if (typeUnderLazy == null)
        return null;

      IObjectDescriptor ofTypeUnderLazy =
        TryGetComponentDescriptor(typeUnderLazy, dependee);

      if (ofTypeUnderLazy == null)
        return null;

      return LazyDescriptor.Create(typeUnderLazy, ofTypeUnderLazy);
    }

    [CanBeNull]
    private IObjectDescriptor TryGetEnumerableDescriptor(
      [NotNull] Type type, [CanBeNull] IComponentDescriptor dependee) {

      // Quick checks
      if (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof (IEnumerable<>))
        return null;

      Type elementType = type.GetGenericArguments().Single();
      // The dependency on the element type is recorded for every caller, also when the enumerable
      // descriptor for the type already exists, e.g. created by another dependee.
      if (dependee != null)
        myDependencyMap.AddDependency(dependee, elementType);

      IObjectDescriptor enumerableDescriptor;
      if (myEnumerables.TryGetValue(type, out enumerableDescriptor))
        return enumerableDescriptor;

      Type descriptorType = typeof (EnumerableComponentDescriptor<>).
        MakeGenericType(elementType);

      IObjectDescriptor result = (IObjectDescriptor) Activator.CreateInstance(
        descriptorType, myInterfaceMap, dependee, myChainedContainers);

      // make it threadsafe:
      Dictionary<Type, IObjectDescriptor> newEnumerable =
        new Dictionary<Type, IObjectDescriptor>(myEnumerables);
      // Rechecks the copy: if another caller stored this type in the meantime, its descriptor is
      // returned and the one just built is dropped.
      if (newEnumerable.TryGetValue(type, out enumerableDescriptor))
        return enumerableDescriptor;
      newEnumerable.Add(type, result);
      // The swap publishes a fully built dictionary in one reference assignment.
      myEnumerables = newEnumerable;

      return result;
    }

    [CanBeNull]
    private IObjectDescriptor TryGetViewableDescriptor(
      [NotNull] Type type, [CanBeNull] IComponentDescriptor dependee) {

      // Quick checks
      if (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof (IViewable<>))
        return null;

      Type targetType = type.GetGenericArguments().Single();
      if (dependee != null)
        myDependencyMap.AddDependency(dependee, targetType);

      Type descriptorType = typeof (ViewableComponentDescriptor<>).
        MakeGenericType(targetType);

      return (IObjectDescriptor) Activator.CreateInstance(
        descriptorType, this, myChainedContainers);
    }

    #endregion

    #endregion
  }
  
  /// <summary>
  /// Fills the container from a parts catalogue set. At construction the set itself is injected; at
  /// Compose the catalogue parts are filtered by the intersection of the added filters, passed
  /// through the selector, bound to types and registered.
  /// </summary>
  public class CatalogueComponentContainer : ComponentContainer {

    private readonly IPartsCatalogueSet myCatalogueSet;
    private readonly IPartsSelector mySelector;
    private readonly IPartsCatalogueFilter myPartsFilter;
    private readonly List<IPartsCatalogueFilter> myFilters = new List<IPartsCatalogueFilter>();

    public CatalogueComponentContainer(
      [NotNull] Lifetime lifetime, [NotNull] string id, [NotNull] IPartsCatalogueSet catalogueSet) : 
      this(lifetime, id, catalogueSet, PartsSelector.Default) {}

    public CatalogueComponentContainer(
      [NotNull] Lifetime lifetime, [NotNull] string id,
      [NotNull] IPartsCatalogueSet catalogueSet,
      [NotNull] IPartsSelector selector) : base(lifetime, id) {

      if (catalogueSet == null)
        throw new ArgumentNullException("catalogueSet");
      if (selector == null)
        throw new ArgumentNullException("selector");
      myCatalogueSet = catalogueSet;
      mySelector = selector;

      // Every part is read through this filter, built over myFilters.
      myPartsFilter = new CatalogueIntersectFilter(myFilters);

      // The state is still Null, so this registration is only recorded and gets resolved at
      // Compose under the container lifetime.
      Inject(catalogueSet);
    }

    /// <summary>
    /// Allowed only before Compose. Returns this so calls can be chained fluently.
    /// </summary>
    public CatalogueComponentContainer Filter([NotNull] IPartsCatalogueFilter filter) {
      if (filter == null)
        throw new ArgumentNullException("filter");
      if (State != ComponentContainerState.Null) {
        var exception = new InvalidOperationException(
          string.Format("Cannot add more filters in {0} state", State));
        throw exception;
      }

      myFilters.Add(filter);
      return this;
    }

    /// <summary>
    /// A viewer on the live catalogue collection attaches each catalogue's parts under that
    /// catalogue's lifetime. While the state is still Null, only unmarked catalogues go this way.
    /// After Compose, every catalogue seen goes this way regardless of its mark. Marked catalogues
    /// are instead attached together as one batch under the container lifetime. Example at Compose:
    /// unmarked B goes through the viewer, marked A through the batch.
    /// </summary>
    protected override void InjectCustom(Lifetime lifetime) {

      myCatalogueSet.Catalogues.View(lifetime, delegate(Lifetime catalogLifetime, IPartsCatalogue catalogue) {
        if (State != ComponentContainerState.Null || !SingleAndNotLiveComposition(catalogue))
          AttachParts(catalogLifetime, mySelector.SelectParts(myPartsFilter.GetParts(catalogue)));
      });

      AttachParts(lifetime, mySelector.SelectParts(
        myCatalogueSet.Catalogues.ToLiveEnumerable(lifetime).
        Where(SingleAndNotLiveComposition).
        SelectMany(catalogue => myPartsFilter.GetParts(catalogue))));
    }

    /// <summary>
    /// True only when the catalogue implements IUserDataHolder and has non-null data under the key.
    /// </summary>
    private bool SingleAndNotLiveComposition(IPartsCatalogue catalogue) {
      IUserDataHolder userData = catalogue as IUserDataHolder;
      if (userData == null)
        return false;
      return userData.GetData(PartsCatalogueMetadataKeys.SingleAndNotLiveComposition) != null;
    }

    /// <summary>
    /// An empty parts list returns before the state check. Each part is bound to a type; a part
    /// whose Bind or descriptor construction throws is logged and skipped. The rest are registered
    /// as one batch under the given lifetime, so their disposal order is computed together.
    /// </summary>
    private void AttachParts(
      [NotNull] Lifetime lifetime, [NotNull] IEnumerable<PartCatalogueType> parts) {

      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (parts == null)
        throw new ArgumentNullException("parts");
      
      // Materialized once because the sequence may be a deferred LINQ query over catalogues and is
      // both counted and iterated.
      List<PartCatalogueType> typeList = parts.ToList();
      if (typeList.Count == 0)
        return;

      if (State == ComponentContainerState.Disposed) {
        var exception = new InvalidOperationException(
          string.Format(
            "The component container {1} cannot add parts because it is currently in the {0} state.",
            State, Id));
        throw exception;
      }

      List<IComponentDescriptor> descriptors = typeList.
        SelectNotNull(part => {
          try {
            return new TypeComponentDescriptor(this, part.Bind()) as IComponentDescriptor;
          } catch (Exception e) {
            Logger.LogException(e);
            return null;
          }
        }).
        ToList();

      RegisterDescriptors(lifetime, descriptors);
    }
  }

  /// <summary>
  /// Adds CatalogueAttributeFilter&lt;TAttribute&gt; during construction, while the state is still
  /// Null, so it always takes part in the filter intersection.
  /// </summary>
  public class CatalogueComponentContainer<TAttribute> : CatalogueComponentContainer 
    where TAttribute : PartAttribute {

    public CatalogueComponentContainer(
      [NotNull] Lifetime lifetime, [NotNull] string id, [NotNull] IPartsCatalogueSet catalogueSet) :
      this(lifetime, id, catalogueSet, PartsSelector.Default) {}

    public CatalogueComponentContainer(
      [NotNull] Lifetime lifetime, 
      [NotNull] string id,
      [NotNull] IPartsCatalogueSet catalogueSet,
      [NotNull] IPartsSelector selector)
      : base(lifetime, id, catalogueSet, selector) {
      Filter(new CatalogueAttributeFilter<TAttribute>());
    }
  }
}
