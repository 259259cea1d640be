/*
 * A borderless, non-activating popup form that hosts one IWindowlessControl, painting it either
 * opaquely with GDI+ or as a layered transparent window, and passing layout, sizing and tooltip
 * queries on to it. Its state lives in data-flow properties and signals whose subscriptions all
 * hang off the Disposables lifetime, which Dispose terminates. Changing the hosted control or the
 * transparency flag fires GottenDirty, which invalidates the form, and the hosted control's own
 * dirty and resize signals are relayed onward. A non-null hosted control shows the window;
 * clearing it hides it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.UI.Interop;
using JetBrains.UI.Tooltips;
using JetBrains.Util;
using JetBrains.UI;

namespace JetBrains.CommonControls.Validation
{
  public class WindowlessControlView : Form, IConstrainableControl, ITooltipProvider
  {
    /// <summary>
    /// Lifetime for every subscription made in InitDataFlow; defined under the eternal lifetime and
    /// ended in Dispose.
    /// </summary>
    public readonly ObsoleteLifetimeAndDefinitionAtTheSameTime Disposables =
      (ObsoleteLifetimeAndDefinitionAtTheSameTime)
      (EternalLifetime.Instance.Define("WindowlessControlView").EnsureEverTerminated_FreeThreaded("WindowlessControlView"));

    public readonly ISimpleSignal GottenDirty = new SimpleSignal("WCV.GottenDirty");
    public readonly IProperty<bool> IsTransparent = new Property<bool>("WCV.IsTransparent");
    public readonly IProperty<IWindowlessControl> WindowlessControl = new Property<IWindowlessControl>("WCV.WindowlessControl");
    private readonly ISimpleSignal myWantsResize = new SimpleSignal("WantsResize");
    /// <summary>
    /// Reentrancy guard for IsTopMost: true while a get or set of it is in progress.
    /// </summary>
    private readonly Property<bool> myInIsTopMost = new Property<bool>("InIsTopMost");

    public WindowlessControlView()
    {
      FormBorderStyle = FormBorderStyle.None;

      AutoScaleMode = AutoScaleMode.None;
      StartPosition = FormStartPosition.Manual;
      ShowInTaskbar = false;

      // With Opaque and AllPaintingInWmPaint the background isn't erased separately;
      // OnPaint_Opaque fills it itself.
      SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw | 
        ControlStyles.AllPaintingInWmPaint, true);
      // Neither selectable nor a container, so the popup itself isn't a focus target.
      SetStyle(ControlStyles.ContainerControl | ControlStyles.Selectable, false);

      InitDataFlow();
    }

    public bool IsTopMost
    {
      get
      {
        // A nested read during an ongoing get or set reports false instead of recursing.
        if (myInIsTopMost.Value)
        {
          return false;
        }

        bool result;
        using (myInIsTopMost.PushValue(true))
        {
          // True if either the WinForms TopMost flag is set or the live window already has
          // WS_EX_TOPMOST, as after the setter below changed z-order without touching TopMost.
          result = TopMost || ((Handle.GetWindowExStyle() & WindowExStyles.WS_EX_TOPMOST) != 0);
        }
        return result;
      }

      set
      {
        // Nested sets are dropped.
        if (myInIsTopMost.Value)
        {
          return;
        }

        using (myInIsTopMost.PushValue(true))
        {
          // Changes only the z-order, with no move, resize or activation, and leaves the WinForms
          // TopMost property as it was.
          Win32Declarations.SetWindowPos(Handle, (IntPtr)(value ? Win32Declarations.HWND_TOPMOST : Win32Declarations.HWND_NOTOPMOST), 0, 0,
                                         0, 0, SetWindowPosFlags.SWP_NOOWNERZORDER | SetWindowPosFlags.SWP_FRAMECHANGED |
                                               SetWindowPosFlags.SWP_NOACTIVATE | SetWindowPosFlags.SWP_NOMOVE | SetWindowPosFlags.SWP_NOSIZE);
        }
      }
    }

    [CanBeNull]
    public ITooltipProvider TooltipProvider { get; set; }

    protected void OnPaint_Layared()
    {
      IWindowlessControl control = WindowlessControl.Value;
      // Nothing is drawn when there's no control or its bounds are collapsed.
      if (control == null || control.Bounds.IsCollapsed())
      {
        return;
      }

      // Redraws the layered window at its current location, sized to the control's bounds, with
      // control.Paint as the drawing callback.
      Helpers.ShowLayered(Handle, new Rectangle(Location, control.Bounds.Size), control.Paint);
    }

    protected void OnPaint_Opaque(Graphics g)
    {
      IWindowlessControl control = WindowlessControl.Value;
      if (control == null)
      {
        return;
      }

      // Because the form is Opaque, the background must be filled here before the control draws
      // over it.
      using (Brush brush = new SolidBrush(BackColor))
      {
        g.FillRectangle(brush, ClientRectangle);
      }

      control.Paint(g);
    }

    private void InitDataFlow()
    {
      Disposables.Add(WindowlessControl);
      Disposables.Add(GottenDirty);
      Disposables.Add(WantsResize);
      Disposables.Add(IsTransparent);
      GottenDirty.Advise(Disposables, 
        b => this.Invalidate(b));
      // Toggles WS_EX_LAYERED on the live window when transparency changes; CreateParams covers
      // the case when the handle is created.
      IsTransparent.Change.Advise_HasNew(Disposables,args => 
        JetBrains.Interop.WinApi.User32Dll.Helpers.SetWindowExStyle(this, WindowExStyles.WS_EX_LAYERED, args.New));
      // Both a transparency change and a new hosted control trigger a repaint through GottenDirty.
      IsTransparent.Change.FlowInto(Disposables, GottenDirty);
      WindowlessControl.Change.FlowInto(Disposables, GottenDirty);

      // Visibility follows whether a control is hosted: the flag drives a SetWindowPos that shows
      // or hides the window without activating it, keeping the current topmost state.
      WindowlessControl.MakeFlag_NotNull(Disposables).FlowInto(Disposables,
        ManualProperty.Create<bool>("Visible", value =>
                     Win32Declarations.SetWindowPos(Handle,
                                                    (IntPtr)(IsTopMost
                                                               ? Win32Declarations.HWND_TOPMOST
                                                               : Win32Declarations.HWND_NOTOPMOST), 0, 0, 0, 0,
                                                    SetWindowPosFlags.SWP_NOOWNERZORDER | SetWindowPosFlags.SWP_FRAMECHANGED |
                                                    SetWindowPosFlags.SWP_NOACTIVATE | SetWindowPosFlags.SWP_NOMOVE |
                                                    SetWindowPosFlags.SWP_NOSIZE |
                                                    (value ? SetWindowPosFlags.SWP_SHOWWINDOW : SetWindowPosFlags.SWP_HIDEWINDOW))));

      // Each hosted control's dirty and resize signals are relayed under the per-value lifetime
      // lifeControl, not the form's whole lifetime.
      WindowlessControl.ForEachValue_NotNull(Disposables, (lifeControl, control) =>
                                                          control.GottenDirty.FlowInto(lifeControl, GottenDirty));

      WindowlessControl.ForEachValue_NotNull(Disposables, (lifeControl, control) =>
                                                          control.WantsResize.FlowInto(lifeControl, WantsResize));
    }

    protected override void Dispose(bool disposing)
    {
      // Terminating first drops every subscription before the form and its handle are torn down.
      Disposables.Terminate();
      base.Dispose(disposing);
    }

    /// <summary>
    /// Gives the hosted control the full client rectangle; exceptions are logged rather than thrown
    /// out of the WinForms layout pass.
    /// </summary>
    protected override void OnLayout(LayoutEventArgs args)
    {
      try
      {
        var control = WindowlessControl.Value;
        if (control == null) return;

        using (IGraphicsContainer gc = GraphicsContainer.FromControl(this))
          control.SetBounds(gc, ClientRectangle);
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    protected override void OnPaint(PaintEventArgs args)
    {
      try
      {
        // Layered mode ignores the supplied Graphics and redraws through ShowLayered.
        if (IsTransparent.Value)
        {
          OnPaint_Layared();
        }
        else
        {
          OnPaint_Opaque(args.Graphics.SetHighQuality());
        }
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
        CreateParams createParams = base.CreateParams;
        // The style is replaced, not combined: a plain popup with no caption bar, a tool window
        // with no taskbar button, and non-activating.
        createParams.Style = unchecked((int) WindowStyles.WS_POPUP);
        createParams.Caption = "Windowless Control View";
        createParams.ExStyle = (int) (WindowExStyles.WS_EX_TOOLWINDOW | WindowExStyles.WS_EX_NOACTIVATE);

        if (IsTransparent.Value)
        {
          createParams.ExStyle |= (int) WindowExStyles.WS_EX_LAYERED;
        }
        // Only the WinForms TopMost flag counts here, not z-order set through IsTopMost.
        if (TopMost)
        {
          createParams.ExStyle |= (int) WindowExStyles.WS_EX_TOPMOST;
        }
        return createParams;
      }
    }

    protected override bool ShowWithoutActivation
    {
      get
      {
        Logger.LogMessage("[WCV] ShowWithoutActivation = {0}.", !AutoActivate);
        return !AutoActivate;
      }
    }

    public Size GetDesiredSize(IGraphicsContainer gc, Size limit)
    {
      IWindowlessControl control = WindowlessControl.Value;
      if (control == null)
      {
        return Size.Empty;
      }
      Size size = control.GetDesiredSize(gc, limit);
      // The hosted control must keep within the limit; a larger answer throws, naming the
      // control's type.
      if (!size.IsConstrained(limit))
      {
        throw new InvalidOperationException(string.Format(
          "The control “{2}” desired size {0} does not respect the limit {1}.", size, limit, control.GetType().AssemblyQualifiedName));
      }
      return size;
    }

    public void SetLayout(LayoutResult layout)
    {
      IWindowlessControl control = WindowlessControl.Value;
      if (control != null)
      {
        control.SetLayout(layout);
      }
    }

    public bool AutoActivate { get; set; }

    public ISimpleSignal WantsResize
    {
      get { return myWantsResize; }
    }

    /// <summary>
    /// Points outside the client rectangle get no tooltip even when a provider is set.
    /// </summary>
    public ITooltipInfo GetTooltip(Lifetime lifetime, Point point)
    {
      ITooltipProvider provider = TooltipProvider;
      if (provider == null)
      {
        return null;
      }
      if (!ClientRectangle.Contains(point))
      {
        return null;
      }
      return provider.GetTooltip(lifetime, point);
    }
  }
}
