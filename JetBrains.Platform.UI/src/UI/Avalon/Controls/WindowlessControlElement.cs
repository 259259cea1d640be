/*
 * Hosts an IWindowlessControl inside a WPF element. Whenever Presentation holds a non-null
 * control, InitDataFlow installs measure, arrange and render delegates for that value's lifetime.
 * The overrides only call the current delegate; if it throws, they log the exception, and measure
 * and arrange return 0x0. Arrange records the client rectangle that the render delegate later
 * paints through an offscreen GDI+ bitmap, so nothing is drawn before the first arrange. The
 * control's WantsResize and GottenDirty signals invalidate measure and visual, and a null
 * presentation collapses the element.
 */
using System;
using System.Windows;
using System.Windows.Media;
using JetBrains.Annotations;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.Extension;
using JetBrains.UI.Avalon.Tooltips;
using JetBrains.UI.CrossFramework;
using JetBrains.Util;
using JetBrains.Util.Interop;
using JetBrains.Util.Special;

namespace JetBrains.UI.Avalon.Controls
{
  /// <summary>
  /// A control that wraps a <see cref="IWindowlessControl"/>.
  /// </summary>
  public class WindowlessControlElement : FrameworkElement
  {
    /// <summary>
    /// Read only when a presentation is set and its render bitmap is created, so a later change
    /// affects only controls presented afterwards.
    /// </summary>
    public CrossFramework.AvalonBitmapInterop.AlphaChannel AlphaChannel = CrossFramework.AvalonBitmapInterop.AlphaChannel.Yes;

    private readonly Property<Func<Size, Size>> myFArrangeOverride;
    private readonly Property<Func<Size, Size>> myFMeasureOverride;
    private readonly Property<Action<DrawingContext>> myFRender;

    /// <summary>
    /// IWindowlessControl presented in this element. May be null.
    /// </summary>
    public readonly IProperty<IWindowlessControl> Presentation;

    /// <summary>
    /// Signal that fires when a tooltip is requested for a specific element.
    /// </summary>
    public readonly ISignal<GetJetTooltipEventArgs> TooltipRequested;

    public WindowlessControlElement([NotNull] Lifetime lifetime)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      // These defaults render nothing and size to 0x0 while no control is presented.
      myFRender = new Property<Action<DrawingContext>>(lifetime, "FRender", EmptyAction<DrawingContext>.Instance);
      myFMeasureOverride = new Property<Func<Size, Size>>(lifetime, "FMeasureOverride", size => new Size());
      myFArrangeOverride = new Property<Func<Size, Size>>(lifetime, "FArrangeOverride", size => new Size());
      TooltipRequested = new Signal<GetJetTooltipEventArgs>(lifetime, "TooltipRequested");
      Presentation = new Property<IWindowlessControl>(lifetime, "WindowlessControlElement.Presentation");

      InitDataFlow(lifetime);
      InitTooltips();
    }

