/*
 * Defines a gutter mark shown as a themed icon, with two views over the same model. The abstract
 * mark holds the icon id and the icon manager, and leaves click handling to subclasses. The WPF
 * view renders a themed icon image. The windowless view measures and paints the icon with GDI+
 * inside the bounds given by its layout host.
 */
using System;
using System.Drawing;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.Icons;
using JetBrains.UI.Wpf;
using JetBrains.Util;

namespace JetBrains.TextControl.Markup
{
  using Graphics = System.Drawing.Graphics;

  /// <summary>
  /// Gutter mark with icon presentation. Implements WPF and windowless presentations.
  /// </summary>
  public abstract class IconGutterMark : AAutomation, IGutterMark
  {
    protected IconGutterMark([NotNull] IconId iconid, [NotNull] IThemedIconManager themedIconManager)
    {
      if (iconid == null)
        throw new ArgumentNullException("iconid");
      if (themedIconManager == null)
        throw new ArgumentNullException("themedIconManager");

      IconId = iconid;
      ThemedIconManager = themedIconManager;
    }

    [NotNull]
    public IconId IconId { get; private set; }

    [NotNull]
    public IThemedIconManager ThemedIconManager { get; private set; }

    /// <summary>
    /// Subclasses decide, through IsClickable, whether the mark reacts to clicks, and what a click
    /// on the given highlighter does.
    /// </summary>
    public abstract void OnClick(IHighlighter highlighter);

    public abstract bool IsClickable { get; }
  }

  [ViewAttribute(ViewKind.Wpf)]
  public class IconGutterMarkAvalonView : ViewControl<IconGutterMark>
  {
    protected override System.Windows.UIElement OnRenderView(Lifetime lifetime, IconGutterMark automation)
    {
      return new ThemedIconViewImage(automation.IconId);
    }
  }

  [ViewAttribute(ViewKind.WindowlessControl)]
  public class IconGutterMarkWindowlessControlView : IView<IconGutterMark>, CommonControls.IWindowlessControl, CommonControls.IConstrainableControl
  {
    private Rectangle myBounds;
    /// <summary>
    /// One signal serves both GottenDirty and WantsResize; nothing in this class fires it, so the
    /// view itself never asks for a repaint or a resize.
    /// </summary>
    private readonly ISimpleSignal myDummySignal;

    private readonly IconGutterMark myGutterMark;
    private readonly IThemedIconManager myIconManager;

    public IconGutterMarkWindowlessControlView(Lifetime lifetime, IconGutterMark guttermark, IThemedIconManager iconman)
    {
      myGutterMark = guttermark;
      myIconManager = iconman;
      myDummySignal = new SimpleSignal(lifetime, "Dummy");
    }

    #region IConstrainableControl Members

    bool CommonControls.IConstrainableControl.AutoActivate { get; set; }

    Size CommonControls.IConstrainableControl.GetDesiredSize(UI.IGraphicsContainer gc, Size limit)
    {
      // The desired size is the icon's measured GDI+ size, constrained to the limit the host
      // offers.
      return ThemedIconLoaderEx.MeasureGdip(myIconManager.Icons[myGutterMark.IconId]).Constrain(limit);
    }

    void CommonControls.IConstrainableControl.SetLayout(UI.LayoutResult layout)
    {
      // SetLayout and SetBounds both write this same field, so whichever is called last decides
      // where Paint draws.
      myBounds = layout.Bounds;
    }

    #endregion

    #region IWindowlessControl Members

    void CommonControls.IWindowlessControl.Paint(Graphics g)
    {
      // Nothing is painted while the bounds are collapsed.
      if (myBounds.IsCollapsed())
        return;

      ThemedIconLoaderEx.PaintGdip(myIconManager.Icons[myGutterMark.IconId], g, myBounds);
    }

    void CommonControls.IWindowlessControl.SetBounds(UI.IGraphicsContainer gc, Rectangle bounds)
    {
      myBounds = bounds;
    }

    Rectangle CommonControls.IWindowlessControl.Bounds
    {
      get
      {
        return myBounds;
      }
    }

    ISimpleSignal CommonControls.IWindowlessControl.GottenDirty
    {
      get
      {
        return myDummySignal;
      }
    }

    ISimpleSignal CommonControls.IConstrainableControl.WantsResize
    {
      get
      {
        return myDummySignal;
      }
    }

    #endregion
  }
}
