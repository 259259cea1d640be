using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.PopupMenu;

namespace JetBrains.UI.PopupMenu.Impl
{
  /// <summary>
  /// Represents reusable part of some menu may contains items and typewise behavior. 
  /// </summary>
  public class MenuItemsFilter : IMenuItemsFilter
  {
    [NotNull]
    private readonly PropertyId<IMenuItemsFilter> myId;
    private readonly ISignal<JetPopupMenuItem> myIncomingDelete;
    private readonly ISignal<JetPopupMenuItem> myIncomingExecute;
    private readonly Signal<JetPopupMenuItem> myIncomingExpand;
    private readonly IListEvents<JetPopupMenuItem> myInputItems;
    private readonly IProperty<bool> myIsBusy;
    private readonly IListEvents<JetPopupMenuItem> myOutputItems;

    /// <summary>
    /// Null lifetime or id throws before anything is created. The id prefixes every list and signal
    /// name, so id "Types" names the lists "Types.InputItems" and "Types.OutputItems".
    /// </summary>
    public MenuItemsFilter([NotNull] Lifetime lifetime, [NotNull] string id)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (id == null)
        throw new ArgumentNullException("id");
      // Id wraps the same string used for the names below.
      myId = new PropertyId<IMenuItemsFilter>(id);
      myInputItems = new ListEvents<JetPopupMenuItem>(lifetime, id + ".InputItems");
      myOutputItems = new ListEvents<JetPopupMenuItem>(lifetime, id + ".OutputItems");
      myIsBusy = new Property<bool>(lifetime, id + ".IsBusy");
      myIncomingExecute = new Signal<JetPopupMenuItem>(lifetime, id + ".IncomingExecute");
      myIncomingDelete = new Signal<JetPopupMenuItem>(lifetime, id + ".IncomingDelete");
      myIncomingExpand = new Signal<JetPopupMenuItem>(lifetime, id + ".IncomingExpand");
      // Tracing subscribes only to IsBusy and the three signals, with an "MIF." prefix. The item
      // lists are never logged.
      if (JetPopupMenu.OptionTrace)
      {
        myIsBusy.LogChanges(lifetime, "MIF." + id);
        myIncomingExecute.LogFirings(lifetime, "MIF." + id);
        myIncomingDelete.LogFirings(lifetime, "MIF." + id);
        myIncomingExpand.LogFirings(lifetime, "MIF." + id);
      }
    }

    [NotNull]
    public PropertyId<IMenuItemsFilter> Id
    {
      get { return myId; }
    }

    /// <summary> [projection] will be fired when menu want to delete item. </summary>
    public ISignal<JetPopupMenuItem> IncomingDelete
    {
      get { return myIncomingDelete; }
    }

    /// <summary> [projection] will be fired when menu want to activate item. </summary>
    public ISignal<JetPopupMenuItem> IncomingExecute
    {
      get { return myIncomingExecute; }
    }

    /// <summary> [projection] will be fired when menu want to expand item. </summary>
    public Signal<JetPopupMenuItem> IncomingExpand
    {
      get { return myIncomingExpand; }
    }

    /// <summary> Input items</summary>
    public IListEvents<JetPopupMenuItem> InputItems
    {
      get { return myInputItems; }
    }

    /// <summary> [intput flag] suppress opening filter (with spinner only)</summary>
    public IProperty<bool> IsBusy
    {
      get { return myIsBusy; }
    }

    /// <summary> [output items] [fill on the background]</summary>
    public IListEvents<JetPopupMenuItem> OutputItems
    {
      get { return myOutputItems; }
    }
  }
}