    private void InitDataFlow([NotNull] Lifetime lifetime)
    {

      // lwc ends when Presentation changes away from wc. Measure converts the available size to
      // WinForms units, asks wc for its desired size, and FNoInfinity turns an infinite result
      // into 0x0.
      Presentation.ForEachValue_NotNull(lifetime, (lwc, wc) =>
      {
        /* layout settings */

        myFMeasureOverride.SetValue(lwc, sizeLimit => FNoInfinity(GraphicsContainer.FromScreen().WithDispose(gc => wc.GetDesiredSize(gc, SizeAndLength.ToWinFormsSize(sizeLimit, DpiResolution.NotSure)).ToAvalonSize(DpiResolution.NotSure))));

        // Arrange WinForms control. The computed bounds have to adhere to the Avalon layout semantics.
        var rectClient = new System.Drawing.Rectangle();
        // rectClient is shared with the render delegate below; arrange is the only place that sets
        // it.
        myFArrangeOverride.SetValue(lwc, sizeLimit =>
        {
          return GraphicsContainer.FromScreen().WithDispose(gc =>
          {
            // A negative final size becomes 16 on that axis, e.g. (-1, 40) becomes (16, 40).
            if (sizeLimit.Width < 0)
              sizeLimit.Width = 16;
            if (sizeLimit.Height < 0)
              sizeLimit.Height = 16;

            var limit = sizeLimit.ToWinFormsSize(DpiResolution.NotSure);
            // If the converted limit is still not normalized, the failure is logged quietly and
            // 16x16 is used instead.
            if (!limit.IsNormalized())
            {
              Logger.LogExceptionSilently(new InvalidOperationException("The limiting size is not normalized."));
              limit = new System.Drawing.Size(16, 16);
            }

            var sizeDesired = wc.GetDesiredSize(gc, limit);
            // A control that asks for more than the limit is logged, then clamped to the limit.
            if (!sizeDesired.IsConstrained(limit))
            {
              // "Respect layout sizes."
              Logger.LogError(string.Format("The windowless control {0} does not respect the limits {1} with its desired size {2}.", wc.GetType().QuoteIfNeeded(), sizeLimit, sizeDesired));
              sizeDesired = sizeDesired.Constrain(limit);
            }

            // The client rectangle starts at the origin and spans the whole limit; wc gets a
            // bounds rectangle of its desired size, placed inside it by Rects.AlignCenter.
            rectClient = new System.Drawing.Rectangle(new System.Drawing.Point(), limit); // We always paint this size, even if unused.
            var rect = Rects.AlignCenter(sizeDesired, rectClient);
            wc.SetBounds(gc, rect);
            wc.SetLayout(new LayoutResult(rectClient, rect, rectClient, new Anchoring2D(Anchoring.MiddleWithin, Anchoring.MiddleWithin)));

            // Arrange reports the desired size, not the whole client rectangle that gets painted.
            return sizeDesired.ToAvalonSize(DpiResolution.NotSure);
          });
        });
        
        // Render WinForms buffer.
        var rendered = new GdipWritableAvalonBitmap(GdipWritableAvalonBitmap.ResizePolicy.Lazy, AlphaChannel);
        // The offscreen bitmap is disposed when this presentation's lifetime ends.
        lwc.AddDispose(rendered);
        myFRender.SetValue(lwc, dc =>
        {
          // Before the first arrange, rectClient is empty and nothing is painted.
          if (rectClient.IsCollapsed())
            return;
          rendered.PaintGdip(rectClient.Size.ToAvalonSize(DpiResolution.NotSure), wc.Paint);
          rendered.Render(dc, rectClient.ToAvalonRect96());
        });

        wc.WantsResize.Advise(lwc, InvalidateMeasure);
        wc.GottenDirty.Advise(lwc, InvalidateVisual);
      });

      // Replacing or clearing the control triggers a new measure and a repaint.
      Presentation.Change.Advise(lifetime, InvalidateMeasure);
      Presentation.Change.Advise(lifetime, InvalidateVisual);

      Presentation.Change.Advise(lifetime, args =>
        Visibility = args.GetNewOrNull() == null ? Visibility.Collapsed : Visibility.Visible);
    }

    private void InitTooltips()
    {
      // The tooltip routed event is re-raised through TooltipRequested.
      AddHandler(AvalonTooltipManagerComponent.GetJetTooltipEvent, new GetJetTooltipEventHandler(
        (sender, args) => TooltipRequested.Fire(args)));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
      try
      {
        // Layout failures are logged and produce 0x0, so the exception doesn't escape WPF layout.
        return myFArrangeOverride.Value(finalSize);
      }
      catch (Exception e)
      {
        Logger.LogException(e);
        return new Size(0, 0);
      }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
      try
      {
        return myFMeasureOverride.Value(availableSize);
      }
      catch (Exception e)
      {
        Logger.LogException(e);
        return new Size(0, 0);
      }
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
      try
      {
        myFRender.Value(drawingContext);
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }
    }

    [Pure]
    private static Size FNoInfinity(Size sizeDesired)
    {
      // If either axis is infinite, both become zero, e.g. (Infinity, 30) gives (0, 0).
      if (Double.IsInfinity(sizeDesired.Width) || Double.IsInfinity(sizeDesired.Height))
        return new Size();
      return sizeDesired;
    }
  }
}
