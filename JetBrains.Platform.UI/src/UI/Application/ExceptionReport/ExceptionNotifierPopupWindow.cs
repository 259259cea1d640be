/*
 * Shows a borderless, non-activating popup in tooltip colours that reports exceptions, either ones
 * still awaiting the user or ones already submitted, and hides it after roughly two and a half
 * seconds unless the mouse rests on it. The constructor builds a PopupFormController docked to the
 * main window. It then picks one of two table layouts, depending on whether any passed exception
 * is still Created, and that layout subscribes a handler to a signal of the owner component. Each
 * signal firing refreshes the labels and restarts the nested OpacityAnimation, whose timer lowers
 * the layered-window alpha until the popup is hidden. Hover, tracked from control events and raw
 * window messages, pauses the fade, clicks hide the popup, and Dispose ends the single lifetime
 * that owns the controller, the animation and the icon subscriptions.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.ExceptionReport;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.Extension;
using JetBrains.Interop.WinApi;
using JetBrains.UI.Icons;
using JetBrains.UI.PopupWindowManager;
using static JetBrains.UI.Resources.CommonThemedIcons;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.UI.Application.ExceptionReport
{
  public class ExceptionNotifierPopupWindow : Form, IConstrainableControl
  {
    /// <summary>
    /// Size fixed in the constructor from the chosen layout (400x100 for pending exceptions, 400x60
    /// for submitted ones) and handed to the layouter by GetDesiredSize.
    /// </summary>
    private readonly Size myDesiredSizeSnapshot;
    [NotNull] private readonly OpacityAnimation myOpacityAnimation;
    [NotNull] private readonly PopupFormController myPopupWindow;
    /// <summary>
    /// Static, so one mutex object is shared by every instance of this popup.
    /// </summary>
    [NotNull] private static readonly PopupWindowMutex myPopupWindowMutex = new PopupWindowMutex();
    private bool myMouseHover;

    private bool IsMouseHover
    {
      get { return myMouseHover; }
      // Only real transitions act, and only while the popup is visible; repeated mouse-move
      // messages with the same state do nothing.
      set
      {
        if (myMouseHover == value) return;
        myMouseHover = value;
        if (!myPopupWindow.Visible) return;
        // Entering pauses the fade at full opacity and stops the owner's blinking. Leaving calls
        // Start, which resets the stopwatch, so the fade begins again from 255 rather than
        // resuming.
        if (myMouseHover)
        {
          myOpacityAnimation.Pause();
          myOwner.StopBlinking();
        }
        else
        {
          myOpacityAnimation.Start();
        }
      }
    }

    [NotNull] private readonly SubmitToTrackerExceptionReportServiceComponent myOwner;
    /// <summary>
    /// Fired once the layout is built, so the layouter asks GetDesiredSize for the new size.
    /// </summary>
    [NotNull] private readonly ISimpleSignal myWantsResize = new SimpleSignal("WantsResize");
    private readonly IWin32Window myMainWindow;
    /// <summary>
    /// Root lifetime for the window: the popup controller's lifetime, the opacity animation and the
    /// themed-icon subscriptions all hang off it, and Dispose terminates it.
    /// </summary>
    [NotNull] private readonly ObsoleteLifetimeAndDefinitionAtTheSameTime myDisposables = (ObsoleteLifetimeAndDefinitionAtTheSameTime)Lifetimes.Define(EternalLifetime.Instance, "ExceptionNotifierPopupWindow").EnsureEverTerminated_FreeThreaded("ExceptionNotifierPopupWindow");

    public bool AutoActivate { get; set; }
    /// <summary>
    /// Most recent Created exception shown by the pending layout; the mute link reads and updates
    /// it.
    /// </summary>
    [NotNull] private readonly IProperty<ExceptionData> myLastException = new Property<ExceptionData>("LastException");


    public ISimpleSignal WantsResize
    {
      get { return myWantsResize; }
    }

    public ExceptionNotifierPopupWindow([NotNull] SubmitToTrackerExceptionReportServiceComponent submitToTrackerExceptionReportServiceComponent, IApplicationDescriptor product, [CanBeNull] IWin32Window parentwindow, IIsApplicationActiveState isApplicationActiveState, [CanBeNull] WindowsMessageHookManager windowsMessageHookManager, [CanBeNull] JetBrains.UI.PopupWindowManager.PopupWindowManager popupWindowManager, System.Collections.Generic.IEnumerable<ExceptionData> exceptions, IThemedIconManager thicman)
    {
      myOwner = submitToTrackerExceptionReportServiceComponent;
      
      // No border or caption; OnPaint draws a one-pixel frame itself, and the one-pixel Padding
      // below keeps the docked panel from covering that frame.
      FormBorderStyle = FormBorderStyle.None;
      MinimumSize = Size.Empty;

      // Tooltip system colours; OnPaint also uses ForeColor for the frame.
      BackColor = SystemColors.Info;
      ForeColor = SystemColors.InfoText;

      Padding = new Padding(1);

      PopupFormController popup = null;
      StaticMainWindow staticMainWindow = null;
      try
      {
        // A failure here is only logged, and the constructor then returns before any popup
        // controller, animation or layout is created.
        staticMainWindow = new StaticMainWindow(parentwindow);
      }
      catch (Exception ex)
      {
        Logger.LogExceptionSilently(ex);
      }
      if (staticMainWindow == null)
        return;

      // Nested lifetime under myDisposables, so terminating the window's lifetime also tears down
      // the popup controller and its layouter.
      Lifetimes.Define(myDisposables, "ExceptionNotifierPopup", (defPopup, lifePopup) =>
      {
          // The docking layouter anchors to the main window and receives two anchorings,
          // far-inside on both axes first and near-inside second, to place the form.
          popup = new PopupFormController(defPopup, this,
                                          new EmptyPopupWindowContext(lifePopup).OverrideLayouter(lifePopup, lifePopupLayouter =>
                                            new DockingLayouter(lifePopupLayouter,
                                                                WindowAnchoringRect.AnchorToMainWindowSafe(lifePopupLayouter, staticMainWindow, windowsMessageHookManager),
                                                                new[]
                                                                  {
                                                                    new Anchoring2D(Anchoring.FarInside, Anchoring.FarInside),
                                                                    new Anchoring2D(Anchoring.NearInside, Anchoring.NearInside)
                                                                  }, 32, false)),
                                          HideFlags.None, false, myPopupWindowMutex, isApplicationActiveState, null, popupWindowManager)
                            {
                              // Hiding toggles visibility rather than closing the form, so the
                              // same form can be shown again on the next signal.
                              HideMethod = FormHideMethod.Visibility
                            };
      });
      myPopupWindow = popup;
      
      myOpacityAnimation = new OpacityAnimation(this);
      // Registered with the window lifetime so the animation's timer is disposed with the window.
      myDisposables.AddDispose(myOpacityAnimation);

      var exceptionList = exceptions.ToList();
      // If even one exception is still Created, the pending layout wins and submitted ones are
      // ignored. For example, two submitted and one Created give the pending layout with a 400x100
      // size.
      if (exceptionList.Any(ex => ex.StatusProperty.Value == ExceptionDataStatus.Created))
      {
        InitPendingExceptionsLayout(product, exceptionList.Where(ex => ex.StatusProperty.Value == ExceptionDataStatus.Created), thicman);
        myDesiredSizeSnapshot = new Size(400, 100);
      }
      else
      {
        // The submitted set is copied into a list here, so its count stays fixed at whatever was
        // submitted or submitted-muted when the window was built.
        InitSubmittedExceptionsLayout(product, exceptionList.Where(ex => ex.StatusProperty.Value == ExceptionDataStatus.Submited || ex.StatusProperty.Value == ExceptionDataStatus.SubmittedMuted).ToList(), thicman);
        myDesiredSizeSnapshot = new Size(400, 60);
      }

      WantsResize.Fire();
      // The parent is also stored for CreateParams, which makes it the native parent when the
      // window is still valid.
      this.SetOwnerReliable(parentwindow);
      myMainWindow = parentwindow;
    }

    /// <summary>
    /// Builds a two-column grid: an auto-sized icon column and a 100-pixel text column. A bold
    /// header sits in the first row and a description in the second. Clicks and mouse movement on
    /// the labels go to the same handlers as the form itself, so the labels do not swallow hover or
    /// click.
    /// </summary>
    private void InitSubmittedExceptionsLayout(IApplicationDescriptor applicationDescriptor, System.Collections.Generic.ICollection<ExceptionData> submittedExceptions, IThemedIconManager thicman)
    {
      Controls.Add(new TableLayoutPanel
                     {
                       Dock = DockStyle.Fill,
                       AutoSize = false
                     }.With(panel =>
                     {
                       panel.ColumnStyles.Add(new ColumnStyle { SizeType = SizeType.AutoSize });
                       panel.ColumnStyles.Add(new ColumnStyle { SizeType = SizeType.Absolute, Width = 100 });
                       panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                       panel.RowStyles.Add(new RowStyle(SizeType.Percent, Height = 30));

                       var headerLabel = new Label
                                           {
                                             Dock = DockStyle.Fill,
                                             AutoSize = false,
                                             Font = new Font(Font, FontStyle.Bold),
                                             TextAlign = ContentAlignment.MiddleLeft
                                           };
                       headerLabel.MouseMove += (sender, eventArgs) => HandleMouse();
                       headerLabel.MouseLeave += (sender, eventargs) => HandleMouse();
                       headerLabel.MouseClick += HandleClick;
                       panel.Controls.Add(headerLabel, 1, 0);

                       var descriptionLabel = new Label
                                                {
                                                  Dock = DockStyle.Fill,
                                                  AutoSize = false
                                                };
                       descriptionLabel.MouseClick += HandleClick;
                       descriptionLabel.MouseMove += (sender, eventArgs) => HandleMouse();
                       descriptionLabel.MouseLeave += (sender, eventargs) => HandleMouse();
                       panel.Controls.Add(descriptionLabel, 1, 1);

                       var picturebox = new PictureBox
                                          {
                                            SizeMode = PictureBoxSizeMode.Normal,
                                            AutoSize = true,
                                            Dock = DockStyle.Fill
                                          };

                       // Keeps the picture box image in step with the themed icon bitmap for as
                       // long as the window lifetime lives, so a theme change swaps the image.
                       thicman.GetIcon<Success>()
                         .LiveGdipBitmapNotSure()
                         .Change.Advise_HasNew(myDisposables, args => picturebox.Image = args.New);
                       panel.Controls.Add(picturebox, 0, 0);

                       // Runs for each batch of submitted exceptions that the owner signals;
                       // batches without any Submited or SubmittedMuted entry are ignored.
                       Action<System.Collections.Generic.IEnumerable<ExceptionData>> onActiveExceptionsChanged = value =>
                       {
                         if (!value.Any(v => v.StatusProperty.Value == ExceptionDataStatus.Submited ||
                                             v.StatusProperty.Value == ExceptionDataStatus.SubmittedMuted))
                         {
                           return;
                         }

                         // The signal subscription is not tied to the window lifetime, so a firing
                         // after disposal must stop here.
                         if (myPopupWindow.IsDisposed || IsDisposed)
                           return;
                         
                         int unreadCount = submittedExceptions.Count();
                         if (unreadCount == 0)
                         {
                           myPopupWindow.HideWindow();
                           return;
                         }
                         
                         // The text uses the fixed snapshot count with a plural suffix: one
                         // exception gives "Submitted 1 exception", three give "Submitted 3
                         // exceptions".
                         headerLabel.Text = string.Format("Submitted {0} exception{1}",
                                                         submittedExceptions.Count,
                                                         submittedExceptions.Count > 1 ? "s" : string.Empty);
                         descriptionLabel.Text = "Click here to open 'Recent exceptions' window";
                         if (!IsHandleCreated)
                           CreateHandle(); // Force handle creation to make this control compliant with force property awareness

                         // Restarts the fade from full opacity; the first tick shows the window.
                         myOpacityAnimation.Start();
                       };
                       myOwner.ExceptionsSubmittedSignal.Advise(onActiveExceptionsChanged);
                     }));
    }

    /// <summary>
    /// Same grid as the submitted layout plus a third auto-sized row holding a mute link. The
    /// exception list here is a deferred query over the constructor's list, so every count re-reads
    /// the current statuses.
    /// </summary>
    private void InitPendingExceptionsLayout(IApplicationDescriptor product, System.Collections.Generic.IEnumerable<ExceptionData> pendingExceptions, IThemedIconManager thicman)
    {
      Controls.Add(new TableLayoutPanel
                     {
                       Dock = DockStyle.Fill,
                       AutoSize = false
                     }.With(panel =>
                     {
                       panel.ColumnStyles.Add(new ColumnStyle { SizeType = SizeType.AutoSize });
                       panel.ColumnStyles.Add(new ColumnStyle { SizeType = SizeType.Absolute, Width = 100 });
                       panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                       panel.RowStyles.Add(new RowStyle(SizeType.Percent, Height = 75));
                       panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

                       var headerLabel = new Label
                                           {
                                             Dock = DockStyle.Fill,
                                             AutoSize = false,
                                             Font = new Font(Font, FontStyle.Bold),
                                             TextAlign = ContentAlignment.MiddleLeft
                                           };
                       headerLabel.MouseMove += (sender, eventArgs) => HandleMouse();
                       headerLabel.MouseLeave += (sender, eventargs) => HandleMouse();
                       headerLabel.MouseClick += HandleClick;
                       panel.Controls.Add(headerLabel, 1, 0);

                       var descriptionLabel = new Label
                                                {
                                                  Dock = DockStyle.Fill,
                                                  AutoSize = false
                                                };
                       descriptionLabel.MouseClick += HandleClick;
                       descriptionLabel.MouseMove += (sender, eventArgs) => HandleMouse();
                       descriptionLabel.MouseLeave += (sender, eventargs) => HandleMouse();
                       panel.Controls.Add(descriptionLabel, 1, 1);

                       panel.Controls.Add(new LinkLabel
                                            {
                                              Text = "Mute this exception",
                                              AutoSize = true,
                                              Dock = DockStyle.Fill,
                                              Padding = new Padding(0, 0, 0, 5)
                                            }.With(linkLabel =>
                                            {
                                              // Enabled only while the last shown exception is
                                              // still Created; it is re-evaluated on every change
                                              // of myLastException.
                                              myLastException.Change.Advise(() => linkLabel.Enabled = myLastException.Value != null && myLastException.Value.StatusProperty.Value == ExceptionDataStatus.Created);
                                              linkLabel.Click += (sender, args) =>
                                                                   {
                                                                     // Muting changes the exception's status, which also
                                                                     // removes it from later counts of pendingExceptions.
                                                                     // The link is disabled at once so it cannot be
                                                                     // clicked twice.
                                                                     if (myLastException.Value != null)
                                                                     {
                                                                       myLastException.Value.StatusProperty.Value = ExceptionDataStatus.Muted;
                                                                       linkLabel.Enabled = false;
                                                                     }
                                                                   };
                                            }), 1, 2);

                       var picturebox = new PictureBox
                                          {
                                            SizeMode = PictureBoxSizeMode.Normal,
                                            AutoSize = true,
                                            Dock = DockStyle.Fill
                                          };
                       thicman.GetIcon<ErrorOn>()
                         .LiveGdipBitmapNotSure()
                         .Change.Advise_HasNew(myDisposables, args => picturebox.Image = args.New);
                       panel.Controls.Add(picturebox, 0, 0);

                       Action<ExceptionData> onActiveExceptionChanged = value =>
                                                                          {
                                                                            // Only Created exceptions update the popup; a muted
                                                                            // or submitted one fired by the signal leaves the
                                                                            // window unchanged.
                                                                            if (value.StatusProperty.Value != ExceptionDataStatus.Created)
                                                                              return;
                                                                              
                                                                            // Stored before the disposal check, so the mute link
                                                                            // state follows the latest exception even if the
                                                                            // form is gone.
                                                                            myLastException.Value = value;
                                                                            if (myPopupWindow.IsDisposed || IsDisposed)
                                                                              return;

                                                                            // Counts the constructor's exceptions that are still
                                                                            // Created at this moment. For example, with three
                                                                            // initially pending and one since muted the count is
                                                                            // 2, which gives "An exception has occured again. (1
                                                                            // more unread)".
                                                                            int unreadCount = pendingExceptions.Count();
                                                                            if (unreadCount == 0)
                                                                            {
                                                                              // Nothing left unread, so the popup is hidden
                                                                              // instead of showing a stale message.
                                                                              myPopupWindow.HideWindow();
                                                                              return;
                                                                            }

                                                                            if (unreadCount == 1)
                                                                            {
                                                                              headerLabel.Text = string.Format("An exception has occured in {0}.", product.ProductName);
                                                                            }
                                                                            else
                                                                            {
                                                                              headerLabel.Text = string.Format("An exception has occured again. ({0} more unread)", unreadCount - 1);
                                                                            }
                                                                            descriptionLabel.Text = value.Message;
                                                                            if (!IsHandleCreated)
                                                                              CreateHandle(); // Force handle creation to make this control compliant with force property awareness

                                                                            myOpacityAnimation.Start();
                                                                          };
                       myOwner.ExceptionSignal.Advise(onActiveExceptionChanged);
                     }));
    }

    /// <summary>
    /// The form's own clicks go through the same handler as the labels'; exceptions are logged so
    /// none escape a window event.
    /// </summary>
    protected override void OnMouseClick(MouseEventArgs e)
    {
      try
      {
        base.OnMouseClick(e);
        HandleClick(this, e);
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    /// <summary>
    /// Left click hides the popup at once and opens the exception browser; right click only hides
    /// it; other buttons do nothing.
    /// </summary>
    private void HandleClick(object sender, MouseEventArgs e)
    {
      try
      {
        var component = myOwner;
        if (e.Button == MouseButtons.Left)
        {
          myOpacityAnimation.Hide();
          component.ShowExceptionBrowser();
        }
        else if (e.Button == MouseButtons.Right)
        {
          myOpacityAnimation.Hide();
        }
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    protected override void OnMouseEnter(EventArgs e)
    {
      try
      {
        base.OnMouseEnter(e);
        HandleMouse();
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
      try
      {
        base.OnMouseLeave(e);
        HandleMouse();
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    /// <summary>
    /// Hover is decided from the cursor's screen position against the form's desktop bounds, not
    /// from which control raised the event. Leaving a label for another label inside the form
    /// therefore keeps hover on.
    /// </summary>
    private void HandleMouse()
    {
      IsMouseHover = DesktopBounds.Contains(Cursor.Position);
    }

    /// <summary>
    /// The stored size is clamped to the limit the layouter offers, so a smaller limit shrinks the
    /// popup.
    /// </summary>
    public Size GetDesiredSize(IGraphicsContainer gc, Size limit)
    {
      return myDesiredSizeSnapshot.Constrain(limit);
    }

    public void SetLayout(LayoutResult layout)
    {
    }

    /// <summary>
    /// Terminating the lifetime after base disposal releases the animation, the popup controller
    /// and the icon subscriptions.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
      if (disposing)
        myDisposables.Terminate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      try
      {
        base.OnPaint(e);
        // Frame in ForeColor around the whole client area, in place of the removed system border.
        ControlPaint.DrawBorder(e.Graphics, ClientRectangle, ForeColor, ButtonBorderStyle.Solid);
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    /// <summary>
    /// Fades the window by timer: every 100 ms the opacity becomes 255 minus elapsed milliseconds
    /// divided by 10. When effects are off, the window stays fully opaque until the value drops
    /// below 5 and is then hidden.
    /// </summary>
    private class OpacityAnimation : IDisposable
    {
      [NotNull] private readonly ExceptionNotifierPopupWindow myWindow;
      [NotNull] private readonly Timer myTimer;
      [NotNull] private readonly ObsoleteLifetimeAndDefinitionAtTheSameTime myDisposables = (ObsoleteLifetimeAndDefinitionAtTheSameTime)Lifetimes.Define(EternalLifetime.Instance, "OpacityAnimation").EnsureEverTerminated_FreeThreaded("OpacityAnimation");
      [NotNull] private readonly Stopwatch myStopwatch = new Stopwatch();
      private bool myAnimate;
      private byte myOpacity;
      /// <summary>
      /// Values under 5 hide the popup. Any other value relayouts and shows it and sets the layered
      /// alpha, which is this value when animating and always 255 otherwise.
      /// </summary>
      private unsafe byte Opacity
      {
        get { return myOpacity; }
        set
        {
          myOpacity = value;
          if (myOpacity < 5)
          {
            if (myWindow.myPopupWindow.Visible)
              myWindow.myPopupWindow.HideWindow();
          }
          else
          {
            myWindow.PerformLayout();
            myWindow.myPopupWindow.ShowWindow();
            if (myAnimate)
              User32Dll.SetLayeredWindowAttributes((void*) myWindow.Handle, 0, myOpacity, SetLayeredWindowAttributesFlags.LWA_ALPHA);
            else
              User32Dll.SetLayeredWindowAttributes((void*) myWindow.Handle, 0, 255, SetLayeredWindowAttributesFlags.LWA_ALPHA);
          }
        }
      }

      public OpacityAnimation(ExceptionNotifierPopupWindow window)
      {
        // Fading is used only when Windows UI effects are on and the session is not a terminal
        // server session.
        myAnimate = SystemInformation.UIEffectsEnabled && !SystemInformation.TerminalServerSession;
        myWindow = window;
        myTimer = new Timer
                    {
                      Interval = 100
                    };
        myDisposables.Add(myTimer);
        myTimer.Tick += OnTick;
        // Once the handle exists, a screen below 24 bits per pixel also turns fading off; because
        // of &=, fading never comes back on.
        myWindow.HandleCreated += (sender, args) =>
                                    {
                                      var screen = Screen.FromHandle(myWindow.Handle);
                                      myAnimate &= screen.BitsPerPixel >= 24;
                                    };
      }

      /// <summary>
      /// Restarts elapsed time from zero so each call gives a full fade; the window becomes visible
      /// on the first tick.
      /// </summary>
      public void Start()
      {
        myStopwatch.Reset();
        myStopwatch.Start();
        myTimer.Start();
      }

      /// <summary>
      /// Stops the fade and sets full opacity, which also shows the window.
      /// </summary>
      public void Pause()
      {
        myTimer.Stop();
        Opacity = 255;
      }

      /// <summary>
      /// Stops the timer and sets opacity 0, which hides the popup if it is visible.
      /// </summary>
      public void Hide()
      {
        myTimer.Stop();
        Opacity = 0;
      }

      private void OnTick(object sender, EventArgs args)
      {
        // Guards against a tick that arrives after disposal or after the timer was stopped.
        if (myWindow.IsDisposed || !myTimer.Enabled)
          return;

        // Worked example: after 1000 ms the opacity is 155; at 2510 ms it is 4 and the popup
        // hides; at 2550 ms or later it is clamped to 0 and the timer stops.
        var opacityDelta = myStopwatch.ElapsedMilliseconds / 10;
        long newOpacity = 255 - opacityDelta;
        if (newOpacity < 0)
          newOpacity = 0;

        Opacity = (byte) newOpacity;
        if (newOpacity == 0)
          myTimer.Stop();
      }

      public void Dispose()
      {
        myDisposables.Terminate();
      }
    }

    #region WndProc Hacks
    
    /// <summary>
    /// Raw mouse messages also drive hover, covering cases where the managed enter and leave events
    /// do not fire. Exceptions are logged instead of escaping the message loop.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
      try
      {
        switch ((WindowsMessages)m.Msg)
        {
          case WindowsMessages.WM_MOUSEMOVE:
            IsMouseHover = true;
            break;
          case WindowsMessages.WM_MOUSELEAVE:
            IsMouseHover = false;
            break;
        }

        base.WndProc(ref m);
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    protected override CreateParams CreateParams
    {
      get
      {
        // The base style is replaced by one fixed value rather than combined with it. The extended
        // styles make the window layered for alpha fading, non-activating and a tool window.
        var createParams = base.CreateParams;
        createParams.Style = unchecked((int) 0x80000000);
        createParams.Caption = "Exception Popup";
        createParams.ExStyle = (int) (WindowExStyles.WS_EX_LAYERED | WindowExStyles.WS_EX_NOACTIVATE | WindowExStyles.WS_EX_TOOLWINDOW);
        // The native parent is set only when the stored main window is present and still a valid
        // window.
        if (myMainWindow != null && myMainWindow.IsValidWindow())
          createParams.Parent = myMainWindow.Handle;
        return createParams;
      }
    }

    protected override bool ShowWithoutActivation
    {
      // AutoActivate defaults to false, so by default the popup is shown without taking focus.
      get { return !AutoActivate; }
    }

    #endregion
  }
}
