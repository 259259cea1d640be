/*
 * Maintains a directed dependency graph of change providers and spreads a change from one provider
 * to everything downstream of it. Each edge is stored twice, in the incoming and outgoing weak
 * collections of its two nodes, and a node must be in both maps before it can fire or take edges.
 * OnProviderChanged computes an order of reachable dependents that respects their prerequisites,
 * caches it per initiating provider, runs each dependent against a shared ChangeMap and then
 * raises Changed. While a dispatch is running, registration and dependency edits are queued and
 * run when it finishes, so the graph and the cache stay fixed during propagation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.Application.Changes
{
  [ShellComponent]
  public sealed class ChangeManagerImpl : ChangeManager, IDependencyGraph, IDisposable
  {
    /// <summary>
    /// Incremented in the inner finally of OnProviderChanged, so it counts every dispatch that
    /// passed the registration checks, whether it succeeded or threw.
    /// </summary>
    private long myEventCounter;
    /// <summary>
    /// True only while OnProviderChanged is inside its dispatch block. The public mutators check it
    /// to decide between running now and queuing through ExecuteAfterChange.
    /// </summary>
    private bool myIsDispatchingEvent;
    /// <summary>
    /// Keeps ExecutePendingActions from re-entering itself when a pending action triggers another
    /// dispatch.
    /// </summary>
    private bool myIsExecutingPendingActions;
    private readonly IThreading myThreading;
    /// <summary>
    /// Maps each provider to the providers it depends upon. Every add, remove and unregister
    /// updates it together with the outgoing map.
    /// </summary>
    private readonly WeakToStrongDictionary<IChangeProvider, WeakCollection<IChangeProvider>> myNodeToIncomingNodesMap = new WeakToStrongDictionary<IChangeProvider, WeakCollection<IChangeProvider>>();
    /// <summary>
    /// Maps each provider to the providers that depend on it. Its key order also defines the
    /// indices that Dump prints.
    /// </summary>
    private readonly WeakToStrongDictionary<IChangeProvider, WeakCollection<IChangeProvider>> myNodeToOutgoingNodesMap = new WeakToStrongDictionary<IChangeProvider, WeakCollection<IChangeProvider>>();
    /// <summary>
    /// Holds actions queued by ExecuteAfterChange during a dispatch; they are drained first-in,
    /// first-out once the dispatch ends.
    /// </summary>
    private readonly Queue<Action> myActionsToExecuteAfterChange = new Queue<Action>();
    /// <summary>
    /// Reassigned under the lock on each subscribe or unsubscribe. The dispatch loop reads the
    /// field once when its foreach starts, so later subscriptions do not affect a loop already
    /// running.
    /// </summary>
    private ChangedEventHandler[] myChangedEventHandlers = EmptyArray<ChangedEventHandler>.Instance;
    /// <summary>
    /// For each provider that has fired, holds the ordered list of dependents to execute. It is
    /// cleared by every registration, unregistration and edge change, since any of these can change
    /// reachability or order.
    /// </summary>
    private readonly WeakToStrongDictionary<IChangeProvider, List<IChangeProvider>> myCachedProviderToAllDependentProviders = new WeakToStrongDictionary<IChangeProvider, List<IChangeProvider>>();

    private static readonly Statistics Statistics = Statistics.Allocate(string.Format("Shell.ChangeManager"));

    public ChangeManagerImpl(IThreading threading)
    {
      myThreading = threading;
    }

    public ICollection<IChangeProvider> GetDependentNodes(IChangeProvider changeProvider)
    {
      // Returns a copied array rather than the live weak collection.
      return GetOutgoingNodesList(changeProvider).ToArray();
    }

    [NotNull]
    private WeakCollection<IChangeProvider> GetOutgoingNodesList(IChangeProvider changeProvider)
    {
      lock (this)
      {
        return myNodeToOutgoingNodesMap[changeProvider];
      }
    }

    public ICollection<IChangeProvider> GetDependsUponNodes(IChangeProvider changeProvider)
    {
      WeakCollection<IChangeProvider> incoming = GetIncomingNodesList(changeProvider);
      return incoming.ToArray();
    }

    [NotNull]
    private WeakCollection<IChangeProvider> GetIncomingNodesList(IChangeProvider changeProvider)
    {
      lock (this)
      {
        return myNodeToIncomingNodesMap[changeProvider];
      }
    }

    /// <summary>
    /// Returns a key not yet in removedNodes whose prerequisites are all in removedNodes, or null
    /// when none qualifies.
    /// </summary>
    private IChangeProvider FindNextNode(JetHashSet<IChangeProvider> removedNodes)
    {
      // Candidates are scanned in the outgoing map's key order, so the first qualifying key in
      // that order is returned.
      foreach (IChangeProvider node in myNodeToOutgoingNodesMap.Keys)
      {
        if (removedNodes.Contains(node))
          continue;
        bool allRemoved = true;
        foreach (IChangeProvider dependsUpon in GetDependsUponNodes(node))
        {
          if (!removedNodes.Contains(dependsUpon))
          {
            allRemoved = false;
            break;
          }
        }
        if (allRemoved)
          return node;
      }
      return null;
    }

    /// <summary>
    /// Returns true when, on some pass, no node has all its prerequisites in removedNodes. Each
    /// node found is added to removedNodes before the next pass.
    /// </summary>
    private bool CheckCycles()
    {
      var removedNodes = new JetHashSet<IChangeProvider>();
      var nodes = new List<IChangeProvider>(myNodeToIncomingNodesMap.Keys);
      // Runs one pass per node and removes one node on each pass, so an acyclic graph finishes
      // every pass. With the single edge A→B, the passes find A and then B, and it returns false.
      // With A→B and B→A, no node has all its prerequisites removed on the first pass, so it
      // returns true.
      for (int i = 0; i < nodes.Count; i++)
      {
        IChangeProvider next = FindNextNode(removedNodes);
        if (next == null)
          return true;
        removedNodes.Add(next);
      }
      return false;
    }

    private static void FindReachableNodes(IDependencyGraph dependencyGraph, IChangeProvider changeProvider, JetHashSet<IChangeProvider> reachable)
    {
      // The visited check keeps the recursion finite on cycles and on shared descendants. The
      // starting provider itself also ends up in reachable.
      if (reachable.Contains(changeProvider))
        return;
      reachable.Add(changeProvider);
      foreach (IChangeProvider dependent in dependencyGraph.GetDependentNodes(changeProvider))
        FindReachableNodes(dependencyGraph, dependent, reachable);
    }

    /// <summary>
    /// Null arguments throw to the caller. Failures inside the try, including the two registration
    /// checks, are caught, wrapped, logged and not rethrown.
    /// </summary>
    public override void OnProviderChanged([NotNull] IChangeProvider changeProvider, [NotNull] object change, [NotNull] ITaskExecutor executor)
    {
      if (changeProvider == null) throw new ArgumentNullException("changeProvider");
      if (change == null) throw new ArgumentNullException("change");
      if (executor == null) throw new ArgumentNullException("executor");

      try
      {
        myThreading.LogAssertGuarded();
        lock (this)
        {
          if (!myNodeToIncomingNodesMap.ContainsKey(changeProvider))
            throw new InvalidOperationException("The change provider is not registered in the Incoming Nodes map.");
          if (!myNodeToOutgoingNodesMap.ContainsKey(changeProvider))
            throw new InvalidOperationException("The change provider is not registered in the Outgoing Nodes map.");

          IDependencyGraph dependencyGraph = this;
          // Set before any provider code runs, so registrations and edge edits made by providers
          // or handlers are deferred until the finally block.
          myIsDispatchingEvent = true;
          try
          {
            var changeMap = new ChangeMap();
            // The initiating provider's change is added to the map first, so dependents can read
            // it from there.
            changeMap.ContributeChange(changeProvider, change);
            List<IChangeProvider> orderedProviders;
            // On a cache hit the reachability and ordering walk is skipped. The list holds only
            // dependents, because the visitor appends ready dependents and never the node it
            // starts from.
            if (!myCachedProviderToAllDependentProviders.TryGetValue(changeProvider, out orderedProviders))
            {
              var reachable = new JetHashSet<IChangeProvider>();
              FindReachableNodes(dependencyGraph, changeProvider, reachable);
              orderedProviders = new List<IChangeProvider>();
              // The constructor does the work: it visits from changeProvider and fills
              // orderedProviders. With edges A→B, A→C, B→D and C→D, firing A adds B and C first; D
              // becomes ready only once C is visited, so the order is B, C, D.
              new MyOrderProvidersHelper(dependencyGraph, changeProvider, reachable, orderedProviders);
              myCachedProviderToAllDependentProviders.Add(changeProvider, orderedProviders);
            }
            // Providers run in that order, and each one sees the changes contributed by those
            // before it.
            InvokeOrderedDependentProviders(executor, orderedProviders, changeMap);

            var args = new ChangeEventArgs(changeMap);
            // Changed2 fires before the array handlers. Each array handler has its own try, so one
            // failing handler does not stop the rest.
            Changed2.Fire(args);
            foreach (ChangedEventHandler handler in myChangedEventHandlers)
            {
              try
              {
                handler(this, args);
              }
              catch (Exception ex)
              {
                Logger.LogException("An exception occurred in change handler.", ex);
              }
            }
          }
          finally
          {
            // Runs whether the dispatch succeeded or threw. The flag is cleared before queued
            // actions run, so any mutator those actions call applies at once instead of queuing
            // again.
            myEventCounter++;
            myIsDispatchingEvent = false;
            ExecutePendingActions();
          }
        }
      }
      catch (Exception ex)
      {
        var wrapped = new InvalidOperationException("Error firing a change with the Change Provider.", ex);
        Logger.LogException(wrapped);
      }
    }

    private static void InvokeOrderedDependentProviders(ITaskExecutor executor, IEnumerable<IChangeProvider> dependentProviders, ChangeMap changeMap)
    {
      // The whole propagation runs as a single non-cancelable task on the supplied executor.
      executor.ExecuteTask("Checking for Changes", TaskCancelable.No, pro =>
      {
        foreach (IChangeProvider provider in dependentProviders)
        {
          try
          {
            object providerChange = null;
            // A provider that throws is logged and treated like one that returned null: it
            // contributes nothing, and the loop moves on to the next provider.
            try
            {
              providerChange = provider.Execute(changeMap);
            }
            catch (Exception ex)
            {
              Logger.LogException(ex);
            }
            if (providerChange == null)
              continue;
            // Contributing under the provider's own key replaces any entry already stored for it.
            changeMap.ContributeChange(provider, providerChange);
          }
          catch (Exception ex)
          {
            Logger.LogException(ex);
          }
        }
      });
    }

    private void ExecutePendingActions()
    {
      // A nested call returns at once, for example when an action fired a change whose finally
      // lands here. The outer loop keeps draining, including actions queued by that nested
      // dispatch.
      if (myIsExecutingPendingActions)
        return;
      myIsExecutingPendingActions = true;
      try
      {
        while (!myActionsToExecuteAfterChange.IsEmpty())
        {
          Action action = myActionsToExecuteAfterChange.Dequeue();
          try
          {
            // Each action has its own try, so a throwing action is logged and the queue keeps
            // draining.
            action();
          }
          catch (Exception ex)
          {
            Logger.LogException("An exception has occurred during pending action execution in the ChangeManager.", ex);
          }
        }
      }
      finally
      {
        myIsExecutingPendingActions = false;
      }
    }

    public override void RegisterChangeProvider(IChangeProvider changeProvider)
    {
      if (changeProvider == null) throw new ArgumentNullException("changeProvider");
      myThreading.LogAssertGuarded();
      // During a dispatch, registration is deferred, so providers registered by a running provider
      // take no part in the current propagation.
      if (myIsDispatchingEvent)
      {
        ExecuteAfterChange(() => DoRegisterChangeProvider(changeProvider));
        return;
      }
      DoRegisterChangeProvider(changeProvider);
    }

    private void DoRegisterChangeProvider(IChangeProvider changeProvider)
    {
      lock (this)
      {
        myNodeToIncomingNodesMap.Sweep();
        myNodeToOutgoingNodesMap.Sweep();
        // Any cached order may now be incomplete, so the whole cache is dropped.
        myCachedProviderToAllDependentProviders.Clear();
        // Registering a provider that is already registered replaces its own two collections with
        // empty ones.
        myNodeToIncomingNodesMap[changeProvider] = new WeakCollection<IChangeProvider>();
        myNodeToOutgoingNodesMap[changeProvider] = new WeakCollection<IChangeProvider>();
      }
    }

    public void CheckCyclicDependency()
    {
      lock (this)
      {
        // Among these methods, only this one turns a detected cycle into an exception; adding an
        // edge does not look for cycles.
        if (CheckCycles())
          throw new CyclicDependencyException(null);
      }
    }

    public override bool IsInChange
    {
      // Reflects the dispatch flag, so callers can tell whether their graph edits will be
      // deferred.
      get { return myIsDispatchingEvent; }
    }

    /// <summary>
    /// The edge runs from source to target: target depends on source and is executed when source
    /// changes. The parameter order flips when the pair is passed to the Do methods and the helper.
    /// </summary>
    public override void AddDependency([NotNull] IChangeProvider target, [NotNull] IChangeProvider source)
    {
      if (target == null) throw new ArgumentNullException("target");
      if (source == null) throw new ArgumentNullException("source");
      myThreading.LogAssertGuarded();
      if (myIsDispatchingEvent)
      {
        ExecuteAfterChange(new AddRemoveDependencyHelper(this, source, target).Add);
        return;
      }
      DoAddDependency(source, target);
    }

    /// <summary>
    /// Both endpoints must already be in both maps. Otherwise the error is logged and no edge is
    /// added, and the caller gets no exception. A deferred add goes through the same checks when it
    /// finally runs.
    /// </summary>
    private void DoAddDependency(IChangeProvider source, IChangeProvider target)
    {
      try
      {
        lock (this)
        {
          if (!myNodeToOutgoingNodesMap.ContainsKey(source))
            throw new InvalidOperationException("The Source is not registered in the Outgoing Map.");
          if (!myNodeToOutgoingNodesMap.ContainsKey(target))
            throw new InvalidOperationException("The Target is not registered in the Outgoing Map.");
          if (!myNodeToIncomingNodesMap.ContainsKey(source))
            throw new InvalidOperationException("The Source is not registered in the Incoming Map.");
          if (!myNodeToIncomingNodesMap.ContainsKey(target))
            throw new InvalidOperationException("The Target is not registered in the Incoming Map.");
          myCachedProviderToAllDependentProviders.Clear();
          GetIncomingNodesList(target).Add(source);
          GetOutgoingNodesList(source).Add(target);
        }
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    public override void RemoveDependency([NotNull] IChangeProvider target, [NotNull] IChangeProvider source)
    {
      if (target == null) throw new ArgumentNullException("target");
      if (source == null) throw new ArgumentNullException("source");
      myThreading.LogAssertGuarded();
      if (myIsDispatchingEvent)
      {
        ExecuteAfterChange(new AddRemoveDependencyHelper(this, source, target).Remove);
        return;
      }
      DoRemoveDependency(source, target);
    }

    /// <summary>
    /// Unlike adding, removing accepts unregistered endpoints: each side is updated only when its
    /// key is present.
    /// </summary>
    private void DoRemoveDependency([NotNull] IChangeProvider source, [NotNull] IChangeProvider target)
    {
      if (source == null) throw new ArgumentNullException("source");
      if (target == null) throw new ArgumentNullException("target");
      lock (this)
      {
        myCachedProviderToAllDependentProviders.Clear();
        if (myNodeToIncomingNodesMap.ContainsKey(target))
          myNodeToIncomingNodesMap[target].Remove(source);
        if (myNodeToOutgoingNodesMap.ContainsKey(source))
          myNodeToOutgoingNodesMap[source].Remove(target);
      }
    }

    /// <summary>
    /// Returns the provider's position in the outgoing map's key order, or -1 when it is absent.
    /// Each lookup is a linear scan, so Dump's cost grows with the square of the node count.
    /// </summary>
    private int GetProviderIndex(IChangeProvider provider)
    {
      int index = 0;
      foreach (IChangeProvider node in myNodeToOutgoingNodesMap.Keys)
      {
        if (node == provider)
          return index;
        index++;
      }
      return -1;
    }

    /// <summary>
    /// Joins the provider indices with commas, for example "2,5" for two outgoing edges, or an
    /// empty string for none.
    /// </summary>
    private string GetProviders(IEnumerable<IChangeProvider> providers)
    {
      var builder = new StringBuilder();
      bool first = true;
      foreach (IChangeProvider provider in providers)
      {
        if (!first)
          builder.Append(",");
        first = false;
        builder.Append(GetProviderIndex(provider));
      }
      return builder.ToString();
    }

    public override void Dump([NotNull] TextWriter to)
    {
      if (to == null) throw new ArgumentNullException("to");
      lock (this)
      {
        foreach (IChangeProvider provider in myNodeToOutgoingNodesMap.Keys)
        {
          WeakCollection<IChangeProvider> outgoing = myNodeToOutgoingNodesMap[provider];
          // Writes one line per node, for example "0 (Namespace.Type) -> 2,5".
          to.WriteLine("{0} ({1}) -> {2}", GetProviderIndex(provider), provider.GetType().FullName, GetProviders(outgoing));
        }
      }
    }

    public long EventCounter
    {
      get { return myEventCounter; }
    }

    public override void UnregisterChangeProvider(IChangeProvider changeProvider)
    {
      if (changeProvider == null) throw new ArgumentNullException("changeProvider");
      myThreading.LogAssertGuarded();
      if (myIsDispatchingEvent)
      {
        ExecuteAfterChange(() => DoUnregisterChangeProvider(changeProvider));
        return;
      }
      DoUnregisterChangeProvider(changeProvider);
    }

    /// <summary>
    /// Removes the node's own entries, then removes it from every other node's edge collections, so
    /// no remaining edge refers to it.
    /// </summary>
    private void DoUnregisterChangeProvider(IChangeProvider changeProvider)
    {
      lock (this)
      {
        myCachedProviderToAllDependentProviders.Clear();
        myNodeToIncomingNodesMap.Remove(changeProvider);
        myNodeToOutgoingNodesMap.Remove(changeProvider);
        foreach (WeakCollection<IChangeProvider> incoming in myNodeToIncomingNodesMap.Values)
          incoming.Remove(changeProvider);
        foreach (WeakCollection<IChangeProvider> outgoing in myNodeToOutgoingNodesMap.Values)
          outgoing.Remove(changeProvider);
      }
    }

    public override event ChangedEventHandler Changed
    {
      add
      {
        lock (this)
        {
          myChangedEventHandlers = ArrayUtil.Add(myChangedEventHandlers, value);
        }
      }
      remove
      {
        lock (this)
        {
          myChangedEventHandlers = ArrayUtil.Remove(myChangedEventHandlers, value);
        }
      }
    }

    public override void ExecuteAfterChange([NotNull] Action action)
    {
      if (action == null) throw new ArgumentNullException("action");
      myThreading.LogAssertGuarded();
      // Outside a dispatch the action runs at once on the caller. During a dispatch it waits for
      // the finally block in OnProviderChanged.
      if (!myIsDispatchingEvent)
      {
        action();
        return;
      }
      myActionsToExecuteAfterChange.Enqueue(action);
    }

    [Obsolete("Used for internal purposes only")]
    public WeakToStrongDictionary<IChangeProvider, WeakCollection<IChangeProvider>> NodeToIncomingNodesMap()
    {
      // Sweeps, then returns the live dictionary itself, not a copy, without taking the lock.
      myNodeToIncomingNodesMap.Sweep();
      return myNodeToIncomingNodesMap;
    }

    [Obsolete("Used for internal purposes only")]
    public WeakToStrongDictionary<IChangeProvider, WeakCollection<IChangeProvider>> NodeToOutgoingNodesMap()
    {
      myNodeToOutgoingNodesMap.Sweep();
      return myNodeToOutgoingNodesMap;
    }

    void IDisposable.Dispose()
    {
      myNodeToIncomingNodesMap.Dispose();
      myNodeToOutgoingNodesMap.Dispose();
    }

    /// <summary>
    /// Walks a scope set of nodes so that each node is visited only after every prerequisite inside
    /// that set has been visited; prerequisites outside the set are ignored.
    /// </summary>
    private abstract class MyGraphVisitor
    {
      private readonly IDependencyGraph myDependencyGraph;
      private readonly JetHashSet<IChangeProvider> myAllNodesToVisit;
      private readonly JetHashSet<IChangeProvider> myAllVisited = new JetHashSet<IChangeProvider>();

      protected abstract void VisitProvider(IChangeProvider changeProvider, IEnumerable<IChangeProvider> dependentProviders);

      protected MyGraphVisitor(IDependencyGraph dependencyGraph, JetHashSet<IChangeProvider> allNodesToVisit)
      {
        myDependencyGraph = dependencyGraph;
        myAllNodesToVisit = allNodesToVisit;
      }

      private IEnumerable<IChangeProvider> GetNextDependentNodes(IChangeProvider changeProvider)
      {
        ICollection<IChangeProvider> dependents = myDependencyGraph.GetDependentNodes(changeProvider);
        var result = new List<IChangeProvider>(dependents.Count);
        foreach (IChangeProvider dependent in dependents)
        {
          // A dependent is ready when each of its prerequisites is either outside the scope set or
          // already visited. A dependent that is not ready is reached later, from the last of its
          // prerequisites to be visited.
          bool ready = myDependencyGraph.GetDependsUponNodes(dependent)
            .All(dependsUpon => !myAllNodesToVisit.Contains(dependsUpon) || myAllVisited.Contains(dependsUpon));
          if (ready)
            result.Add(dependent);
        }
        return result.ToArray();
      }

      protected void VisitNode(IChangeProvider changeProvider)
      {
        if (myAllVisited.Contains(changeProvider))
          return;
        // The node is marked before its successors are computed, so it already counts as visited
        // when its dependents' readiness is checked.
        myAllVisited.Add(changeProvider);
        IEnumerable<IChangeProvider> next = GetNextDependentNodes(changeProvider);
        // The node and its ready dependents are reported before recursing, which gives a
        // depth-first order.
        VisitProvider(changeProvider, next);
        foreach (IChangeProvider provider in next)
          VisitNode(provider);
      }
    }

    /// <summary>
    /// Builds the order by appending the ready dependents at each visit; the whole walk runs inside
    /// the constructor.
    /// </summary>
    private class MyOrderProvidersHelper : MyGraphVisitor
    {
      private readonly List<IChangeProvider> myOrderedChangeProviders;

      public MyOrderProvidersHelper(IDependencyGraph dependencyGraph, IChangeProvider initiatingProvider, JetHashSet<IChangeProvider> allNodesToVisit, List<IChangeProvider> orderedChangeProcessors)
        : base(dependencyGraph, allNodesToVisit)
      {
        myOrderedChangeProviders = orderedChangeProcessors;
        VisitNode(initiatingProvider);
      }

      protected override void VisitProvider(IChangeProvider changeProvider, IEnumerable<IChangeProvider> dependentProviders)
      {
        foreach (IChangeProvider provider in dependentProviders)
          myOrderedChangeProviders.Add(provider);
      }
    }

    /// <summary>
    /// Binds source and target, so a deferred add or remove can be queued as a parameterless
    /// Action.
    /// </summary>
    private class AddRemoveDependencyHelper
    {
      private readonly IChangeProvider Source;
      private readonly ChangeManagerImpl ChangeManager;
      private readonly IChangeProvider Target;

      public AddRemoveDependencyHelper(ChangeManagerImpl changeManager, IChangeProvider source, IChangeProvider target)
      {
        ChangeManager = changeManager;
        Source = source;
        Target = target;
      }

      public void Add()
      {
        ChangeManager.DoAddDependency(Source, Target);
      }

      public void Remove()
      {
        ChangeManager.DoRemoveDependency(Source, Target);
      }
    }
  }
}
