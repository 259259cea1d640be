/*
 * Status bar indicator that shows a busy icon and a progress text, with a translucent bar behind
 * the text that fills in proportion to Value. Changes to Text or Icon recompute a target size
 * (myDesiredSize). Changes to Text, Value, Icon or the icon theme raise GottenDirty to ask for a
 * repaint. While the indicator is visible, a 0.1 s timer moves the size reported to the layout
 * (myDesiredSizeImmediate) toward the target a few pixels at a time, and each such change raises
 * WantsResize. The indicator shows itself by setting the inherited WindowlessControl, and the
 * constructor adds it to the status bar for the given lifetime.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.UI.Icons;
using static JetBrains.UI.Options.Helpers.Controls;
using JetBrains.UI.Resources;
using JetBrains.UI.RichText;
using JetBrains.UI.StatusBar;
using JetBrains.UI.Tooltips;
using JetBrains.Util;
using Timer = JetBrains.UI.Options.Helpers.Controls.Timer;

namespace JetBrains.UI.CommonControls
{
  [SuppressMessage("Microsoft.Concurrency", "CA8001")]
  public class StatusBarProgressIndicator : JetStatusBarIndicator, IWindowlessControl, IConstrainableControl, ITooltipProvider
  {
    /// <summary>
    /// Pixels on each side of the text, so the text slot is the text width plus twice this value.
    /// </summary>
    internal static readonly int GapAroundText = 1;
    internal static readonly int GapIconProgress = 1;

    /// <summary>
    /// Ticks (about 3 s at 0.1 s each) that a shrink must wait after the target last changed;
    /// growth is not delayed.
    /// </summary>
    private static readonly int TicksBeforeChangingImmediateSize = 30;
    /// <summary>
    /// Largest width change, in pixels, applied per tick while the layout size catches up with the
    /// target.
    /// </summary>
    private static readonly int SizeAdaptationStep = 4;

    public static readonly string DefaultText = "Please wait…";

    [NotNull]
    private readonly Lifetime Lifetime;

    [NotNull]
    public readonly IProperty<IconId> Icon;

    public readonly Property<bool> IsVisible;

    [NotNull]
    private readonly VsSpecialColorTable myColorTable;

    [NotNull]
    private readonly Property<Size> myDesiredSize;

    /// <summary>
    /// Size given to the layout; it trails myDesiredSize, and Size.Empty means it has not been set
    /// yet.
    /// </summary>
    [NotNull]
    private readonly Property<Size> myDesiredSizeImmediate;

    [NotNull]
    private readonly SimpleSignal myGottenDirty;

    [NotNull]
    private readonly IThemedIconManager myThicman;

    [NotNull]
    private readonly RenderParams myRenderParams;

    private readonly bool OptionTrace = Defines.IsModeAssert && false;

    /// <summary>
    /// Reset to zero whenever myDesiredSize changes, and counted up by each timer tick.
    /// </summary>
    private int myTicksAfterDesiredSizeChanged;

    [NotNull]
    private readonly SimpleSignal myWantsResize;

    [NotNull]
    private readonly Timer myTimerAdjustDesiredSize;

    public readonly IProperty<string> Text;

    public readonly IProperty<double> Value;

    private Rectangle myBounds;

    [NotNull]
    private readonly IApplicationDescriptor myApplicationDescriptor;

    public StatusBarProgressIndicator(
      [NotNull] Lifetime lifetime,
      [NotNull] IThemedIconManager thicman,
      [NotNull] IStatusBar statusBar,
      [NotNull] IApplicationDescriptor product)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");

      if (thicman == null)
        throw new ArgumentNullException("thicman");

      if (statusBar == null)
        throw new ArgumentNullException("statusBar");

      if (product == null)
        throw new ArgumentNullException("product");

      Lifetime = lifetime;
      myThicman = thicman;

      myColorTable = new VsSpecialColorTable();
      myDesiredSize = new Property<Size>("DesiredSize", Size.Empty);
      myDesiredSizeImmediate = new Property<Size>("DesiredSizeImmediate", Size.Empty);
      myGottenDirty = new SimpleSignal("GottenDirty");
      myWantsResize = new SimpleSignal("WantsResize");
      Icon = new Property<IconId>("Image", CommonThemedIcons.Hourglass.Id).EnsureThisThread();
      IsVisible = new Property<bool>("IsVisible", false);
      Text = new Property<string>("Text", DefaultText).EnsureThisThread();
      Value = new Property<double>("Value").EnsureThisThread().EnsureNotOutside(0, 1);

      Lifetime.AddDispose(new IDisposable[]
                            {
                              myDesiredSize, myDesiredSizeImmediate, myGottenDirty, IsVisible, myWantsResize, Value,
                              Text, Icon
                            });

      // No trimming: the size is measured on the full text, so the indicator widens instead of
      // cutting the text.
      myRenderParams = new RenderParams
                         {
                           Trimming = StringTrimming.None,
                           NeutralForegroundColor = myColorTable.StatusBarText 
                         };
      
      myTimerAdjustDesiredSize = new Timer(lifetime, TimeSpan.FromSeconds(0.1));
      myApplicationDescriptor = product;

      // Runs after every field is assigned, because the handlers it wires read the render
      // parameters, the timer and the size properties.
      InitDataFlow(lifetime, thicman);

      TooltipProvider = this;
      statusBar.Indicators.Add(lifetime, this);
    }

    #region IElement Members

    public Rectangle Bounds
    {
      get { return myBounds; }
    }

    #endregion

    #region IStatusBarIndicatorWindow

    /// <summary>
    /// Measures on a screen graphics context, since it runs on property changes outside painting.
    /// Width is icon + 1 + 1 + text + 1; e.g. a 16x16 icon and 60x15 text give 79x16.
    /// </summary>
    protected void OnUpdateDesiredSize([NotNull] IThemedIconManager thicman)
    {
      using (IGraphicsContainer gcontainer = GraphicsContainer.FromScreen())
      {
        Graphics g = gcontainer.Graphics;
        // A null Icon falls back to the hourglass, as in Paint, so measuring and painting agree.
        Size realIconSize = thicman.Icons[Icon.Value ?? CommonThemedIcons.Hourglass.Id].MeasureGdip(RasterizationResolution.DeviceIndependent96dpi);
        Size textSize = GetCurrentHeaderRichText().GetSize(g, myRenderParams);
        int procdWidth =
          realIconSize.Width + GapIconProgress + GapAroundText + textSize.Width + GapAroundText;
        myDesiredSize.Value = new Size(procdWidth, Math.Max(realIconSize.Height, textSize.Height));

        if (OptionTrace)
          Logger.LogMessage("[{0}] DesiredSize={1}", this, myDesiredSize.Value);
      }
    }

    [NotNull]
    private RichText.RichText GetCurrentHeaderRichText()
    {
      return new RichText.RichText(Text.Value, new TextStyle(FontStyle.Regular));
    }

    #endregion

    private void InitDataFlow([NotNull] Lifetime lifetime, [NotNull] IThemedIconManager thicman)
    {
      if (OptionTrace)
      {
        IsVisible.LogChanges(lifetime, this);
        WindowlessControl.LogChanges(lifetime, this);
        Value.LogChanges(lifetime, this);
        Text.LogChanges(lifetime, this);
        GottenDirty.Property.LogChanges(lifetime, this);
      }

      // Showing the indicator sets WindowlessControl to this instance, and hiding it sets
      // WindowlessControl to null.
      IsVisible.FlowInto(Lifetime, WindowlessControl,
        vis => vis ?
          this : null);

      ISimpleSignal sigDesiredSizeInvalidated = new SimpleSignal(lifetime, "sigDesiredSizeInvalidated");
      sigDesiredSizeInvalidated.Advise(lifetime, () => OnUpdateDesiredSize(thicman));

      Text.Change.FlowInto(lifetime, sigDesiredSizeInvalidated);
      Icon.Change.FlowInto(lifetime, sigDesiredSizeInvalidated);

      Text.Change.FlowInto(lifetime, GottenDirty);
      Value.Change.FlowInto(lifetime, GottenDirty);
      Icon.Change.FlowInto(lifetime, GottenDirty);
      thicman.CurrentIconTheme.Change.FlowInto(lifetime, GottenDirty);

      myDesiredSizeImmediate.Change.FlowInto(lifetime, WantsResize);
      // Each visibility change empties the layout size, so the next tick takes the target at once
      // instead of resizing from an old width.
      IsVisible.Change.Advise(lifetime, () => { myDesiredSizeImmediate.Value = Size.Empty; });

      IsVisible.FlowInto(lifetime, myTimerAdjustDesiredSize.IsEnabled);

      myTimerAdjustDesiredSize.Tick.Advise(lifetime, OnTimerAdjustDesiredSize);

      myDesiredSize.Change.Advise(lifetime, () => myTicksAfterDesiredSizeChanged = 0);
    }

    /// <summary>
    /// Each tick: an empty layout size jumps straight to the target; a wider target grows at once;
    /// a narrower one waits 30 ticks. Steps are capped at 4 px, e.g. current 60 and target 79 give
    /// 64, 68 … 76, then 79. Height always follows the target.
    /// </summary>
    private void OnTimerAdjustDesiredSize()
    {
      myTicksAfterDesiredSizeChanged++;
      int diff;
      if (myDesiredSizeImmediate.Value.IsEmpty)
      {
        myDesiredSizeImmediate.Value = myDesiredSize.Value;
        return;
      }
      else if ((diff = myDesiredSize.Value.Width - myDesiredSizeImmediate.Value.Width) == 0)
        return;
      else if (myTicksAfterDesiredSizeChanged < StatusBarProgressIndicator.TicksBeforeChangingImmediateSize && diff < 0)
        return;

      if (Math.Abs(diff) >= StatusBarProgressIndicator.SizeAdaptationStep)
        diff = Math.Sign(diff) * StatusBarProgressIndicator.SizeAdaptationStep;
      myDesiredSizeImmediate.Value = new Size(myDesiredSizeImmediate.Value.Width + diff, myDesiredSize.Value.Height);
    }

    /// <summary>
    /// Returns null outside the indicator; the percentage is truncated, e.g. 0.567 shows as 56%.
    /// </summary>
    public ITooltipInfo GetTooltip(Lifetime lifetime, Point point)
    {
      if (!Bounds.Contains(point))
        return null;

      RichTextBlock text = new RichTextBlock();
      text.Add(myApplicationDescriptor.ProductName + " is busy.");
      text.Add(
        new RichText.RichText(Text.Value, new TextStyle(FontStyle.Bold)).Append(" ", TextStyle.Default).Append(
          string.Format("({0}%)", (int)(Value.Value*100)),
          TextStyle.FromForeColor(SystemColors.HotTrack))
        );

      return new TooltipInfo(text, Bounds);
    }

    #region IWindowlessControl Members

    public bool AutoActivate
    {
      get { return false; }
      set { }
    }

    /// <summary>
    /// Reports the trailing layout size, not the freshly measured one, clipped to the limit.
    /// </summary>
    public Size GetDesiredSize(IGraphicsContainer gc, Size limit)
    {
      return myDesiredSizeImmediate.Value.Constrain(limit);
    }

    /// <summary>
    /// Docks slices off the left of a copy of Bounds in this order: icon, gap, then text slot. The
    /// bar is filled from the slot's left edge using the highlight colour blended over the status
    /// bar colour at alpha 0x80, and the text is drawn on top of it.
    /// </summary>
    public void Paint(Graphics g)
    {
      if (OptionTrace)
        Logger.LogMessage("[{0}] Painting. Bounds={1}", this, Bounds);

      Rectangle bounds = Bounds;
      IconId imgid = Icon.Value ?? CommonThemedIcons.Hourglass.Id;
      Size iconSize = myThicman.Icons[imgid].MeasureGdip(RasterizationResolution.DeviceIndependent96dpi);
      Rectangle imgBounds = iconSize.AlignCenterAndDownscale(Rects.Dock(ref bounds, DockStyle.Left, iconSize));
      myThicman.Icons[imgid].PaintGdip(g, imgBounds, RasterizationResolution.DeviceIndependent96dpi);

      Rects.Dock(ref bounds, DockStyle.Left, GapIconProgress);

      RichText.RichText progressText = GetCurrentHeaderRichText();
      Size textSize = progressText.GetSize(g, myRenderParams);
      Rectangle textBounds = Rects.Dock(ref bounds, DockStyle.Left, textSize.Width + (GapAroundText << 1));
      Color persistentProgressColor = VsSpecialColorTable.GetAlphaBlendedColor(
        g, myColorTable.StatusBar, SystemColors.Highlight, 0x80);
      // Skipped at zero; the width is truncated, e.g. a 79 px slot at 0.5 fills 39 px.
      if (Value.Value > 0)
        using (Brush persistentProgressBrush = new SolidBrush(persistentProgressColor))
          g.FillRectangle(persistentProgressBrush, new Rectangle( 
            textBounds.Location,
            new Size((int)(textBounds.Size.Width*Value.Value), textBounds.Size.Height)));

      progressText.Draw(g, textSize.AlignCenterAndCrop(textBounds), myRenderParams);
    }

    /// <summary>
    /// Only stored, for Paint and GetTooltip to use; this does not trigger a relayout.
    /// </summary>
    public void SetBounds(IGraphicsContainer gc, Rectangle bounds)
    {
      myBounds = bounds;
    }

    public ISimpleSignal GottenDirty
    {
      get { return myGottenDirty; }
    }

    public void SetLayout(LayoutResult layout)
    {
    }

    public ISimpleSignal WantsResize
    {
      get { return myWantsResize; }
    }

    #endregion
  }
}
