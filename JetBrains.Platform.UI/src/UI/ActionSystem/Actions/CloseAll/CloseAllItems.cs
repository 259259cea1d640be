/*
 * Provides a close-item record and three handlers that close items supplied by the data context.
 * Each handler reads the CloseAllItems data, falling back to CloseAll.EmptyItemsList when none is
 * present. Update enables a handler only when at least one matching item can close, and Execute
 * passes the matching items to QueryClose: all items, all but the current one, or only the current
 * one.
 */
using System;
using System.Linq;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.UI.ActionSystem.Actions.CloseAll
{
  public class CloseAllItem
  {
    public readonly System.Action Close;
    public readonly bool IsCloseable;
    public readonly bool IsCurrent;
    public string Text;

    public CloseAllItem(string text, bool isCurrent, [CanBeNull] System.Action FClose)
    {
      Text = text;
      IsCurrent = isCurrent;
      // A null close callback makes the item non-closeable and stores EmptyAction.Instance, so
      // Close can be invoked without a null check.
      if (FClose!=null)
      {
        IsCloseable = true;
        Close = FClose;
      }
      else
      {
        IsCloseable = false;
        Close = EmptyAction.Instance;
      }
    }
  }

  [ActionHandler]
  public class CloseAll_CloseAllAction : IActionHandler
  {
    void IActionHandler.Execute(JetBrains.Application.DataContext.IDataContext context, DelegateExecute nextExecute)
    {
      // The fallback keeps Execute working when the context supplies no items.
      var items = context.GetData(DataConstants.CloseAllItems) ?? CloseAll.EmptyItemsList;
      items.QueryClose(items.Items);
    }

    bool IActionHandler.Update(JetBrains.Application.DataContext.IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var items = context.GetData(DataConstants.CloseAllItems) ?? CloseAll.EmptyItemsList;
      return Enumerable.Any(items.Items, x => x.CanClose);
    }
  }

  [ActionHandler]
  public class CloseAll_CloseAllButThisAction : IActionHandler
  {
    void IActionHandler.Execute(JetBrains.Application.DataContext.IDataContext context, DelegateExecute nextExecute)
    {
      var items = context.GetData(DataConstants.CloseAllItems) ?? CloseAll.EmptyItemsList;
      items.QueryClose(Enumerable.Where(items.Items, x => !x.IsCurrentItem));
    }

    bool IActionHandler.Update(JetBrains.Application.DataContext.IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var items = context.GetData(DataConstants.CloseAllItems) ?? CloseAll.EmptyItemsList;
      // Example: with a single closeable item that is current, this returns false while CloseAll's
      // Update returns true.
      return Enumerable.Any(items.Items, x => x.CanClose && !x.IsCurrentItem);
    }
  }

  [ActionHandler]
  public class CloseAll_CloseThisAction : IActionHandler
  {
    void IActionHandler.Execute(JetBrains.Application.DataContext.IDataContext context, DelegateExecute nextExecute)
    {
      var items = context.GetData(DataConstants.CloseAllItems) ?? CloseAll.EmptyItemsList;
      items.QueryClose(Enumerable.Where(items.Items, x => x.IsCurrentItem));
    }

    bool IActionHandler.Update(JetBrains.Application.DataContext.IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var items = context.GetData(DataConstants.CloseAllItems) ?? CloseAll.EmptyItemsList;
      return Enumerable.Any(items.Items, x => x.IsCurrentItem && x.CanClose);
    }
  }
}
