/*
 * A shell-wide registry that creates WinForms action bars, menus and context menus, tracks them,
 * and turns actions into strip items. Every bar is kept in myActionBars. Bars that are also in
 * myAutoUpdateBars are refreshed by a recurring 300 ms job while they are visible. Each bar asks
 * CreateItem for its items; CreateItem finds a factory by the action's runtime type through
 * FindFactory and lets it build a button, drop-down, split button, menu item or separator. Bars
 * leave both lists through DestroyActionBar, which ActionBarWinForms calls when it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.UI.ActionSystem.ActionBar;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.UI.Components.Theming;
using JetBrains.UI.Icons;
using GroupActionBase = JetBrains.ActionManagement.ActionWithGroup;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Reflection;
using JetBrains.Util;

namespace JetBrains.ActionManagement
{
  [ShellComponent]
  public class ActionBarManager : IActionBarManager
  {
    #region Member fields, a constructor and a destructor

    private readonly ActionManager myActionManager;
    private readonly Lifetime myLifetime;
    private readonly IShortcutManager myShortcutManager;
    private readonly IThreading myThreading;
    private readonly IColorThemeManager myThemeManager;
    private readonly FontsManager myFontsManager;
    /// <summary>
    /// Every bar created or registered here. A queued first update runs only for bars still in this
    /// list.
    /// </summary>
    private readonly List<IActionBar> myActionBars = new List<IActionBar>();
    /// <summary>
    /// Bars refreshed by UpdateAutoBars. DestroyActionBar removes a bar from this list and from
    /// myActionBars.
    /// </summary>
    private readonly List<IActionBar> myAutoUpdateBars = new List<IActionBar>();
    /// <summary>
    /// Keys are exact action classes; FindFactory walks an action's class chain and interfaces to
    /// find one.
    /// </summary>
    private readonly Dictionary<Type, IActionBarItemFactory> myFactories = new Dictionary<Type, IActionBarItemFactory>();
    private readonly IThemedIconManager myThemedIconManager;
    private static readonly TimeSpan ourAutoUpdateInterval = TimeSpan.FromMilliseconds(300);

    // ReSharper disable once NotNullMemberIsNotInitialized
    public ActionBarManager(Lifetime lifetime, ActionManager actionManager, IThreading threading, IShortcutManager shortcutManager, IThemedIconManager themedIconManager, IColorThemeManager themeManager, FontsManager fontsManager)
    {
      myThemeManager = themeManager;
      myActionManager = actionManager;
      myShortcutManager = shortcutManager;
      myThreading = threading;
      myThemedIconManager = themedIconManager;
      myFontsManager = fontsManager;
      myLifetime = lifetime;

      InitializeFactories();

      // When the dispatcher prohibits asynchronous work, no recurring job is queued, so this
      // manager never refreshes auto-update bars.
      if (!myThreading.Dispatcher.IsAsyncBehaviorProhibited)
        threading.QueueRecurring(lifetime, "ActionBarUpdate", ourAutoUpdateInterval, UpdateAutoBars);
    }

    /// <summary>
    /// Nothing to release here: the recurring job is bound to the lifetime passed to the
    /// constructor.
    /// </summary>
    public void Dispose()
    {
    }

    #endregion Member fields, a constructor and a destructor

    #region Public interface

    public IActionManager ActionManager
    {
      get { return myActionManager; }
    }

    public IThemedIconManager ThemedIconManager
    {
      get { return myThemedIconManager; }
    }

    #endregion

    #region Factories

    private void InitializeFactories()
    {
      // Four entries, one per item kind. GroupActionBase is an alias of ActionWithGroup and maps
      // to split buttons.
      myFactories.Add(typeof (GroupActionBase), new ActionBarItemFactorySplit());
      myFactories.Add(typeof (UpdatableAction), new ActionBarItemFactoryButton());
      myFactories.Add(typeof (ActionGroup), new ActionBarItemFactoryMenu());
      myFactories.Add(typeof (Separator), new ActionBarItemFactorySeparator());
    }

    #endregion

    #region IActionBarManager 

    private void UpdateAutoBars()
    {
      // Hidden bars are skipped, so they are refreshed on the first tick after they are shown.
      foreach (IActionBar bar in myAutoUpdateBars.Where(bar => bar.Visible))
        bar.Update();
    }

    /// <summary>
    /// Context menus are tracked in myActionBars but are never added to the auto-update list.
    /// </summary>
    IActionContextMenu IActionBarManager.CreateActionContextMenu(IActionGroup group, Func<IEnumerable<IDataRule>> FGetDataRules)
    {
      if (group == null)
        throw new ArgumentNullException("group");
      if (FGetDataRules == null)
        throw new ArgumentNullException("FGetDataRules");
      ActionContextMenuWinForms actionContextMenu = new ActionContextMenuWinForms(this, group, FGetDataRules, myThemeManager, myFontsManager);
      myActionBars.Add(actionContextMenu);
      return actionContextMenu;
    }

    /// <summary>
    /// Menus join both lists, so they refresh every 300 ms while visible. This method makes no null
    /// checks.
    /// </summary>
    IActionMenu IActionBarManager.CreateActionMenu(IActionGroup actionGroup, Func<IEnumerable<IDataRule>> FGetDataRules)
    {
      
      ActionMenuWinForms result = new ActionMenuWinForms(this, actionGroup, FGetDataRules);
      myActionBars.Add(result);
      myAutoUpdateBars.Add(result);
      return result;
    }

    IActionBar IActionBarManager.CreateActionBar(IActionGroup actionGroup, bool autoUpdate, Func<IEnumerable<IDataRule>> FGetDataRules)
    {
      ActionBarWinForms actionBar = new ActionBarWinForms(this, actionGroup, FGetDataRules, myThemeManager, myFontsManager);
      RegisterActionBar(actionBar, autoUpdate);
      return actionBar;
    }

    /// <summary>
    /// Adds the bar to the tracked lists and, when asynchronous work is allowed, runs or queues one
    /// first update for it.
    /// </summary>
    public void RegisterActionBar(IActionBar actionBar, bool autoUpdate)
    {
      myActionBars.Add(actionBar);
      if (autoUpdate)
        myAutoUpdateBars.Add(actionBar);
      if(!myThreading.Dispatcher.IsAsyncBehaviorProhibited)
        JetBrains.Threading.IThreadingEx.ExecuteOrQueue(myThreading, myLifetime, "UpdateActionBar", () =>
        {
          // The bar may be destroyed before the queued callback runs. Checking membership keeps a
          // destroyed bar from being updated.
          if (myActionBars.Contains(actionBar))
            actionBar.Update();
        });
    }

    /// <summary>
    /// FindAll returns a separate list, so DestroyActionBar can remove entries from myActionBars
    /// without breaking the enumeration.
    /// </summary>
    void IActionBarManager.DestroyActionBars(IActionGroup actiongroup) { myActionBars.FindAll(obj => obj.ActionGroup == actiongroup).ForEach(DestroyActionBar); }

    public IShortcutManager ShortcutManager
    {
      get { return myShortcutManager; }
    }

    public IThreading Threading
    {
      get { return myThreading; }
    }

    public void AutoUpdateActionBar(IActionBar actionBar)
    {
      // Bars already listed are skipped, so repeated calls add no duplicate entry.
      if (!myAutoUpdateBars.Contains(actionBar))
        myAutoUpdateBars.Add(actionBar);
    }

    public void DestroyActionBar(IActionBar actionBar)
    {
      // List.Remove drops only the first occurrence of the bar from each list.
      myActionBars.Remove(actionBar);
      myAutoUpdateBars.Remove(actionBar);
    }

    #endregion

    /// <summary>
    /// Picks the factory for an action's runtime type. It checks the class and its bases up to the
    /// first mscorlib type, then the interfaces the type implements, then the rest of the chain.
    /// The first match wins, so a registered class beats an interface, and a more derived
    /// registered class beats its base. For example, an action whose class derives from ActionGroup
    /// gets the menu factory unless a class between the two is registered. Returns null when
    /// nothing matches.
    /// </summary>
    internal IActionBarItemFactory FindFactory(IActionBase action)
    {
      Type type = action.GetType();
      Type itemType = type;
      while (itemType != null)
      {
        // Types from mscorlib, such as System.Object, end the class walk; no factory is registered
        // under them.
        if (itemType.Assembly.Equals(ReflectionExtensions.Mscorlib))
          break;
        IActionBarItemFactory factory;
        if (myFactories.TryGetValue(itemType, out factory))
          return factory;
        itemType = itemType.BaseType;
      }
      //actions can implement interfaces; so implement that: see ActionBeforeAfter, ICustomGroupAction etc...
      foreach (var interfaceType in type.GetInterfaces())
      {
        IActionBarItemFactory factory;
        if (myFactories.TryGetValue(interfaceType, out factory))
          return factory;
      }

      // Resumes from where the first walk stopped, which is either null or the mscorlib type that
      // ended it.
      while (itemType != null)
      {
        IActionBarItemFactory factory;
        if (myFactories.TryGetValue(itemType, out factory))
          return factory;
        itemType = itemType.BaseType;
      }
      return null;
    }

    /// <summary>
    /// Both failure cases log an error and return null. The callers' add and insert methods ignore
    /// null, so the action simply gets no item.
    /// </summary>
    internal IActionBarItem CreateItem(IActionBar actionBar, IActionItemParent parent, IActionBase action)
    {
      IActionBarItemFactory factory = FindFactory(action);
      if (factory == null)
      {
        Logger.LogError("ActionBar: Factory not registered for action: {0}", action);
        return null;
      }
      IActionBarItem item = factory.CreateItem(this, actionBar, parent, action);
      if (item == null)
      {
        Logger.LogError("ActionBar: Factory was not able to create item for action: {0}", action);
        return null;
      }
      return item;
    }

    /// <summary>
    /// Hides separators that would show before the first visible item, after the last one, or next
    /// to another separator. Every available separator starts on hideList. When a visible
    /// non-separator follows, the most recent separator seen after an earlier item comes off the
    /// list. For [S1, A, S2, S3, B, S4]: S1 precedes every item, S3 replaces S2 as the candidate, B
    /// keeps S3, and nothing follows S4. So S1, S2 and S4 are hidden and S3 is shown.
    /// </summary>
    internal static void HideExcessSeparators([NotNull] ToolStripItemCollection tsItems)
    {
      bool isAny = false;
      ToolStripSeparator separatorToHide = null;
      List<ToolStripItem> hideList = new List<ToolStripItem>();
      foreach (ToolStripItem tsItem in tsItems)
        if (tsItem.Available)
          if (tsItem is ToolStripSeparator)
          {
            hideList.Add(tsItem);
            // Only a separator that comes after some visible item can become the one to keep, and
            // only the latest such candidate is tracked.
            if (isAny)
              separatorToHide = (ToolStripSeparator)tsItem;
          }
          else if (separatorToHide != null)
            hideList.Remove(separatorToHide);
          else
            isAny = true;

      // Only available separators are touched; other items keep their visibility.
      foreach (ToolStripItem tsItem in tsItems)
        if (tsItem.Available)
          if (tsItem is ToolStripSeparator)
            tsItem.Visible = !hideList.Contains(tsItem);
    }
  }
}
