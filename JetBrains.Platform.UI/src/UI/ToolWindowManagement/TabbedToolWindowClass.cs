/*
 * Manages a tool window that can hold several instances, each shown as a page of one tab strip
 * inside a single top-level frame. RegisterInstance gives each instance its own lifetime, content
 * and TabStripPageFrame, records them in myInstances and links title, icon, visibility and
 * activity between them. Closing a page passes through QueryClose, which may ask
 * QueryCloseInstances listeners; the frame's Closed event then ends the instance lifetime,
 * removing its record. The removal handler closes or empties the top-level frame once no instances
 * remain, and AdjustToplevelFrameContent switches between the tab strip and the empty content.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.DataStructures;
using JetBrains.Threading;
using JetBrains.UI.ActionSystem;
using JetBrains.UI.ActionSystem.Actions.CloseAll;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.UI.Components.Theming;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.Extensions;
using JetBrains.UI.Icons;
using JetBrains.Util;

namespace JetBrains.UI.ToolWindowManagement
{
  public class TabbedToolWindowClass : ToolWindowClass
  {
    private readonly IShellLocks myThreading;
    private readonly TabRenamePrompt myTabRenamePrompt;
    private readonly IActionBarManager myActionBarManager;
    /// <summary>
    /// One record per registered instance, each added under that instance's lifetime; removals
    /// drive closing of the top-level frame.
    /// </summary>
    private readonly ICollectionEvents<ToolWindowInstanceInfo> myInstances;
    /// <summary>
    /// Shared content of the top-level frame; its control is the tab strip, and its title follows
    /// the active instance.
    /// </summary>
    private readonly ToolWindowContent myTopLevelContent;

    /// <summary>
    /// Adapts one instance to the close-all action, exposing its title and close flags and keeping
    /// the instance so QueryClose can recover it.
    /// </summary>
    private class TabbedToolWindowInstanceCloseAllItem : ICloseAllItem
    {
      private readonly ToolWindowInstance myToolWindowInstance;

      public TabbedToolWindowInstanceCloseAllItem(ToolWindowInstance toolWindowInstance)
      {
        myToolWindowInstance = toolWindowInstance;
      }

      public string Title
      {
        get { return myToolWindowInstance.Title.Value; }
      }

      public bool CanClose
      {
        get { return myToolWindowInstance.CanClose.Value; }
      }

      public bool QueryClose
      {
        get { return myToolWindowInstance.QueryClose.Value; }
      }

      public bool IsCurrentItem
      {
        get { return myToolWindowInstance.Active.Value; }
      }
      public ToolWindowInstance ToolWindowInstance
      {
        get { return myToolWindowInstance; }
      }
    }

    /// <summary>
    /// Gives the close-all action the current instances and routes the actual closing back through
    /// the owning class.
    /// </summary>
    private class TabbedToolWindowCloseAllItems : ICloseAllItems
    {
      private readonly TabbedToolWindowClass myClass;

      public TabbedToolWindowCloseAllItems(TabbedToolWindowClass @class)
      {
        myClass = @class;
      }

      public IReadOnlyList<ICloseAllItem> Items
      {
        // Builds a fresh snapshot on each read, so instances registered later do not change a list
        // already handed out.
        get { return myClass.Instances
                            .Select(x => (ICloseAllItem) new TabbedToolWindowInstanceCloseAllItem(x))
                            .ToImmutableArray();
        }
      }

      public void QueryClose(IEnumerable<ICloseAllItem> items)
      {
        // Expects every item to come from Items above; any other ICloseAllItem implementation
        // makes the cast throw InvalidCastException.
        ToolWindowInstance[] toolwindows = items.Cast<TabbedToolWindowInstanceCloseAllItem>()
                                                .Select(x => x.ToolWindowInstance)
                                                .ToArray();
        // Only instances approved by QueryClose are closed; firing a frame's Closed event runs
        // CloseInstance for it. If listeners cancel, the array is empty and nothing closes.
        foreach (ToolWindowInstance toolWindowInstance in myClass.QueryClose(toolwindows))
        {
          myClass.GetFrame(toolWindowInstance).Closed.Fire();
        }
      }
    }

    /// <summary>
    /// Bundles what RegisterInstance creates for one instance; terminating LifetimeDefinition ends
    /// the instance, its content and its frame together.
    /// </summary>
    private class ToolWindowInstanceInfo
    {
      private readonly ToolWindowInstance myInstance;
      private readonly LifetimeDefinition myLifetimeDefinition;
      private readonly TabStripPageFrame myFrame;
      private readonly ToolWindowContent myToolWindowContent;

      public ToolWindowInstanceInfo(LifetimeDefinition lifetimeDefinition, ToolWindowInstance instance, TabStripPageFrame frame, ToolWindowContent toolWindowContent)
      {
        myLifetimeDefinition = lifetimeDefinition;
        myInstance = instance;
        myFrame = frame;
        myToolWindowContent = toolWindowContent;
      }

      public ToolWindowContent Content
      {
        get { return myToolWindowContent; }
      }

      public ToolWindowInstance Instance
      {
        get { return myInstance; }
      }

      public LifetimeDefinition LifetimeDefinition
      {
        get { return myLifetimeDefinition; }
      }

      public TabStripPageFrame Frame
      {
        get { return myFrame; }
      }
    }

    /// <summary>
    /// Tab strip that closes tabs on middle click, allows reordering, shows the descriptor's
    /// context menu and publishes close-all items through a data rule.
    /// </summary>
    private class MyTabStripControl : TabStripControl, IDataRuleProvider
    {
      private readonly string myContextMenuActionGroupId;
      private readonly IActionBarManager myActionBarManager;
      private readonly IShellLocks myShellLocks;
      private readonly IEnumerable<IDataRule> myDataRules;

      public MyTabStripControl(string title, string contextMenuActionGroupId,
                               IActionBarManager actionBarManager, IShellLocks shellLocks, Func<ICloseAllItems> makeCloseAllItems,
                               IThemedIconManager themedIconManager)
        : base(title, themedIconManager)
      {
        myContextMenuActionGroupId = contextMenuActionGroupId;
        myActionBarManager = actionBarManager;
        myShellLocks = shellLocks;
        CloseOnMiddleClick = true;
        AllowReorder = true;
        // The rule calls makeCloseAllItems on every request, so the close-all action always sees
        // the current instances.
        myDataRules = DataRules.AddRule(
          "TabbedToolWindow::CloseAllItems", DataConstants.CloseAllItems, (ctx => makeCloseAllItems.Invoke())
          );
      }

      protected override void OnContextMenuRequested(object sender, ContextMenuEventArgs e)
      {
        // The menu is built under the shell read lock, with the active page's content control as
        // its context, at the click location; the guard blocks reentrant calls.
        ReentrancyGuard.Current.Execute("ToolWindowContentWithTabs.OnContextMenuRequested", () =>
          myShellLocks.ExecuteWithReadLock(() => myActionBarManager.ShowPopupMenuInWinFormsControl(this, ActivePage.ContentControl, myContextMenuActionGroupId, e.Location))
        );
        base.OnContextMenuRequested(sender, e);
      }

      IEnumerable<IDataRule> IDataRuleProvider.GetDataRules()
      {
        return myDataRules;
      }
    }

    public TabbedToolWindowClass(
      Lifetime lifetime,
      ToolWindowDescriptor descriptor,
      TopLevelToolWindowFrameFactory toolWindowFrameFactory,
      IShellLocks threading,
      TabRenamePrompt tabRenamePrompt,
      IActionBarManager actionBarManager,
      IThemedIconManager themedIconManager, 
      IColorThemeManager themeManager,
      FontsManager fontsManager)
      : base(lifetime, toolWindowFrameFactory, descriptor, threading, themeManager, fontsManager)
    {
      myThreading = threading;
      myTabRenamePrompt = tabRenamePrompt;
      myActionBarManager = actionBarManager;

      // Collection name comes from the descriptor id, e.g. id "Find" gives "Find::Instances".
      myInstances = new CollectionEvents<ToolWindowInstanceInfo>(lifetime, descriptor.Id.StringId + "::Instances");
      // When the last instance is removed while the top-level frame is visible, the frame closes
      // unless the descriptor keeps it open, and its content switches to the empty content.
      myInstances.AddRemove.Advise_Remove(lifetime, args =>
      {
        if (myToplevelFrame != null && myToplevelFrame.Visible.Value && args.Collection.IsEmpty())
        {
          // Close the tool window if the only instance is closed
          if (!descriptor.MultiInstanceStayAfterClosingLastTab)
          {
            myToplevelFrame.Close();
          }
          AdjustToplevelFrameContent();
        }
      });

      // The tab strip control is created only when the content needs one, and controlLifetime
      // bounds it.
      myTopLevelContent = new ToolWindowContent(lifetime, (controlLifetime, frame) => CreateTabStrip(controlLifetime, themedIconManager, fontsManager));
      // For descriptor text "Find" and an active instance titled "Usages" the title becomes "Find
      // - Usages"; with no active instance or an empty title it is just "Find".
      myActiveInstance.FlowInto(lifetime, myTopLevelContent.Title,
        instance => instance != null && !string.IsNullOrEmpty(instance.Title.Value)
            ? descriptor.Text + " - " + instance.Title.Value
            : descriptor.Text);

      // ReSharper disable once ImplicitlyCapturedClosure
      lifetime.AddAction(() =>
      {
        // Instance lifetimes are nested in this lifetime, so any record still present at teardown
        // is reported as an error.
        if (myInstances.Count > 0)
          Logger.LogError("Some tool window instances of \"{0}\" left in instances collection", myDescriptor.Id.StringId);
      });
    }

    private Control CreateTabStrip(Lifetime controlLifetime, IThemedIconManager themedIconManager, FontsManager fontsManager)
    {
      var tabControl =
        new MyTabStripControl(myDescriptor.Text, myDescriptor.ContextMenuActionGroupId, myActionBarManager, myThreading, MakeCloseAllItems, themedIconManager)
        {
          Dock = DockStyle.Fill,
          Padding = new Padding(0),
          Margin = new Padding(0)
        };

      // Keeps the tab font in step with the dialog font for as long as the control lives.
      fontsManager.DialogFont.ForEachValue_NotNull(controlLifetime, (lifetime, font) => { tabControl.Font = font.SystemDrawingFont; });
      
      // Subscribes rename-on-double-click for the control's lifetime and unsubscribes when that
      // lifetime ends.
      controlLifetime.AddBracket(() => tabControl.TabDoubleClick += TabRename,
                                 () => tabControl.TabDoubleClick -= TabRename);
      return tabControl.BindToLifetime(controlLifetime);
    }

    private ICloseAllItems MakeCloseAllItems()
    {
      return new TabbedToolWindowCloseAllItems(this);
    }

    /// <summary>
    /// Ending the lifetime removes the record from myInstances and tears down the instance's
    /// content and frame.
    /// </summary>
    private void CloseInstance(ToolWindowInstanceInfo twi)
    {
      twi.LifetimeDefinition.Terminate();
    }

    public override ToolWindowInstance[] Instances
    {
      // Returns a new array on each call.
      get { return myInstances.Select(x => x.Instance).ToArray(); }
    }

    public TabStripPageFrame GetFrame(ToolWindowInstance instance)
    {
      // Linear search; yields null for an instance not registered in this class.
      return
        myInstances.Where(twi => twi.Instance == instance)
                   .Select(twi => twi.Frame)
                   .FirstOrDefault();
    }

    public override ToolWindowInstance RegisterInstance(Lifetime parentLifetime, string title,
      IProperty<IconId> icon, Func<Lifetime, ToolWindowInstance, EitherControl> contentFactory)
    {
      // The instance lives only while both this class and the caller's lifetime are alive; ending
      // either ends it.
      var intersection = Lifetimes.CreateIntersection2(myLifetime, parentLifetime);
      // Creates the top-level frame first, because the page frame below is built on
      // myToplevelFrame.
      EnsureFrame();

      string name = "TwInstanceOf:" + myDescriptor.Id.StringId;
      LifetimeDefinition definition = Lifetimes.Define(intersection.Lifetime, name);
      Lifetime instanceLifetime = definition.Lifetime;

      var instance = new ToolWindowInstance(instanceLifetime, title, icon, this);
      var content = new ToolWindowContent(instanceLifetime, (lt, frame) => contentFactory(lt, instance));
      // An empty instance title shows as the descriptor text on its tab.
      instance.Title.FlowInto(instanceLifetime, content.Title, instanceTitle => string.IsNullOrEmpty(instanceTitle) ? myDescriptor.Text : instanceTitle);
      instance.Icon.FlowInto(instanceLifetime, content.Icon);

      // The page belongs to the shared top-level content, so it appears as a tab of the one strip.
      var frame = new TabStripPageFrame(instanceLifetime, myThreading, myToplevelFrame, myTopLevelContent);
      frame.Visible.FlowInto(instanceLifetime, instance.Visible);
      frame.Active.FlowInto(instanceLifetime, instance.Active);

      frame.Content.Value = content;

      // On any activity change, the active instance becomes the first record whose page is active,
      // or null if none is.
      frame.Active.Change.Advise(instanceLifetime, () => { myActiveInstance.Value = myInstances.Where(x => x.Frame.Page.Active).Select(x => x.Instance).FirstOrDefault(); });

      var instanceInfo = new ToolWindowInstanceInfo(definition, instance, frame, content);
      // Closing is cancelled when QueryClose approves nothing, e.g. when CanClose is false or
      // listeners cancel.
      frame.Closing.Advise(instanceLifetime, args => { args.Cancel = QueryClose(instance).IsEmpty(); });
      frame.Closed.Advise(instanceLifetime, _ => CloseInstance(instanceInfo));
      // Added under instanceLifetime, so ending it removes the record and fires the removal
      // handler in the constructor.
      myInstances.Add(instanceLifetime, instanceInfo);

      // Queues the switch of the top-level frame to the tab strip content.
      QueueAdjustToplevelFrameContent();
      return instance;
    }

    /// <summary>
    /// Drops instances that cannot close, accepts at once those needing no confirmation and lets
    /// QueryCloseInstances listeners edit or cancel the rest. Example: A closable without query, B
    /// closable with query, C not closable gives A plus B if listeners agree; if they cancel, the
    /// result is empty, A included.
    /// </summary>
    private ToolWindowInstance[] QueryClose(params ToolWindowInstance[] instances)
    {
      var instancesToClose = new List<ToolWindowInstance>();

      ToolWindowInstance[] instancesCanClose = instances.Where(x => x.CanClose.Value).ToArray();
      instancesToClose.AddRange(instancesCanClose.Where(x => !x.QueryClose.Value).ToArray()); // can close without asking

      var instancesThatNeedAsking = instancesCanClose.Where(x => x.QueryClose.Value).ToArray();
      if (instancesThatNeedAsking.Length > 0)
      {
        var queryCloseInstancesArgs = new QueryCloseInstancesArgs();
        queryCloseInstancesArgs.InstancesToClose.AddRange(instancesThatNeedAsking);
        QueryCloseInstances.Fire(queryCloseInstancesArgs);
        if (queryCloseInstancesArgs.Cancel)
          return EmptyArray<ToolWindowInstance>.Instance;

        instancesToClose.AddRange(queryCloseInstancesArgs.InstancesToClose);
      }

      return instancesToClose.ToArray();
    }

    protected override void AdjustToplevelFrameContent()
    {
      // myInstances is null until this class's constructor assigns it, and there is nothing to set
      // before a top-level frame exists.
      if (myToplevelFrame == null || myInstances == null)
        return;
      // Shows the tab strip while any instance exists, otherwise the empty content.
      myToplevelFrame.Content.Value = myInstances.Any() ? myTopLevelContent : myEmptyContent.Value;
    }

    internal override void CloseInstance(ToolWindowInstance instance)
    {
      // Single throws unless the instance is registered exactly once.
      ToolWindowInstanceInfo twi = myInstances.Single(x => x.Instance == instance);
      twi.Frame.Close();
      twi.LifetimeDefinition.Terminate();
    }

    internal override void ShowInstance(ToolWindowInstance instance, bool activate)
    {
      // Content is adjusted first, so the top-level frame holds the tab strip before the page is
      // shown.
      AdjustToplevelFrameContent();
      ToolWindowInstanceInfo twi = myInstances.Single(x => x.Instance == instance);
      twi.Frame.Show(activate);
    }

    internal override void EnsureControlCreated(ToolWindowInstance instance)
    {
      ToolWindowInstanceInfo twi = myInstances.Single(x => x.Instance == instance);
      twi.Frame.EnsureControlCreated();
    }

    private void TabRename(object sender, EventArgs e)
    {
      if (!myDescriptor.MultiInstanceTabRenameAllowed)
        return;

      TabStripPage page = sender as TabStripPage;
      if (page == null)
        return;

      // Finds the instance whose tab page was double-clicked; unknown pages are ignored.
      ToolWindowInstanceInfo instanceInfo = myInstances.FirstOrDefault(x => x.Frame.Page == page);
      if (instanceInfo == null)
        return;

      string oldTitle = instanceInfo.Instance.Title.Value;
      string initialValue = string.IsNullOrEmpty(oldTitle) ? myDescriptor.Text : oldTitle;
      // When duplicate names are disallowed, the prompt gets every other instance's title to check
      // against; otherwise null.
      string[] existingNames = myDescriptor.MultiInstanceTabRenameDuplicateNamesNotAllowed
                                 ? myInstances.Where(i => i != instanceInfo)
                                              .Select(i => i.Instance.Title.Value)
                                              .ToArray()
                                 : null;

      if (myTabRenamePrompt != null)
      {
        // The prompt names the item by the descriptor's single-instance name, or "tab" when none
        // is set.
        string renameTypeName = !string.IsNullOrEmpty(myDescriptor.MultiInstanceToolWindowSingleInstanceName)
                ? myDescriptor.MultiInstanceToolWindowSingleInstanceName
                : "tab";

        string newTitle = myTabRenamePrompt.Prompt(initialValue, renameTypeName, existingNames);
        // A null result means the prompt was cancelled; a new title flows to the tab and to the
        // top-level title.
        if (newTitle != null)
        {
          instanceInfo.Instance.Title.Value = newTitle;
        }
      }
    }

    public override void DumpState(IndentedTextWriter tw)
    {
      // Writes base state, then the shared content, then each instance's instance, content and
      // frame at increasing indent.
      base.DumpState(tw);
      tw.WriteLine("TopLevelContent");
      tw.Indent++;
      myTopLevelContent.DumpState(tw);
      tw.Indent--;

      tw.WriteLine("Instances");
      using (IndentedTextWriterEx.Indent(tw))
      {
        foreach (ToolWindowInstanceInfo ti in myInstances)
        {
          tw.WriteLine("InstanceInfo");
          using (IndentedTextWriterEx.Indent(tw))
          {
            tw.WriteLine("Instance");
            using (IndentedTextWriterEx.Indent(tw))
            {
              ti.Instance.DumpState(tw);
            }
            tw.WriteLine("Content");
            using (IndentedTextWriterEx.Indent(tw))
            {
              ti.Content.DumpState(tw);
            }
            tw.WriteLine("Frame");
            using (IndentedTextWriterEx.Indent(tw))
            {
              ti.Frame.DumpState(tw);
            }
          }
        }
      }
    }
  }
}
