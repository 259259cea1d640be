/*
 * Keeps a goto-by-name model's item list in step with its inputs. Any change to the filter text,
 * the checkbox or IsComplete marks the model not ready and, through a deferred signal, starts a
 * background read activity that calls the derived class's UpdateItems. A small
 * Idle/Running/Cancelling state machine handles changes during a run: it interrupts the run, and
 * the completion handler restarts with the latest filter. Results are capped at
 * MenuItemsCountLimit plus one etc item, and are added to the model on the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using JetBrains.CommonControls;
using JetBrains.UI.Resources;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.DataFlow.StandardPreconditions;
using JetBrains.Threading;
using JetBrains.UI.Controls.GotoByName;
using JetBrains.UI.Icons;
using JetBrains.UI.PopupMenu;
using JetBrains.UI.PopupMenu.Impl;
using JetBrains.UI.RichText;
using JetBrains.Util;
using System.Drawing;

namespace JetBrains.UI.GotoByName
{
  public abstract class GotoByNameController
  {
    #region Constants

    /// <summary>
    /// Shared key of every etc item built by CreateEtcItem; InternalExecuteItem compares against it
    /// by reference to tell that item apart from real results.
    /// </summary>
    public static readonly object EtcItemKey = new object();

    /// <summary>
    /// Per-run cap on result items, counted since the last Replace; the etc item comes on top, so a
    /// capped run adds 81 entries.
    /// </summary>
    public static readonly int MenuItemsCountLimit = 80;

    #endregion

    #region AddItemsBehavior

    protected enum AddItemsBehavior
    {
      Append,
      Replace
    }

    #endregion

    #region AsyncState

    /// <summary>
    /// Idle means no run is live; Running is set by FuncStart; Cancelling means a change arrived
    /// mid-run and a restart is owed when the run ends.
    /// </summary>
    private enum AsyncState
    {
      Idle,
      Running,
      Cancelling,
      Disposed
    }

    #endregion

    [NotNull] private readonly GotoByNameModel myModel;


    /// <summary>
    /// Starts true; each change to it triggers a fresh update, and Model.IsReady can become true
    /// only while it holds.
    /// </summary>
    protected readonly Property<bool> IsComplete;
    /// <summary>
    /// Mirrors the async state being Idle.
    /// </summary>
    private readonly Property<bool> IsNotRunningAsyncAction;

    /// <summary>
    /// Cookie that accompanies every write to Model.IsReady, and the readonly validator in
    /// InitDataFlow is created with it.
    /// </summary>
    private readonly ReadonlyToken myReadonlyCookie = new ReadonlyToken("GotoByNameController");

    /// <summary>
    /// When non-null, the etc item reads "Show more items" and runs this action, and a toolbar
    /// button calling it exists while that value is set.
    /// </summary>
    [NotNull]
    public readonly Property<Action> FuncEtcItemExecute;

    /// <summary>
    /// Deferred request to recompute the items; it is asserted to fire on the UI thread, and each
    /// firing queues the state-machine handler.
    /// </summary>
    [NotNull]
    public readonly ISimpleSignal ItemsGottenDirty;

    protected GotoByNameController([NotNull] Lifetime lifetime, [NotNull] GotoByNameModel model,
      [NotNull] IShellLocks locks)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (model == null)
        throw new ArgumentNullException("model");
      if (locks == null)
        throw new ArgumentNullException("locks");

      myModel = model;

      EtcItemIcon = CommonThemedIcons.ExpandAll.Id;
      IsNotRunningAsyncAction = new Property<bool>(lifetime, "IsNotRunningAsyncAction");
      IsComplete = new Property<bool>(lifetime, "IsComplete", true);
      FuncEtcItemExecute = new Property<Action>(lifetime, "FuncEtcItemExecute", null);
      ItemsGottenDirty = new SimpleSignal(lifetime, "ItemsGottenDirty");

      // The first refresh, fired inside InitDataFlow, relies on the flow into ItemsGottenDirty
      // being deferred so it can reach the subscription made later in Init_AsyncAction.
      Init(lifetime, locks);
    }

    [NotNull]
    public IconId EtcItemIcon { get; protected set; }

    [NotNull]
    public GotoByNameModel Model
    {
      get { return myModel; }
    }

    /// <summary>
    /// With FuncEtcItemExecute set, the item offers more results with EtcItemIcon; otherwise it is
    /// a warning header saying the list was truncated, and executing it does nothing.
    /// </summary>
    [NotNull]
    public JetPopupMenuItem CreateEtcItem()
    {
      MenuItemDescriptor descriptor;
      if (FuncEtcItemExecute.Value != null)
        descriptor = new MenuItemDescriptor(EtcItemKey)
                     {
                       Text = new RichText.RichText("Show more items", new TextStyle(FontStyle.Bold)),
                       Style = MenuItemStyle.Enabled | MenuItemStyle.GroupHeader,
                       Icon = EtcItemIcon
                     };
      else
        descriptor = new MenuItemDescriptor(EtcItemKey)
                     {
                       Text = new RichText.RichText("Too many items, list truncated", new TextStyle(FontStyle.Bold)),
                       Icon = CommonThemedIcons.Warning.Id,
                       Style = MenuItemStyle.Enabled | MenuItemStyle.GroupHeader
                     };
      return new JetPopupMenuItem(EtcItemKey, descriptor);
    }

    /// <summary>
    /// Invoked under a read lock from InternalExecuteItem for every item except the etc item; its
    /// result is ignored there.
    /// </summary>
    protected abstract bool ExecuteItem([NotNull] JetPopupMenuItem item, ISignal<bool> closeBeforeExecute);

    /// <summary>
    /// Runs in the activity's FuncStart each time a run begins, right after the state becomes
    /// Running.
    /// </summary>
    protected virtual void BeforeUpdateItems()
    {
    }

    /// <summary>
    /// Runs inside the background read activity. Implementations pass batches to itemsConsumer,
    /// which returns true while more items fit and false once the cap is reached; later batches are
    /// then dropped until a Replace.
    /// </summary>
    protected abstract bool UpdateItems([NotNull] string filterString,
      Func<IEnumerable<JetPopupMenuItem>, AddItemsBehavior, /*moreAvailable*/ bool> itemsConsumer);

    private void Init([NotNull] Lifetime lifetime, [NotNull] IShellLocks locks)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");

      if (locks == null)
        throw new ArgumentNullException("locks");

      InitLogging(lifetime);
      InitDataFlow(lifetime, locks);

      // The same locks object serves as the threading that queues and dispatches work and as the
      // lock provider for the read activity.
      Init_AsyncAction(lifetime, locks, locks);
    }

    private void Init_AsyncAction(Lifetime lifetime, [NotNull] IThreading invocator, [NotNull] IShellLocks locks)
    {
      var myAsyncState = new Property<AsyncState>(lifetime, "GBNC.AsyncState", AsyncState.Idle);

      if (GotoByNameModel.OptionTrace)
        myAsyncState.LogChanges(lifetime, "GBNC");

      myAsyncState.FlowInto(lifetime, IsNotRunningAsyncAction, state => state == AsyncState.Idle);

      // The dirty handler spawns runs and the completion handler respawns them, so both variables
      // must exist before either lambda is assigned; the Advise lambda reads
      // FuncOnItemsGottenDirty when it fires.
      Action FuncSpawnAsyncAction = null; // Declare in advance
      Action FuncOnItemsGottenDirty = null; // Declare in advance

      ItemsGottenDirty.Advise(lifetime, b => invocator.Queue(lifetime, "GBNC.FuncOnItemsGottenDirty", FuncOnItemsGottenDirty));

      FuncOnItemsGottenDirty = () =>
                                 {
                                   switch (myAsyncState.Value)
                                   {
                                     // A change mid-run only flags cancellation; that makes the
                                     // activity's interruption check true, and the completion
                                     // handler restarts.
                                     case AsyncState.Running:
                                       myAsyncState.Value = AsyncState.Cancelling;
                                       break;

                                     case AsyncState.Idle:
                                       FuncSpawnAsyncAction();
                                       break;

                                     // A restart is already owed and will read the newest filter
                                     // text, so repeated changes while cancelling collapse into
                                     // one run.
                                     case AsyncState.Cancelling:
                                     case AsyncState.Disposed:
                                       // Do nothing
                                       break;

                                     default:
                                       throw new InvalidOperationException("Invalid async state.");
                                   }
                                 };

      FuncSpawnAsyncAction = delegate
                               {
                                 // The filter is read once, when the run is spawned, with leading
                                 // spaces removed.
                                 string sFilterText = Model.FilterText.Value.TrimStart(' ');

                                 new InterruptableReadActivityThe(locks,
                                   () => (myAsyncState.Value != AsyncState.Running) || lifetime.IsTerminated)
                                   {
                                     Name = "GotoByNameController+AsyncOperation",
                                     FuncStart = () =>
                                                   {
                                                     myAsyncState.Value = AsyncState.Running;
                                                     BeforeUpdateItems();
                                                   },
                                     FuncRun = () =>
                                                 {
                                                   // Per-run count of items added since the last
                                                   // Replace; each spawn starts it at zero.
                                                   int nItemsAdded = 0;
                                                   Func<IEnumerable<JetPopupMenuItem>, AddItemsBehavior, /*moreAvailable*/ bool> FuncConsumer = 
                                                        (items, behavior) =>
                                                        {
                                                      if (items == null)
                                                        throw new ArgumentNullException("items");

                                                      if (behavior == AddItemsBehavior.Replace)
                                                        nItemsAdded = 0;

                                                      // Once the cap is reached, a batch is dropped whole
                                                      // and no second etc item is added.
                                                      if (nItemsAdded >= MenuItemsCountLimit)
                                                        return false;

                                                            // Copying here consumes the enumerable on the
                                                            // background thread, so the UI callback only sees a
                                                            // fixed list.
                                                            var arItems = new List<JetPopupMenuItem>(items);

                                                            // Overflow past the cap. With 70 already added and a
                                                            // batch of 15, this is 5: the last 5 are cut, the
                                                            // count becomes 80, the etc item is appended and
                                                            // false is returned. A batch of 5 gives -5: all
                                                            // items are kept and true is returned.
                                                            int nRemoveTailItems = nItemsAdded + arItems.Count - MenuItemsCountLimit;
                                                      if (nRemoveTailItems > 0)
                                                              arItems.RemoveRange(arItems.Count - nRemoveTailItems, nRemoveTailItems);

                                                      nItemsAdded += arItems.Count;

                                                      // Zero also counts, so a batch that lands exactly on
                                                      // 80 still gets the etc item.
                                                      if (nRemoveTailItems >= 0)
                                                              arItems.Add(CreateEtcItem());

                                                      // Model changes are posted to the UI dispatcher; for
                                                      // Replace, the clear and the add run in one callback
                                                      // with no other dispatcher work between them.
                                                      invocator.Dispatcher.BeginInvoke("GotoByNameContrller.Init_AsyncAction",
                                                        () =>
                                                          {
                                                            if (behavior == AddItemsBehavior.Replace)
                                                              Model.Items.Clear();

                                                                  Model.Items.AddRange(arItems);
                                                            });

                                                      return nRemoveTailItems < 0;
                                                    };

                                                   UpdateItems(sFilterText, FuncConsumer);
                                                 },
                                     FuncCompletedOrCancelled = isCompleted =>
                                                                  {
                                                                    // Once the lifetime has ended, nothing is restarted
                                                                    // or changed.
                                                                    if (lifetime.IsTerminated)
                                                                      return;

                                                                    switch (myAsyncState.Value)
                                                                    {
                                                                      case AsyncState.Idle:
                                                                        throw new InvalidOperationException(
                                                                          "Must not be Idle when completing an action.");

                                                                      // A run that ends without completing is handled like
                                                                      // a cancellation: back to Idle, then restarted.
                                                                      case AsyncState.Running:
                                                                        if (isCompleted)
                                                                          myAsyncState.Value = AsyncState.Idle;
                                                                        else
                                                                          goto case AsyncState.Cancelling;
                                                                        break;

                                                                      // Resetting to Idle and spawning again gives the
                                                                      // change that caused the cancellation a run with the
                                                                      // current filter text.
                                                                      case AsyncState.Cancelling:
                                                                        myAsyncState.Value = AsyncState.Idle;
                                                                        FuncSpawnAsyncAction();
                                                                        break;

                                                                      default:
                                                                        throw new InvalidOperationException(
                                                                          "Unexpected async state.");

                                                                      case AsyncState.Disposed:
                                                                        break;
                                                                    }
                                                                  }
                                   }.DoStart();
                               };
    }

    private void InitDataFlow([NotNull] Lifetime lifetime, [NotNull] IShellLocks locks)
    {
      ItemsGottenDirty.AssertUiThreadFiring();

      // Every source change first goes through this immediate signal, which marks the model not
      // ready at once. It then flows deferred into ItemsGottenDirty, and the final Fire triggers
      // the first population.
      var itemsGottenDirtyImmediate = new SimpleSignal(lifetime, "ItemsGottenDirtyImmediate");
      Model.FilterText.Change.FlowInto(lifetime, itemsGottenDirtyImmediate);
      Model.IsCheckBoxChecked.Change.FlowInto(lifetime, itemsGottenDirtyImmediate);
      IsComplete.Change.FlowInto(lifetime, itemsGottenDirtyImmediate);
      itemsGottenDirtyImmediate.Advise(lifetime, () => Model.IsReady.SetValue(false, myReadonlyCookie));
      itemsGottenDirtyImmediate.FlowDeferredInto(lifetime, ItemsGottenDirty);
      itemsGottenDirtyImmediate.Fire();

      // IsReady tracks IsComplete AND not-running, but the true value arrives through a 0.1-second
      // deferred binding, while the drop to false happens immediately above.
      new PropertyBindingDeferred<bool>(lifetime, PropertyBinding.CreateAnd(lifetime, IsComplete, IsNotRunningAsyncAction), Model.IsReady,
        TimeSpan.FromSeconds(0.1), myReadonlyCookie);


      PropertyValidator.CreateReadonlyValidator(Model.IsReady, lifetime, myReadonlyCookie);


      Model.IncomingExecuteItem.Advise(lifetime, item => InternalExecuteItem(item, locks));
      // For each non-null FuncEtcItemExecute value, a "Show in Find Results" toolbar button on
      // Keys.Add that calls it is added for that value's lifetime.
      FuncEtcItemExecute.ForEachValue_NotNull(lifetime,
        (lifeFExec, FExec) =>
        Model.ToolbarButtons.Add(lifeFExec, new ToolbarItemInfo(new PresentableItem(EtcItemIcon), "Show in Find Results", Keys.Add, false, doc => FExec())));
    }

    /// <summary>
    /// Tracing of these signals and properties is wired only when GotoByNameModel.OptionTrace is
    /// set.
    /// </summary>
    private void InitLogging([NotNull] Lifetime lifetime)
    {
      if (!GotoByNameModel.OptionTrace)
        return;

      ItemsGottenDirty.LogFirings(lifetime, "GBNC");
      FuncEtcItemExecute.LogChanges(lifetime, "GBNC");
      IsComplete.LogChanges(lifetime, "GBNC");
      IsNotRunningAsyncAction.LogChanges(lifetime, "GBNC");
      Model.IsReady.LogChanges(lifetime, "GBNC");
    }

    private void InternalExecuteItem([NotNull] JetPopupMenuItem item, [NotNull] IShellLocks locks)
    {
      // With no FuncEtcItemExecute, executing the etc item does nothing.
      if (item.Key == EtcItemKey)
      {
        if (FuncEtcItemExecute.Value != null)
          FuncEtcItemExecute.Value();
        return;
      }

      // Real items execute under a read lock, run now or queued by the lock helper, and receive
      // the model's CloseBeforeExecute signal.
      locks.ExecuteOrQueueReadLock("GotoByNameController.InternalExecuteItem",
        () => ExecuteItem(item, Model.CloseBeforeExecute));
    }
  }
}
