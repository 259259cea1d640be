/*
 * Handles clicks and tooltips for VsGlyphTag glyphs, on top of the hover and click tracking in
 * VsGlyphMouseProcessorBase. Both overrides give a neutral result (false or null) when
 * PlatformObsoleteStatics has no instance. Both also log and swallow any exception, so the base
 * class's mouse flow carries on undisturbed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JetBrains.Application;
using JetBrains.UI.Avalon;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Tagging;
using JetBrains.Util;

namespace JetBrains.VsIntegration.DevTen.Markup
{
  internal class VsGlyphMouseProcessor : VsGlyphMouseProcessorBase<VsGlyphTag>
  {
    public VsGlyphMouseProcessor(IWpfTextViewHost textViewHost, IWpfTextViewMargin margin,
      IViewTagAggregatorFactoryService tagAggregatorFactoryService)
      : base(textViewHost, margin, tagAggregatorFactoryService)
    {
    }

    protected override bool HandleGlyphClick(ITextViewLine line)
    {
      if (!PlatformObsoleteStatics.HasInstance)
        return false;

      try
      {
        // A click counts as handled as soon as one tag on the line reports success; Any stops at
        // the first true, so later tags on the same line are not clicked.
        return GetGlyphTagsStartingOnLine(line)
          .OfType<ITagClickHandler>()
          .Any(glyph => glyph.Click());
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);

        return false;
      }
    }

    protected override UIElement CreateTooltip(VsGlyphTag tag)
    {
      if (!PlatformObsoleteStatics.HasInstance)
        return null;

      try
      {
        var tooltipOwner = tag as ITagTooltipOwner;
        if (tooltipOwner == null)
          return null;

        var rtb = tooltipOwner.GetTooltip();
        // Empty tooltip text is treated like no tooltip, so the base class's hover loop moves on
        // to the next tag on the line.
        if (rtb == null || string.IsNullOrEmpty(rtb.Text))
          return null;

        var tooltip = ToolTipUtil.CreateUIElement(rtb, null);
        var borderToolTip = new Border { Padding = new Thickness(1), BorderThickness = new Thickness(1), Child = tooltip };
        // The brushes are bound by resource reference, so the border picks up new values if those
        // resources change while it is shown.
        borderToolTip.SetResourceReference(Border.BorderBrushProperty, "VsBrush.ScreenTipBorder");
        borderToolTip.SetResourceReference(Border.BackgroundProperty, "VsBrush.ScreenTipBackground");
        return borderToolTip;
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
        return null;
      }
    }
  }
}
