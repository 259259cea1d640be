/*
 * Shows the managed heap size from GC.GetTotalMemory as a status bar indicator whose visibility
 * follows a live setting. The constructor wires a data-flow chain: a two-second timer and
 * application-activation changes both feed a grouping event, whose output samples the heap size.
 * That number is formatted into text and pushed into a rich-text painter. The timer runs only
 * while the application is active and the setting is on, and theme colors plus the timer state set
 * the painter's render parameters. The context menu and double-click force a collection or hide
 * the indicator, with popup messages shown one at a time, and the tooltip adds exact byte counts.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.Application.Env;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Settings;
using JetBrains.CommonControls;
using JetBrains.Components;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Threading;
using JetBrains.UI.Application;
using JetBrains.UI.Components.Theming;
using JetBrains.UI.Icons;
using static JetBrains.UI.Options.Helpers.Controls;
using JetBrains.UI.PopupMenu;
using JetBrains.UI.PopupWindowManager;
using JetBrains.UI.RichText;
using JetBrains.UI.Tooltips;
using JetBrains.Util;
using JetBrains.Util.Lazy;
using JetBrains.Util.Memory;
using Timer = JetBrains.UI.Options.Helpers.Controls.Timer;

namespace JetBrains.UI.StatusBar.Indicators
{
  /// <summary>
  /// Settings key for the indicator's visibility; the constructor reads IsVisible live and OnHide
  /// writes it back as false.
  /// </summary>
  [SettingsKey(typeof (EnvironmentSettings),
    "Memory usage indicator (in the status bar).")]
  public class MemoryUsageIndicatorSettings
  {
    /// <summary>
    /// Defaults to false, so the indicator stays hidden until a user turns it on.
    /// </summary>
    [SettingsEntry(false, "Whether to show the Memory Usage Indicator in the status bar of the application main window.")]
    public bool IsVisible;
  }

  public sealed class MemoryUsageIndicator : JetStatusBarIndicator, ITooltipProvider
  {
    private readonly JetBrains.Util.Lazy.Lazy<ITooltipManager> myTooltips;

    private readonly ISettingsStore mySettingsStore;
    
    /// <summary>
    /// Period between refresh ticks while the timer is enabled.
    /// </summary>
    private static readonly TimeSpan TimerUpdateValueInterval = TimeSpan.FromSeconds(2.0);

    /// <summary>
    /// When true, the constructor logs changes and firings of its properties and signals; as a
    /// readonly false, those branches are skipped.
    /// </summary>
    internal static readonly bool OptionTrace = false;


    /// <summary>
    /// Finalizer-driven signal: when an instance is finalized while myIsAlive is true, it fires
    /// myOnCollected and allocates a successor, so one pending instance keeps reporting later
    /// collections.
    /// </summary>
    private class GcMonitor
    {
      private readonly ISimpleSignal myOnCollected;
      private readonly Property<bool> myIsAlive;

      public GcMonitor(ISimpleSignal onCollected, Property<bool> isAlive)
      {
        myOnCollected = onCollected;
        myIsAlive = isAlive;
      }

      ~GcMonitor()
      {
        // Once isAlive turns false, no successor is created and the chain of signals stops.
        if (!myIsAlive.Value)
          return;
        
        myOnCollected.Fire();
        // The new instance is left unreferenced, so it becomes garbage at once and its own
        // finalizer runs after a later collection.
        new GcMonitor(myOnCollected, myIsAlive);
      }

    }

    
    /// <summary>
    /// Raw byte count read with GC.GetTotalMemory(false) each time the grouping event fires; it
    /// feeds the display text and the exact figure in the tooltip.
    /// </summary>
    private readonly Property<Int64> myMemoryUsageValue = new Property<Int64>("MemoryUsageValue");
   
    
    private readonly RichTextTipPainter myPresentation;

    
    /// <summary>
    /// Byte count formatted by StrFormatByteSize, shown in the painter and in bold in the tooltip.
    /// </summary>
    private readonly Property<string> myMemoryUsageValueText = new Property<string>("MemoryUsageValueText");


    /// <summary>
    /// Adds a line with total process virtual memory to the tooltip.
    /// </summary>
    private readonly bool myIsInInternalMode;

    
    /// <summary>
    /// Each DefineNext ends the previous popup's lifetime, so a new message replaces the old one;
    /// all of them end with the constructor's lifetime.
    /// </summary>
    private readonly SequentialLifetimes myLifetimesPopupMessage;

    
    private readonly IMainWindow myMainWindow;

    private readonly WindowsMessageHookManager myWindowsMessageHookManager;
    private readonly MainWindowPopupWindowContext myMainWindowPopupWindowContext;



    public MemoryUsageIndicator(
      [NotNull] Lifetime lifetime,
      [NotNull] IThreading invocator,
      [Optional] IStatusBar statusbar,
      IIsApplicationActiveState appactive,
      JetBrains.Util.Lazy.Lazy<ITooltipManager> tooltips,
      ISettingsStore settingsStore,
      ProductConfigurations productConfigurations,
      [Optional, CanBeNull] IMainWindow mainWindow,
      WindowsMessageHookManager windowsMessageHookManager,
      MainWindowPopupWindowContext mainWindowPopupWindowContext,
      [NotNull] IStatusBarColorsManager thememan)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");

      myTooltips = tooltips;
      mySettingsStore = settingsStore;

      // Without a status bar, the constructor stops after storing tooltips and settings, so no
      // bindings are made, myPresentation stays null and the indicator is never added.
      if (statusbar == null)
        return;

      if (thememan == null)
        throw new ArgumentNullException("thememan");

      myIsInInternalMode = productConfigurations.IsInternalMode();

      myMainWindow = mainWindow;
      myWindowsMessageHookManager = windowsMessageHookManager;
      myMainWindowPopupWindowContext = mainWindowPopupWindowContext;
      myLifetimesPopupMessage = new SequentialLifetimes(lifetime);

      // derived bindables
      IProperty<bool> isVisible = settingsStore.GetValueLive(lifetime,
        (Lifetime l, DataContexts dcs) => dcs.CreateOnApplicationWideState(l),
        (MemoryUsageIndicatorSettings s) => s.IsVisible);
      if (OptionTrace)
      {
        isVisible.LogChanges(lifetime, this);
        WindowlessControl.LogChanges(lifetime, this);
        myMemoryUsageValue.LogChanges(lifetime, this);
        myMemoryUsageValueText.LogChanges(lifetime, this);
      }
      

      /// Collection events report

      GroupingEvent evtRefreshCounters =
        invocator.GroupingEvents[Rgc.Invariant].CreateEvent(lifetime, "MemoryUsageIndicator.EvtUpdateValue",
          settingsStore.GetValue<UserInterfaceSettings, TimeSpan>(
            (Lifetime l, DataContexts dcs) => dcs.CreateOnApplicationWideState(l),
            (UserInterfaceSettings s) => s.UserInputDeferTime));
      // Fires once at construction, so a first sample is taken without waiting for a timer tick or
      // an activation change.
      evtRefreshCounters.IncomingDontProlongate.Fire();
      // Passing false reads the current total without forcing a collection; only the menu item and
      // double-click pass true.
      evtRefreshCounters.Outgoing.Advise(lifetime, () => { myMemoryUsageValue.Value = GC.GetTotalMemory(false); });
      
      if (OptionTrace)
        evtRefreshCounters.Outgoing.LogFirings(lifetime, this);


      /// Timer

      Timer timer = new Timer(lifetime, TimerUpdateValueInterval);
      // Ties timer.IsEnabled to both the activity state and the visibility setting, so no sampling
      // ticks arrive while the application is inactive or the indicator is hidden.
      PropertyBinding.CreateAndMultibinding(lifetime, appactive.IsApplicationActive, isVisible, timer.IsEnabled);

      if (OptionTrace)
      {
        timer.IsEnabled.LogChanges(lifetime, this);
        timer.Tick.LogFirings(lifetime, this);
      }

      
      /// Consumers

      myPresentation = new RichTextTipPainter(new RichTextBlock("\u2022 MB"), new RenderParams());
      // Turning the setting off sets WindowlessControl to null, so the painter is no longer the
      // indicator's drawn content.
      isVisible.FlowInto(lifetime, WindowlessControl, arg => arg ? Presentation : null);
      timer.Tick.FlowInto(lifetime, evtRefreshCounters.IncomingDontProlongate);
      // Activation changes also trigger a sample, so returning to the application refreshes the
      // number without waiting up to two seconds for a tick.
      appactive.IsApplicationActive.Change.FlowInto(lifetime, evtRefreshCounters.IncomingDontProlongate);
      myMemoryUsageValue.FlowInto(lifetime, myMemoryUsageValueText, Win32Declarations.StrFormatByteSize);
      myMemoryUsageValueText.FlowInto(lifetime, Presentation.RichTextBlock, arg => new RichText.RichText(arg));
      var colorBackgroundProperty = thememan.CurrentStatusBarColors.Second;
      var colorForegroundProperty = thememan.CurrentStatusBarColors.First;
      // While the timer is disabled, the foreground is set to the same color as the background, so
      // the text blends into it. The font always follows the system status font.
      PropertyBinding.Create3(lifetime, colorBackgroundProperty, colorForegroundProperty, timer.IsEnabled, Presentation.RenderParams,
        (colorForeground, colorBackground, isEnabled) => new RenderParams
          {
            NeutralBackgroundColor = colorBackground.GDIColor,
            NeutralForegroundColor = (isEnabled ? colorForeground : colorBackground).GDIColor,
            Font = SystemFonts.StatusFont
          });

      ContextMenu.Advise(lifetime, OnContextMenu);
      DoubleClick.Advise(lifetime, OnDoubleClick);
      TooltipProvider = this;

      // Added with the constructor's lifetime, after handlers and the tooltip provider are
      // attached, so the indicator appears fully wired.
      statusbar.Indicators.Add(lifetime, this);
    }


    public RichTextTipPainter Presentation
    {
      get { return myPresentation; }
    }


    /// <summary>
    /// "Collect Garbage" forces a full collection through GetTotalMemory(true) and discards the
    /// result; the shown number updates only at the next sample.
    /// </summary>
    private void OnContextMenu(ContextMenuEventArgs args)
    {
      args.ShowMenu((lifetime, menu) =>
        {
          menu.SetItems(
            new SimpleMenuItem("Collect Garbage", () => GC.GetTotalMemory(true)),
            SimpleMenuItem.CreateSeparator(),
            new SimpleMenuItem("Hide", OnHide)
            );
        }
      );
    }


    private void OnHide()
    {
      // Writes false to the setting; the live isVisible binding then clears the drawn content and
      // disables the timer, and the popup tells where to turn it back on.
      mySettingsStore.SetValue(mySettingsStore.DataContexts.Empty, (MemoryUsageIndicatorSettings s) => s.IsVisible, false);

      RichText.RichText msg = new RichText.RichText("You can turn the indicator back on at the Menu ");
      msg.Append("ReSharper – Options / Environment / General", new TextStyle(FontStyle.Bold));
      msg.Append(".");

      ShowPopupMessage(msg);
    }


    /// <summary>
    /// Forces a full collection, then confirms it with a popup; the displayed value refreshes at
    /// the next sample, not here.
    /// </summary>
    private void OnDoubleClick()
    {
      GC.GetTotalMemory(true);
      ShowPopupMessage("Garbage Collected");
    }


    /// <summary>
    /// Shows the text as a tooltip docked to the main window through a docking layouter with the
    /// two anchor pairs listed; starting a new popup ends the previous one's lifetime.
    /// </summary>
    private void ShowPopupMessage(RichText.RichText text)
    {
      myLifetimesPopupMessage.DefineNext((dt, lt) =>
        myTooltips.Value.Show(dt, text,
          myMainWindowPopupWindowContext.Create(lt).OverrideLayouter(lt, ltl => new DockingLayouter(ltl,
            WindowAnchoringRect.AnchorToMainWindowSafe(ltl, myMainWindow, myWindowsMessageHookManager),
            new[]
              {
                new Anchoring2D(Anchoring.Middle + 1, Anchoring.Middle + 1),
                new Anchoring2D(Anchoring.Middle, Anchoring.Middle)
              }))));
    }


    #region Implementation of ITooltipProvider

    /// <summary>
    /// Gets tooltip content for the specified point. In case tooltip is being shown already, it will not be dismissed until
    /// a new tooltip with equal text is returned (or tooltip info has zero-tooltip equal to the currently visible tooltip).
    /// </summary>
    /// <param name="lifetime">Lifetime of point hover state.</param>
    /// <param name="point">Hovered point in source coordinates.</param>
    /// <returns>Tooltip info or null.</returns>
    ITooltipInfo ITooltipProvider.GetTooltip(Lifetime lifetime, Point point)
    {
      // A null Presentation means the constructor returned early for lack of a status bar; points
      // outside the painted bounds get no tooltip.
      if (Presentation == null || !Presentation.Bounds.Contains(point))
        return null;

      RichText.RichText text = new RichText.RichText("Managed memory: ");
      text.Append(myMemoryUsageValueText.Value, new TextStyle(FontStyle.Bold));
      // With N0 formatting, a value of 123456789 reads " (123,456,789 bytes)" in an English
      // culture.
      text.Append(String.Format(" ({0:N0} bytes)", myMemoryUsageValue.Value));

      if (myIsInInternalMode)
        text.Append(
          String.Format("\nTotal memory available to the process: {0}",
            Win32Declarations.StrFormatByteSize((long)MemoryUtil.GetTotalVirtualMemory())));

      // The tooltip is tied to the painter's bounds, so it stays valid while the pointer is within
      // them.
      return new TooltipInfo(text, Presentation.Bounds);
    }

    #endregion
  }
}
