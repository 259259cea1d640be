/*
 * Shows a borderless-free progress dialog whose labels, title, bar and cancel button follow the
 * public properties, so callers drive it by setting Title, DescriptionLine1/2, Value and
 * IsCancelable and read back IsUserCanceled. The constructor builds the gray layout; a
 * black-and-lime layout is also defined. Both layouts bind their controls with subscriptions owned
 * by Disposables, which Dispose terminates before the form itself goes away. Each layout keeps the
 * window centered on the main window through a layouter that is fed the current size on resize,
 * visibility change and handle creation. WndProc logs and swallows exceptions, and restores the
 * keyboard focus that was present before the window was shown.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.Extension;
using JetBrains.Interop.WinApi;
using JetBrains.Interop.WinApi.Declarations.Structures;
using JetBrains.UI.CommonControls;
using static JetBrains.UI.Options.Helpers.Controls;
using JetBrains.Util;
using JetBrains.Util.Special;
using JetBrains.WindowManagement;
using WinFormsLabel = JetBrains.UI.Options.Helpers.Controls.Label;
using Button = System.Windows.Forms.Button;


namespace JetBrains.UI.Application.Progress
{
  public class JetProgressWnd : Form, IConstrainableControl
  {
    /// <summary>
    /// Lifetime that owns every subscription and binding made with it below; terminated in Dispose
    /// so no handler fires against a disposed form.
    /// </summary>
    [NotNull]
    private readonly JetBrains.DataFlow.ObsoleteLifetimeAndDefinitionAtTheSameTime Disposables = JetBrains.DataFlow.Lifetimes.Define(JetBrains.DataFlow.EternalLifetime.Instance);
    /// <summary>
    /// Bar resolution: Value is a fraction scaled by this, so Value 0.25 becomes bar position 1024.
    /// </summary>
    private readonly int ProgressMaximum = 4096;
    /// <summary>
    /// Returned as WantsResize; nothing in this class fires it.
    /// </summary>
    private readonly ISimpleSignal myDummy = new SimpleSignal("Dummy");
    public readonly IProperty<string> DescriptionLine1 = new Property<string>("JetProgressWnd.DescriptionLine1", "");
    public readonly IProperty<string> DescriptionLine2 = new Property<string>("JetProgressWnd.DescriptionLine2", "");
    public readonly IProperty<bool> IsCancelable = new Property<bool>("IsCancelable", false).EnsureThisThread();
    /// <summary>
    /// Set to true by the cancel button and by any close of the form, including a programmatic
    /// Close, so callers cannot tell the two apart.
    /// </summary>
    public readonly IProperty<bool> IsUserCanceled = new Property<bool>("IsUserCanceled");

    public readonly IProperty<string> Title = new Property<string>("Title", "");
    /// <summary>
    /// Expected in the range 0 to 1; a value outside it gives a bar position outside 0..4096, which
    /// ProgressBar rejects with an exception.
    /// </summary>
    public readonly IProperty<double> Value = new Property<double>("JetProgressWnd.Value");
    private readonly IWin32Window myParentWindow;
    /// <summary>
    /// Native handle of the window that had focus just before this form was shown; set on
    /// WM_WINDOWPOSCHANGING and consumed on WM_WINDOWPOSCHANGED.
    /// </summary>
    private unsafe void* myHwndFocusBeforeShow;

    public JetProgressWnd([CanBeNull] IWin32Window parent, [NotNull] IApplicationDescriptor product)
    {
      if (product == null)
        throw new ArgumentNullException("product");
      // Kept for CreateParams, which runs later when the handle is created, so it must be stored
      // before any code forces handle creation.
      myParentWindow = parent;
      InitViewGray(product);
      WindowUtil.SetOwnerReliable(this, parent);
    }

    /// <summary>
    /// Builds a single auto-sized column of centered lime-on-black labels, a continuous bar and a
    /// small "x" cancel row, binding each to its property through Disposables.
    /// </summary>
    private void InitViewBlack([NotNull] IApplicationDescriptor product)
    {
      BackColor = Color.Black;
      ForeColor = Color.Lime;
      Icon = product.ProductIcon;
      Controls.Add(new TableLayoutPanel
        {
          AutoSize = true,
          AutoSizeMode = AutoSizeMode.GrowAndShrink,
          Dock = DockStyle.Fill
        }.With(tableLayoutPanel =>
          {
            tableLayoutPanel.AddRowChild(0, new WinFormsLabel("Title", FontStyle.Bold)
                {
                  ForeColor = Color.Lime,
                  TextAlign = ContentAlignment.MiddleCenter
                }.With(label => Title.FlowInto(Disposables, label.Text)));
            tableLayoutPanel.AddRowChild(0, new WinFormsLabel("Line1")
                {
                  ForeColor = Color.Lime,
                  TextAlign = ContentAlignment.MiddleCenter
                }.With(label => DescriptionLine1.FlowInto(Disposables, label.Text)));
            tableLayoutPanel.AddRowChild(0, new WinFormsLabel("Line2")
                {
                  ForeColor = Color.Lime,
                  TextAlign = ContentAlignment.MiddleCenter
                }.With(label => DescriptionLine2.FlowInto(Disposables, label.Text)));

            var progress = tableLayoutPanel.AddRowChild(0,
                                                        new ProgressBar
                                                          {
                                                            Minimum = 0,
                                                            Maximum = ProgressMaximum,
                                                            Height = 16,
                                                            Dock = DockStyle.Fill,
                                                            BackColor = Color.Black,
                                                            ForeColor = Color.Lime,
                                                            Style = ProgressBarStyle.Continuous
                                                          });
            // Scales the fraction into the bar: Value 0.5 times 4096 gives 2048; the int cast
            // truncates, so 0.9999 gives 4095.
            Value.Change.Advise_HasNew(Disposables, args => progress.Value = (int)(args.New*ProgressMaximum));
            Title.Change.Advise_HasNew(Disposables, args => Text = args.New);

            var gridLowLine = new TableLayoutPanel
              {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0),
                Padding = new Padding(0),
                Dock = DockStyle.Fill
              }.With(t => tableLayoutPanel.AddRowChild(0, t));
            // The whole cancel row is hidden, not just the button, so a non-cancelable window
            // shows no empty strip.
            IsCancelable.Change.Advise_HasNew(Disposables, args => gridLowLine.Visible = args.New);
            // Equal 50 spacers on both sides center the button in the row.
            gridLowLine.AddColumnChild(50, new Spacer());
            var cancelButton = gridLowLine.AddColumnChild(0, new Button
              {
                Width = 20,
                Height = 20,
                BackColor = Color.Black,
                ForeColor = Color.Lime,
                Anchor = AnchorStyles.Right,
                Dock = DockStyle.Right,
                Text = "x",
                Margin = new Padding(0, 0, 0, 2),
                Padding = new Padding(0),
                FlatStyle = FlatStyle.Flat
              });
            cancelButton.Click += (param0, param1) => IsUserCanceled.Value = true;
            // Making it the form's CancelButton lets Escape trigger the same click and so also set
            // IsUserCanceled.
            CancelButton = cancelButton;
            gridLowLine.AddColumnChild(50, new Spacer());
          }));

      Size = new Size(10, 10); // смысл в том чтобы задать сайз иначе "No OnSizeChanged after Handle Created"
      AutoSize = true;
      // GrowOnly lets the window widen for long text but never shrink back while it is open.
      AutoSizeMode = AutoSizeMode.GrowOnly;

      StartPosition = FormStartPosition.CenterParent;
      IPopupLayouter layouter = MainWindowLayouter.CreateCenteredMiddle(Disposables,
                                                                        PlatformObsoleteStatics.Instance
                                                                          .GetComponent<UIApplication>().MainWindow,
                                                                        PlatformObsoleteStatics.Instance
                                                                          .GetComponent<WindowsMessageHookManager>());
      // Pushes the current size into the layouter and applies the bounds it computes, so the
      // window stays centered over the main window whenever its size, visibility or handle
      // changes.
      EventHandler eventHandler = (param0, param1) =>
        {
          layouter.Size.Value = Size;
          Bounds = layouter.Layout.Value.Bounds;
        };
      SizeChanged += eventHandler;
      VisibleChanged += eventHandler;
      HandleCreated += eventHandler;
    }

    /// <summary>
    /// Builds the fixed-size gray dialog: two left-aligned description lines over a row holding the
    /// bar and a Cancel button, all sized to fit inside the 412x120 default.
    /// </summary>
    private void InitViewGray([NotNull] IApplicationDescriptor product)
    {
      Icon = product.ProductIcon;
      // This subscription has no lifetime argument, unlike the one made in the inner row.
      Title.Change.Advise_HasNew(args => Text = args.New);
      MinimizeBox = false;
      MaximizeBox = false;
      FormBorderStyle = FormBorderStyle.FixedDialog;
      Size = DimGrayViewDefSize;
      Margin = new Padding(5);
      ShowInTaskbar = false;
      // MaximumSize equal to ClientSize, taken after Size is set, keeps the panel from growing
      // past the fixed dialog area.
      Controls.Add(new TableLayoutPanel
        {
          AutoSize = false,
          Dock = DockStyle.Fill,
          Margin = new Padding(5),
          MaximumSize = ClientSize
        }.With(tableLayoutPanel =>
          {
            // An empty control in the first row, the only row given 100 rather than 0, takes up
            // the spare height so the text and bar sit toward the bottom.
            tableLayoutPanel.AddRowChild(100, new Control());
            tableLayoutPanel.AddRowChild(0,
                                         new WinFormsLabel("Line1")
                                           {
                                             TextAlign = ContentAlignment.MiddleLeft,
                                             Dock = DockStyle.None,
                                             Anchor = AnchorStyles.Left,
                                             Margin = new Padding(7, 1, 7, 7),
                                             Padding = new Padding(0)
                                           }.With(label =>
                                             {
                                               // A new Font is built from the label's own font so
                                               // only the style changes to bold.
                                               label.Font = new Font(label.Font, FontStyle.Bold);
                                               DescriptionLine1.FlowInto(Disposables, label.Text);
                                             }));
            tableLayoutPanel.AddRowChild(0,
                                         new WinFormsLabel("Line2")
                                           {
                                             TextAlign = ContentAlignment.MiddleLeft,
                                             Dock = DockStyle.None,
                                             Anchor = AnchorStyles.Left,
                                             Margin = new Padding(24, 3, 7, 4),
                                             Padding = new Padding(0)
                                           }.With(label => DescriptionLine2.FlowInto(Disposables, label.Text)));

            tableLayoutPanel.AddRowChild(0, new TableLayoutPanel
              {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0),
                Padding = new Padding(5),
                Dock = DockStyle.Fill,
                MaximumSize = ClientSize
              }.With(gridHighLine =>
                {
                  var progress =
                    gridHighLine.AddColumnChild(100, new ProgressBar
                      {
                        Minimum = 0,
                        Maximum = ProgressMaximum,
                        Height = 16,
                        Dock = DockStyle.Bottom,
                        Margin = new Padding(5)
                      });
                  Value.Change.Advise_HasNew(Disposables, args => progress.Value = (int)(args.New*ProgressMaximum));
                  Title.Change.Advise_HasNew(Disposables, args => Text = args.New);
                  var cancelButton = gridHighLine.AddColumnChild(0, new Button
                    {
                      Width = 75,
                      Height = 23,
                      Text = "Cancel",
                      Padding = new Padding(0),
                      DialogResult = DialogResult.Cancel,
                      Margin = new Padding(5, 2, 5, 2),
                    });
                  IsCancelable.Change.Advise_HasNew(Disposables, args => cancelButton.Visible = args.New);
                  cancelButton.Click += (param0, param1) =>
                    {
                      IsUserCanceled.Value = true;
                      // Disabling the button stops repeated clicks while the caller reacts to the
                      // cancel request.
                      cancelButton.Enabled = false;
                    };
                  CancelButton = cancelButton;
                }));
          }));

      // Unlike the black view, the gray dialog keeps its fixed default size rather than sizing to
      // content.
      AutoSize = false;
      StartPosition = FormStartPosition.CenterParent;
      IPopupLayouter layouter = MainWindowLayouter.CreateCenteredMiddle(Disposables,
                                                                        PlatformObsoleteStatics.Instance
                                                                          .GetComponent<UIApplication>().MainWindow,
                                                                        PlatformObsoleteStatics.Instance
                                                                          .GetComponent<WindowsMessageHookManager>());
      EventHandler eventHandler = (param0, param1) =>
        {
          layouter.Size.Value = Size;
          Bounds = layouter.Layout.Value.Bounds;
        };
      SizeChanged += eventHandler;
      VisibleChanged += eventHandler;
      HandleCreated += eventHandler;
    }

    /// <summary>
    /// Default gray dialog size, also reported as the desired size to IConstrainableControl
    /// callers.
    /// </summary>
    private readonly static Size DimGrayViewDefSize = new Size(412, 120);

    /// <summary>
    /// Reads the message without changing it; runs before base.WndProc so the focus owner is
    /// captured before the show takes effect.
    /// </summary>
    private void WndProc_DontStealFocusFromDialogBoxes(Message m)
    {
      switch ((WindowsMessages)(uint)m.Msg)
      {
        case WindowsMessages.WM_WINDOWPOSCHANGING:
          unsafe
          {
            // LParam of WM_WINDOWPOSCHANGING points to the WINDOWPOS the system is about to apply;
            // only its flags are read.
            var changing = (WINDOWPOS*)m.LParam.ToPointer();
            var newFlags = (SetWindowPosFlags)changing->flags;
            if ((newFlags & SetWindowPosFlags.SWP_SHOWWINDOW) != 0)
            {
              void* focus = User32Dll.GetFocus();
              // Only an enabled window is remembered; otherwise the field is cleared so the later
              // restore does nothing.
              if (focus != null && User32Dll.IsWindowEnabled(focus) != 0)
              {
                myHwndFocusBeforeShow = focus;
                if (TrackFocus.OptionTrace)
                {
                  var sb = new StringBuilder();
                  sb.Append("[FOCUS] Focus before SWP_SHOWWINDOW: ");
                  TrackFocus.ReportFocusedWindowToString(User32Dll.GetFocus(), sb, false);
                  Logger.LogMessage(sb.ToString());
                }
              }
              else
              {
                myHwndFocusBeforeShow = null;
              }
            }
          }
          break;
        case WindowsMessages.WM_WINDOWPOSCHANGED:
          unsafe
          {
            var changed = (WINDOWPOS*)m.LParam.ToPointer();
            var newFlags = (SetWindowPosFlags)changed->flags;
            // Only a change that actually shows the window restores focus; moves and resizes leave
            // focus alone.
            if ((newFlags & SetWindowPosFlags.SWP_SHOWWINDOW) != 0)
            {
              if (TrackFocus.OptionTrace)
              {
                var sb = new StringBuilder();
                sb.Append("[FOCUS] Focus after SWP_SHOWWINDOW: ");
                TrackFocus.ReportFocusedWindowToString(User32Dll.GetFocus(), sb, false);
                Logger.LogMessage(sb.ToString());
              }
              if (myHwndFocusBeforeShow != null)
              {
                // Gives focus back to the window that held it before showing, so showing this
                // window does not take focus from, for example, an open dialog box.
                User32Dll.SetFocus(myHwndFocusBeforeShow);
              }
              // Cleared after each show so a later show cannot restore a stale handle.
              myHwndFocusBeforeShow = null;
            }
          }
          break;
      }
    }

    protected override void Dispose(bool disposing)
    {
      // Ends all bindings first, so property changes arriving during base disposal no longer touch
      // disposed controls.
      Disposables.Terminate();
      base.Dispose(disposing);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
      // Any close counts as a cancel request; the close itself is not prevented here.
      IsUserCanceled.Value = true;
      base.OnClosing(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);
      Graphics graphics = e.Graphics;
      // Each call narrows the client rectangle to a one-pixel strip on one side and then to one
      // pixel at its end, painting the four corner pixels in the system control color.
      graphics.FillRectangle(SystemBrushes.Control,
                             ClientRectangle.Dock(DockStyle.Left, 1).Dock(DockStyle.Top, 1));
      graphics.FillRectangle(SystemBrushes.Control,
                             ClientRectangle.Dock(DockStyle.Right, 1).Dock(DockStyle.Top, 1));
      graphics.FillRectangle(SystemBrushes.Control,
                             ClientRectangle.Dock(DockStyle.Left, 1).Dock(DockStyle.Bottom, 1));
      graphics.FillRectangle(SystemBrushes.Control,
                             ClientRectangle.Dock(DockStyle.Right, 1).Dock(DockStyle.Bottom, 1));
    }

    protected override void WndProc(ref Message m)
    {
      try
      {
        // Receives a copy of the message, so the helper cannot alter what base.WndProc processes.
        WndProc_DontStealFocusFromDialogBoxes(m);
        base.WndProc(ref m);
      }
      catch (Exception exception)
      {
        // Exceptions from message handling are logged and not rethrown, so one failing message
        // does not end the message loop.
        JetBrains.Util.Logger.LogException(exception);
      }
    }

    #region CommonControls

    Size IConstrainableControl.GetDesiredSize(IGraphicsContainer gc, Size limit)
    {
      // Returns the fixed gray size whatever limit is passed.
      return DimGrayViewDefSize;
    }

    void IConstrainableControl.SetLayout(LayoutResult layout)
    {
      // The given layout is not applied; the form only re-runs its own WinForms layout.
      PerformLayout();
    }

    protected override CreateParams CreateParams
    {
      get
      {
        CreateParams createParams = base.CreateParams;
        // The native parent is set only when a parent was given and its window is still valid;
        // otherwise the default parent stays.
        if ((myParentWindow != null) && myParentWindow.IsValidWindow())
          createParams.Parent = myParentWindow.Handle;
        return createParams;
      }
    }

    bool IConstrainableControl.AutoActivate
    {
      get { return !ShowWithoutActivation; }
      // Setter ignores the value; activation follows ShowWithoutActivation only.
      set { }
    }

    ISimpleSignal IConstrainableControl.WantsResize
    {
      get { return myDummy; }
    }

    #endregion
  }
}
