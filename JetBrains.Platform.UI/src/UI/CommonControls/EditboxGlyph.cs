using System;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.UI.Icons;
using JetBrains.UI.Tooltips;
using JetBrains.Util;
using ITooltipProvider = JetBrains.UI.Tooltips.ITooltipProvider;

namespace JetBrains.UI.CommonControls
{
  /// <summary>
  /// This is a control designed to be placed inside an editbox (or anything that has
  /// a similar idea of a client area there). Its main purpose is to display a
  /// certain glyph, resizing the editbox to let it fit. There are a couple of other
  /// members, though, which allow a bit more.
  /// 
  /// Right now, the only real use for this control is displaying the "busy" sign in
  /// Find in Files editboxes.
  /// </summary>
  public class EditboxGlyph : Label, ITooltipProvider
  {
    /// <summary>
    /// Never null; the constructor rejects null.
    /// </summary>
    [NotNull] private readonly IconId myGlyph;
    private readonly IThemedIconManager myThemedIconManager;

    private readonly Padding MinPadding = new Padding(0);

    /// <summary>
    /// Adds itself to the parent text box and lays out again on every parent resize; the glyph sits
    /// at the right edge, vertically centred.
    /// </summary>
    public EditboxGlyph([NotNull] TextBox parent, [NotNull] IconId glyph, [NotNull] IThemedIconManager themedIconManager)
    {
      if (parent == null)
        throw new ArgumentNullException("parent");
      if (glyph == null)
        throw new ArgumentNullException("glyph");
      if (themedIconManager == null)
        throw new ArgumentNullException("themedIconManager");

      // The control paints its whole area itself and is opaque, so no background is drawn beneath
      // it; it never takes focus.
      SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw |
               ControlStyles.AllPaintingInWmPaint, true);
      SetStyle(ControlStyles.ContainerControl | ControlStyles.Selectable |
               ControlStyles.SupportsTransparentBackColor | ControlStyles.DoubleBuffer |
               ControlStyles.OptimizedDoubleBuffer, false);

      myGlyph = glyph;
      myThemedIconManager = themedIconManager;
      parent.Controls.Add(this);
      parent.SizeChanged += OnLayoutParent;
      OnLayoutParent(null, EventArgs.Empty);
      Visible = true;
      Cursor = Cursors.Arrow;
    }

    [NotNull] public IconId Glyph
    {
      get { return myGlyph; }
    }

    [CanBeNull] public ITooltipProvider TooltipProvider { get; set; }

    /// <summary>
    /// Layout errors are logged and swallowed so a resize of the text box never throws from the
    /// event handler.
    /// </summary>
    private void OnLayoutParent(object sender, EventArgs args)
    {
      try
      {
        // The SizeChanged handler stays attached to the parent after this control is disposed, so
        // a disposed glyph must ignore it.
        if (IsDisposed)
          return;

        if (Parent == null)
                // ReSharper disable LocalizableElement
                throw new InvalidOperationException("Trying to layout inside a parent when there's no parent.");
                // ReSharper restore LocalizableElement

        Rectangle clientArea = Parent.ClientRectangle.Deflate(MinPadding);
        // The glyph is docked to the right of the client area and centred in that strip; it is
        // scaled down only when larger than the area.
        Size glyphSize = GetPreferredSize(clientArea.Size);
        Rectangle glyphPlacement = clientArea.Dock(DockStyle.Right, glyphSize);
        Bounds = glyphSize.AlignCenter(glyphPlacement);
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
      try
      {
        // An empty proposal means no constraint, so the icon keeps its natural 96 dpi size.
        Size size = proposedSize.IsEmpty ? Rects.MaxSize : proposedSize.Normalize();
        IconId glyph = Glyph;
        Size originalSize = myThemedIconManager.Icons[glyph].MeasureGdip(RasterizationResolution
          .DeviceIndependent96dpi);
        return originalSize.IsConstrained(size)
                 ? originalSize
                 : originalSize.AlignCenterAndDownscale(new Rectangle(new Point(), size)).Size;
      }
      catch (Exception e)
      {
        Logger.LogException(e);
        // On failure a 1x1 size keeps layout going instead of throwing into WinForms.
        return new Size(1, 1);
      }
    }

    protected override void OnPaint([NotNull] PaintEventArgs args)
    {
      try
      {
        Graphics graphics = args.Graphics;

        // The background is filled first because the Opaque style means nothing else clears it.
        using (var brush = new SolidBrush(this.BackColor))
          graphics.FillRectangle(brush, this.ClientRectangle);

        {
          IconId glyph = Glyph;
          myThemedIconManager.Icons[glyph].PaintGdip(graphics, ClientRectangle, RasterizationResolution
            .DeviceIndependent96dpi);
        }
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }
    }

    #region Implementation of ITooltipProvider

    /// <summary>
    /// Returns null when no TooltipProvider is set.
    /// </summary>
    public ITooltipInfo GetTooltip(Lifetime lifetime, Point point)
    {
      ITooltipProvider provider = TooltipProvider;
      return provider == null ? null : provider.GetTooltip(lifetime, point);
    }

    #endregion
  }
}
