/*
 * Dispatches an event to a list of delegate listeners, invoking each at most once per raise.
 * RaiseEvent marks every listener in the current snapshot as pending, then invokes them in order.
 * A listener's flag flips to dispatched just before its call, so DispatchPendingEvents can run a
 * still-pending listener early and the main loop will then skip it. Listener exceptions are logged
 * and do not stop the remaining calls.
 */
using System;
using System.Collections.Generic;

namespace JetBrains.Util.Events
{
  public class EventDispatcher
  {
    private readonly Stack<Delegate> myDispatchingListeners = new Stack<Delegate>();
    private readonly List<Delegate> myListeners = new List<Delegate>();
    /// <summary>
    /// Maps each registered listener to whether it has already run for the current raise. Add
    /// throws on a duplicate delegate, and a newly added listener starts as dispatched.
    /// </summary>
    private readonly Dictionary<Delegate, bool> myListenersMap = new Dictionary<Delegate, bool>();
    private Delegate[] myListenersArray = EmptyArray<Delegate>.Instance;
    private object[] myLastArgs;

    public void AddListener(Delegate listener)
    {
      myListeners.Add(listener);
      myListenersMap.Add(listener, true);

      UpdateListeners();
    }

    public void RemoveListener(Delegate listener)
    {
      myListeners.Remove(listener);
      myListenersMap.Remove(listener);
      UpdateListeners();
    }

    private void UpdateListeners()
    {
      // The array is replaced rather than edited, so a RaiseEvent loop over the old array is
      // unaffected by listeners added or removed during dispatch. Removed ones are then skipped
      // because Invoke no longer finds them in the map.
      myListenersArray = new Delegate[myListeners.Count];
      int i = 0;
      foreach (Delegate listener in myListeners)
      {
        myListenersArray[i++] = listener;
      }
    }

    /// <summary>
    /// When delegate is registered on a non-active event, this function can be called to check, whether this event
    /// has been signaled during the event is handled.
    /// </summary>
    /// <param name="listener">delegate to be checked.</param>
    /// <returns>true, if this event has been signaled.</returns>
    public bool DispatchPendingEvents(Delegate listener)
    {
      bool dispatched;
      if (!myListenersMap.TryGetValue(listener, out dispatched))
      {
        Logger.Fail("PendingEventsDispatcher.DispathPendingEvents(Delegate) should not receive a delegate which was not registered as a handler");
        return false;
      }

      bool reallyInvoked = !dispatched;
      if (reallyInvoked)
      {
        Invoke(listener);
      }

      return reallyInvoked;
    }

    private static readonly Statistics Statistics = JetBrains.Util.Statistics.Allocate("Obsolete.EventDispatcher");

    public void RaiseEvent(object sender, EventArgs args)
    {
      myLastArgs = new [] {sender, args};
      try
      {
        foreach (Delegate listener in myListenersArray)
          myListenersMap[listener] = false;
        foreach (Delegate listener in myListenersArray)
          Invoke(listener);
      }
      finally
      {
        myLastArgs = null;
      }
    }

    private void Invoke(Delegate listener)
    {
      bool dispatched;
      if (!myListenersMap.TryGetValue(listener, out dispatched) || dispatched)
        return;
      myListenersMap[listener] = true;
      try
      {
        myDispatchingListeners.Push(listener);
        listener.DynamicInvoke(myLastArgs);
      }
      catch (Exception ex)
      {
        // no exceptions from listeners
        Logger.LogException(ex);
      }
      finally
      {
        myDispatchingListeners.Pop();
      }
    }
  }
}
