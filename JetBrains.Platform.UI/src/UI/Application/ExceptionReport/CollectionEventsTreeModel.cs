/*
 * Shows the items of an event-raising collection as root nodes of a tree model. Any add or remove
 * schedules an update on the dispatcher. Each update removes every root and inserts all current
 * items again.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.TreeModels;

namespace JetBrains.UI.Application.ExceptionReport
{
  /// <summary>
  /// Represents an unordered list of domain objects as an unordered list in the tree.
  /// </summary>
  /// <typeparam name="T">Type of item in the collection</typeparam>
  public class CollectionEventsTreeModel<T>: TreeSimpleModel
  {
    [NotNull]
    private readonly ICollectionEvents<T> myCollection;
    
    public CollectionEventsTreeModel([NotNull] ICollectionEvents<T> collection) : base()
    {
      if (collection == null)
      {
        throw new ArgumentNullException("collection");
      }

      myCollection = collection;

      // The event arguments are ignored; any change just queues a full rebuild.
      myCollection.AddRemove.Advise_NoAcknowledgement(ScheduleUpdate);
      // Requests the first fill so that items already in the collection appear.
      NeedUpdate();
    }
    
    protected override void PerformUpdate()
    {
      // Roots are copied first because Remove changes the set being iterated.
      foreach (var node in Roots.ToArray())
      {
        Remove(node.DataValue);
      }
      
      foreach (var o in myCollection)
      {
        // A null parent makes each item a root node.
        Insert(null, o);
      }
    }

    private void ScheduleUpdate()
    {
      PlatformObsoleteStatics.Instance.GetComponent<IThreading>().Dispatcher.BeginInvoke("Update model", NeedUpdate);
    }
  }
}
