/*
 * Shows hover tooltips from thread mouse and keyboard hooks and also shows explicit tooltips on
 * request. Each new cursor position asks the finders, in priority order, for an element under the
 * cursor. If one is found and no session is active, a session lifetime is started in
 * myCurrentTooltipLifetimes. That session sets myCurrentTooltip and queues CreateTooltipView after
 * the system hover delay, and CreateTooltipView builds and shows the popup. Esc, mouse buttons,
 * the cursor leaving the tool area and the end of the component lifetime all end the session
 * through DestroyTooltip. ITooltipManager.Show displays a tooltip under its caller's lifetime,
 * outside myCurrentTooltip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Windows;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Threading;
using JetBrains.UI.Application;
using JetBrains.UI.Components.Theming;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.Interop;
using JetBrains.UI.PopupWindowManager;
using JetBrains.UI.Theming;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace JetBrains.UI.Tooltips
{
  /// <summary>
  /// The tooltips manager responsible for showing the tooltips in the application.
  /// </summary>
  [ShellComponent]
  public class TooltipManagerComponent : ITooltipManager
  {
    /// <summary>
    /// Component lifetime; the hooks, the live finder list and every tooltip session are bound to
    /// it.
    /// </summary>
    [NotNull]
    private readonly Lifetime myLifetime;
    /// <summary>
    /// Set and cleared only by the bracket in OnMouseMove_CheckCreate, so non-null means a session
    /// exists, though its view may not be created yet.
    /// </summary>
    [CanBeNull]
    private CurrentTooltipElementData myCurrentTooltip;
    /// <summary>
    /// DefineNext ends the previous lifetime before starting a new one, so at most one hover
    /// tooltip session is alive at a time.
    /// </summary>
    [NotNull]
    private readonly SequentialLifetimes myCurrentTooltipLifetimes;
    /// <summary>
    /// Kept live and ordered by descending Priority, so a finder with priority 10 is asked before
    /// one with priority 5.
    /// </summary>
    [NotNull]
    private readonly IEnumerable<IFindTooltipElementsAtCursor> myFinders;



    /// <summary>
    /// Grace radius of the mouse cursor around the "dismissed by Esc" position.
    /// </summary>
    [PublicAPI]
    public static readonly double TooltipDismissedWithEscGraceRadius = 64;

    /// <summary>
    /// Position of the cursor (screen coordinates) when last tooltip was dismissed using ESC.
    /// </summary>
    /// <remarks>
    /// Used to keep the tooltip dismissed when the user hovers the same element again.
    /// </remarks>
    [CanBeNull]
    private Point? myScreenCursorPositionWhenDismissedWithEsc;

    /// <summary>
    /// Hide flags passed to the popup manager for hover tooltips created in CreateTooltipView.
    /// </summary>
    [NotNull]
    public static readonly HideFlags HideFlagsDefault = HideFlags.All;
    /// <summary>
    /// Margin reported to callers is the view border plus its padding.
    /// </summary>
    [NotNull]
    private static readonly Size myContentMarging = TipControlView.Dim.Border + TipControlView.Dim.Padding;
    /// <summary>
    /// Static, so hover and explicit tooltips of every instance share one mutex when creating
    /// popups.
    /// </summary>
    [NotNull]
    private static readonly PopupWindowMutex myPopupWindowMutex = new PopupWindowMutex();

    /// <summary>
    /// Uses the Windows mouse hover time; a system value of 400 becomes a 400 ms delay before the
    /// view is created.
    /// </summary>
    TimeSpan ITooltipManager.HoverDelay
    {
      get { return TimeSpan.FromMilliseconds(System.Windows.Forms.SystemInformation.MouseHoverTime); }
    }

    Size ITooltipManager.ContentMargin
    {
      get { return myContentMarging; }
    }

    RenderParams ITooltipManager.RenderParams
    {
      get { return TipControlView.RenderParams; }
    }


    PopupWindowMutex ITooltipManager.PopupWindowMutex
    {
      get { return myPopupWindowMutex; }
    }

    /// <summary>
    /// A null isApplicationActiveState is allowed here but makes ShowCore throw.
    /// </summary>
    public TooltipManagerComponent([NotNull] Lifetime lifetime, [NotNull] JetBrains.Threading.IThreading threading, [Optional, CanBeNull] IIsApplicationActiveState isApplicationActiveState, [Optional] IMainWindow mainwin, [NotNull] PopupWindowManager.PopupWindowManager popupWindowManager, [NotNull] MainWindowPopupWindowContext mainWindowPopupWindowContext, [NotNull] IViewable<IFindTooltipElementsAtCursor> finders, [NotNull] ITheming theming)
    {
      myLifetime = lifetime;
      this.myThreading = threading;
      myTheming = theming;

      new SequentialLifetimes(myLifetime);
      myIsApplicationActiveState = isApplicationActiveState;
      myMainWindow = mainwin;
      this.myPopupWindowManager = popupWindowManager;
      myMainWindowPopupWindowContext = mainWindowPopupWindowContext;
      myCurrentTooltipLifetimes = new SequentialLifetimes(lifetime);
      // The comparison is negated to sort by descending priority.
      myFinders = finders.ToLiveOrderedEnumerable<IFindTooltipElementsAtCursor, ExportFindTooltipElementsAtCursorAttruibute>(myLifetime, (α, β) => -α.Priority.CompareTo(β.Priority));

      // Called after every field is assigned, because the hooks it installs read those fields in
      // their callbacks.
      Init();
    }

    /// <summary>
    /// Captured at construction; both hook handlers return early when called on any other thread.
    /// </summary>
    private readonly JetDispatcher myDispatcher = JetDispatcher.CurrentDispatcher;

    protected virtual void Init()
    {
      // Both hooks are disposed when the component lifetime ends.
      myLifetime.AddDispose(new WindowsHook(HookType.WH_MOUSE, OnMouseAction));
      myLifetime.AddDispose(new WindowsHook(HookType.WH_KEYBOARD, OnKeyboardAction));

      // Ending the component lifetime also ends any active tooltip session.
      myLifetime.AddAction(DestroyTooltip);
    }

    #region Input event handling

    /// <summary>
    /// For this hook wParam carries the virtual key code; only Esc is acted on, and the method
    /// returns true on every path, including exceptions.
    /// </summary>
    private bool OnKeyboardAction(object sender, HookEventArgs e)
    {
      if (!myDispatcher.CheckAccess())
        return true;

      try
      {
        switch ((int) e.wParam)
        {
          case (int) VirtualKey.VK_ESCAPE:
            if (myCurrentTooltip != null && myCurrentTooltip.TooltipView != null)
            {
              // The position is recorded only when a view is visible, so pressing Esc during the
              // hover delay cancels the tooltip without suppressing it later.
              myScreenCursorPositionWhenDismissedWithEsc = (Point) User32Dll.Helpers.GetCursorInfo();
            }
            DestroyTooltip();

            break;
        }
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }

      return true;
    }

    /// <summary>
    /// Screen coordinates of the point where the mouse was before the last <see cref="WindowsMessages.WM_MOUSEMOVE"/>
    /// for which we hooked MOUSE action and checked for tooltips.
    /// </summary>
    private POINT myPtLastMouseMoveScreen;

    /// <summary>
    /// Button presses dismiss the tooltip; move-type messages at a new point may start a session.
    /// Every path returns true.
    /// </summary>
    private unsafe bool OnMouseAction(object sender, HookEventArgs args)
    {
      if (!myDispatcher.CheckAccess())
        return true;

      // HC_NOREMOVE messages are only peeked and not removed, so they are skipped here.
      if (args.HookCode == User32Dll.HC_NOREMOVE)
        return true;

      try
      {
        var message = (WindowsMessages) (int) args.wParam;
        switch (message)
        {
          case WindowsMessages.WM_LBUTTONDOWN:
          case WindowsMessages.WM_RBUTTONDOWN:
          case WindowsMessages.WM_XBUTTONDOWN:
            DestroyTooltip();
            break;

          // note: this event can occur often, one after each movement
          case WindowsMessages.WM_SETCURSOR:
          case WindowsMessages.WM_NCMOUSEMOVE:
          case WindowsMessages.WM_MOUSEMOVE:
            MOUSEHOOKSTRUCT* pMouseHook = args.GetMouseHookStruct();

            // ignore move events that we've already processed
            if (pMouseHook->pt == myPtLastMouseMoveScreen)
              break;
            // The same point often arrives as WM_SETCURSOR and then WM_MOUSEMOVE; remembering it
            // means each point is processed only once.
            myPtLastMouseMoveScreen = pMouseHook->pt;

            // note: this is the only place we create a new tip session; any destruction must not rely on the old session
            Lifetimes.Define(myLifetime, "PossibleTooltipSession", delegate(LifetimeDefinition defPossible, Lifetime lifePossible)
            {
              // Finders get the possible-session lifetime, so anything they tie to it ends when no
              // tooltip is shown for this point.
              ITooltipElement elemHover = null;

              // try to find the tooltip for the cursor until one of the finder succeeds
              using (IEnumerator<IFindTooltipElementsAtCursor> enumerator = myFinders.GetEnumerator())
                while (enumerator.MoveNext())
                {
                  elemHover = enumerator.Current.TryFindElementUnderCursor(lifePossible, pMouseHook);
                  if (elemHover != null)
                    break;
                }

              // Checking destruction first clears myCurrentTooltip when the cursor has left the
              // old tool area, which lets the creation condition accept the new element.
              OnMouseMove_CheckDestroy((Point) pMouseHook->pt);
              if (elemHover != null)
                OnMouseMove_CheckCreate(defPossible, elemHover);
              else
                defPossible.Terminate();
            });

            break;
        }
      }
      catch (Exception ex)
      {
        // The exception is logged later through the dispatcher instead of inside the hook
        // callback.
        JetDispatcher.CurrentDispatcher.BeginInvoke("Byrujyb", () => Logger.LogException(ex));
      }

      return true;
    }

    /// <summary>
    /// Either ends the possible lifetime or turns it into the next sequential session, tied to it
    /// through Lifetimes.Synchronize.
    /// </summary>
    private void OnMouseMove_CheckCreate([NotNull] LifetimeDefinition defPossible, [NotNull] ITooltipElement elemHover)
    {
      if (defPossible == null)
        throw new ArgumentNullException("defPossible");
      if (elemHover == null)
        throw new ArgumentNullException("elemHover");

      if (!OnMouseMove_CheckCreate_Condition(elemHover))
      {
        defPossible.Terminate();
        return;
      }

      myCurrentTooltipLifetimes.DefineNext((defNext, lifeNext) =>
      {
        // the tooltip proper lives as long as this lifetime
        Lifetimes.Synchronize(defPossible, defNext);

        // myCurrentTooltip lives exactly as long as the session, so DestroyTooltip clears it by
        // ending the lifetime.
        lifeNext.AddBracket(
          () => { myCurrentTooltip = new CurrentTooltipElementData(elemHover, defNext); },
          () => { myCurrentTooltip = null; });

        // The queued creation is bound to lifeNext, so a session ended before the hover delay
        // never creates its view.
        myThreading.GroupingEvents[Rgc.Guarded].QueueAtShort(lifeNext, "CreateTooltip", ((ITooltipManager) this).HoverDelay, CreateTooltipView);
      });
    }


    /// <summary>
    /// Refuses a new tooltip while a session exists, near the last Esc dismissal, or when the
    /// element's own point fails its hit test.
    /// </summary>
    private bool OnMouseMove_CheckCreate_Condition([NotNull] ITooltipElement elemHover)
    {
      if (elemHover == null)
        throw new ArgumentNullException("elemHover");

      if (myCurrentTooltip != null)
        return false;

      if (myScreenCursorPositionWhenDismissedWithEsc != null)
      {
        // Ignore the element under the cursor if it's the same it was before we dismissed the tooltip with Esc.

        var diff = (Size) (elemHover.OriginalPointScreen - (Size) myScreenCursorPositionWhenDismissedWithEsc.Value);
        // Esc at (100,100) and an element point at (140,130) give diff (40,30) and a length of 50,
        // which is within 64, so the tooltip is suppressed. A point at (200,100) gives 100, which
        // passes.
        var diffLen = Math.Sqrt(diff.Width*diff.Width + diff.Height*diff.Height);
        if (diffLen <= TooltipDismissedWithEscGraceRadius)
          return false;
      }

      // Once the cursor is outside the radius the memory is cleared, so returning to that spot
      // later shows tooltips again.
      myScreenCursorPositionWhenDismissedWithEsc = null;

      // check hit test
      if (!elemHover.TooltipInfo.HitTestToolArea(elemHover.OriginalPointClient))
      {
        // A finder whose tool area does not contain its own point is logged as an error, and no
        // tooltip is shown.
        var ex =
          new InvalidOperationException(string.Format(
            "The tool area {2} described by the {0} tool info must include the point {1} for which the info was requested.",
            elemHover, elemHover.OriginalPointClient,
            elemHover.TooltipInfo is TooltipInfo ? ((TooltipInfo) elemHover.TooltipInfo).ToolArea.ToString() : "[no data]"));
        Logger.LogException(ex);
        return false;
      }
      return true;
    }

    /// <summary>
    /// Ends the session when its element is no longer valid or the given screen point falls outside
    /// its tool area.
    /// </summary>
    private void OnMouseMove_CheckDestroy(Point ptScreen)
    {
      // no current tooltip -> no all clear needed
      if (myCurrentTooltip == null)
        return;

      // check condition
      if (!myCurrentTooltip.TooltipElement.IsValid() ||
          !myCurrentTooltip.TooltipElement.TooltipInfo.HitTestToolArea(myCurrentTooltip.TooltipElement.ScreenToClient(ptScreen)))
      {
        DestroyTooltip();
      }
    }

    #endregion

    #region Private tooltip management

    private readonly IThreading myThreading;
    [CanBeNull]
    private readonly IIsApplicationActiveState myIsApplicationActiveState;
    [CanBeNull]
    private readonly IMainWindow myMainWindow;
    [NotNull]
    private readonly ITheming myTheming;

    /// <summary>
    /// Runs after the hover delay, so it re-checks validity, whether tooltips can be shown, and the
    /// hit test against the current cursor position rather than the hook's point.
    /// </summary>
    private void CreateTooltipView()
    {
      // no old info, no content view -> hide any tooltip windows
      bool bDestroyTooltip = myCurrentTooltip == null || !myCurrentTooltip.TooltipElement.IsValid() ||
                             !TipControlView.GetCanShowTooltips(myIsApplicationActiveState);

      // hittest failed? -> hide
      if (!bDestroyTooltip &&
          !myCurrentTooltip.TooltipElement.TooltipInfo.HitTestToolArea(
            myCurrentTooltip.TooltipElement.ScreenToClient(User32Dll.Helpers.GetCursorInfo())))
      {
        bDestroyTooltip = true;
      }

      // no infos or toolinfo -> hide
      if (bDestroyTooltip)
      {
        DestroyTooltip();
        return;
      }

      // ok, looks like the client still wants us to display the tooltip

      // the tooltip I was asked about
      IPopupLayouter popupLayouter = myCurrentTooltip.TooltipElement.TooltipInfo.Layouter;

      // create the window context; use supplied one or create user our own
      IPopupWindowContext context = myCurrentTooltip.TooltipElement.TooltipInfo.PopupWindowContext;
      // Without a supplied context, the main window context docks the popup to an 8 by 8 rect at
      // the current mouse position, for the session's lifetime.
      if (context == null)
      {
        // create our own
        context = myMainWindowPopupWindowContext.Create(myCurrentTooltip.LifetimeDefinition.Lifetime).OverrideLayouter(myCurrentTooltip.LifetimeDefinition.Lifetime, (Lifetime lifeLay) =>
        {
          return new DockingLayouter(
            lifetime: lifeLay,
            anchor: StaticAnchoringRect.FromCurrentMousePosition(lifeLay, new Size(8, 8)));
        });
      }

      // override layouter from the tooltip info if specified
      if (popupLayouter != null)
        context = context.OverrideLayouter(myCurrentTooltip.LifetimeDefinition.Lifetime, (_) => popupLayouter);

      // create the view
      IWindowlessControl winlessPainter = myCurrentTooltip.TooltipElement.TooltipInfo.Painter;

      // Theme defaults are filled in only when the painter's params are still Empty, so params a
      // painter set itself are kept.
      var rphaveme = winlessPainter as IHaveRenderParams;
      if (rphaveme != null)
        if (rphaveme.RenderParams.Value == RenderParams.Empty)
          rphaveme.RenderParams.Value = new RenderParams
          {
            ExpectedBackgroundColorHint = myTheming.GetCurrentColorTheme().GetGDIColor(ThemeColor.TooltipBackground),
            Font = (Font)myTheming.TipFont.Value,
            NeutralForegroundColor = myTheming.GetCurrentColorTheme().GetGDIColor(ThemeColor.TooltipForeground),
            Mnemonics = HotkeyPrefix.None,
            Trimming = StringTrimming.EllipsisPath
          };

      // The view is disposed with the session, and the popup below is bound to the same
      // definition.
      myCurrentTooltip.TooltipView = new TipControlView(winlessPainter, myTheming.GetCurrentColorTheme(), myMainWindow);
      myCurrentTooltip.LifetimeDefinition.Lifetime.AddDispose(myCurrentTooltip.TooltipView);

      IPopupWindow popupWindow = myPopupWindowManager.CreatePopupWindow(
          myCurrentTooltip.LifetimeDefinition, myCurrentTooltip.TooltipView, context, HideFlagsDefault, false, myPopupWindowMutex);
      popupWindow.ShowWindow();
    }

    /// <summary>
    /// Ends the current session, which clears myCurrentTooltip through its bracket and disposes any
    /// view.
    /// </summary>
    private void DestroyTooltip()
    {
      myCurrentTooltipLifetimes.TerminateCurrent();
    }

    #endregion

    #region ITooltipManager Members

    /// <inheritdoc cref="IPopupWindowManager.Show"/>
    IPopupWindow ITooltipManager.Show(LifetimeDefinition lifetimeDefinition, IWindowlessControl painter, IPopupWindowContext context, HideFlags hideflags, TimeSpan timeout)
    {
      // Explicit tooltips bypass the hover session logic entirely.
      return ShowCore(lifetimeDefinition, painter, context, hideflags, timeout);
    }

    #endregion

    /// <inheritdoc cref="ITooltipManager.Show"/>
    protected virtual IPopupWindow ShowCore([NotNull] LifetimeDefinition lifetimeDefinition, [NotNull] IWindowlessControl painter, [NotNull] IPopupWindowContext context, HideFlags hideflags, TimeSpan timeout)
    {
      if (lifetimeDefinition == null) throw new ArgumentNullException("lifetimeDefinition");
      if (painter == null) throw new ArgumentNullException("painter");
      if (context == null) throw new ArgumentNullException("context");

      // A null active-state object marks a non-UI host, where explicit tooltips cannot be shown.
      if (myIsApplicationActiveState == null)
        throw new InvalidOperationException("Cannot show tooltips when the application is not actually an UI application.");

      // A zero timeout selects TipControlView.DefaultTimeout.
      var view = new TipControlView(painter, myTheming.GetCurrentColorTheme(), myMainWindow)
      {
        Timeout = (timeout != TimeSpan.Zero ? timeout : TipControlView.DefaultTimeout),
      };
      lifetimeDefinition.Lifetime.AddDispose(view);

      var popup = new PopupFormController(lifetimeDefinition, view, context, hideflags, false, myPopupWindowMutex, myIsApplicationActiveState, null, myPopupWindowManager)
      {
        HideMethod = FormHideMethod.Closing,
      };

      // Try to display the tooltip. If it fails, clean the lifetime.
      if (!popup.ShowWindow())
      {
        // When showing fails, ending the caller's lifetime disposes the view; the popup object is
        // still returned.
        lifetimeDefinition.Terminate();
      }

      return popup;
    }

    private readonly JetBrains.UI.PopupWindowManager.PopupWindowManager myPopupWindowManager;
    private readonly JetBrains.UI.PopupWindowManager.MainWindowPopupWindowContext myMainWindowPopupWindowContext;

    #region Implementation details

    /// <summary>
    /// Data for the current hover session; TooltipView stays null until CreateTooltipView runs.
    /// </summary>
    private class CurrentTooltipElementData
    {
      [NotNull] public readonly ITooltipElement TooltipElement;
      [NotNull] public readonly LifetimeDefinition LifetimeDefinition;
      [CanBeNull] public TipControlView TooltipView;

      public CurrentTooltipElementData([NotNull] ITooltipElement tooltipElement, [NotNull] LifetimeDefinition lifetimeDefinition)
      {
        if (tooltipElement == null) throw new ArgumentNullException("tooltipElement");
        if (lifetimeDefinition == null) throw new ArgumentNullException("lifetimeDefinition");

        this.TooltipElement = tooltipElement;
        LifetimeDefinition = lifetimeDefinition;
      }
    }

    #endregion
  }
}
