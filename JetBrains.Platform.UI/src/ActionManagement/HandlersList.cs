using System;
using System.Collections.Generic;

namespace JetBrains.ActionManagement
{
  /// <summary>
  /// The handlers of one action, in the order they were added. While an Update or Execute call runs
  /// (a Cookie is open), a removed handler is only marked, so the indices the call walks stay valid;
  /// marked handlers leave the list when the last cookie closes.
  /// </summary>
  public class HandlersList
  {
    private readonly List<IActionHandler> myHandlers = new List<IActionHandler>();
    private readonly List<IActionHandler> myRemoved = new List<IActionHandler>();
    private int myCookies;

    public HandlersList(string actionId)
    {
    }

    public int Count
    {
      get { return myHandlers.Count; }
    }

    public void AddHandler(IActionHandler handler)
    {
      myHandlers.Add(handler);
    }

    public void RemoveHandler(IActionHandler handler)
    {
      if (myCookies > 0)
        myRemoved.Add(handler);
      else
        myHandlers.Remove(handler);
    }

    public IActionHandler GetHandler(int i)
    {
      return myHandlers[i];
    }

    public bool IsRemoved(IActionHandler handler)
    {
      return myRemoved.Contains(handler);
    }

    /// <summary>
    /// Held for the time of an Update or Execute call.
    /// </summary>
    public class Cookie : IDisposable
    {
      private readonly HandlersList myList;

      public Cookie(HandlersList list)
      {
        myList = list;
        myList.myCookies++;
      }

      public void Dispose()
      {
        if (--myList.myCookies > 0)
          return;
        foreach (var handler in myList.myRemoved)
          myList.myHandlers.Remove(handler);
        myList.myRemoved.Clear();
      }
    }
  }
}
