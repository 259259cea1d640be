/*
 * Exports through MEF the glyph-margin mouse processor provider for "text" content, ordered before
 * "VsTextMarkerMouseHandler". It creates one VsGlyphMouseProcessor per view and margin, passing it
 * the imported tag aggregator factory. If creation fails, the exception is logged and null is
 * returned.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using JetBrains.Util;

namespace JetBrains.VsIntegration.DevTen.Markup
{
  [Order(Before = "VsTextMarkerMouseHandler")]
  [Name("SyneLio AddinVsGlyphMouseProcessorProvider")]
  [ContentType("text")]
  [Export(typeof (IGlyphMouseProcessorProvider))]
  internal class VsGlyphMouseProcessorProvider : IGlyphMouseProcessorProvider
  {
    [Import]
    private IViewTagAggregatorFactoryService myTagAggregatorFactoryService;

    public IMouseProcessor GetAssociatedMouseProcessor(IWpfTextViewHost wpfTextViewHost, IWpfTextViewMargin margin)
    {
      try
      {
        return new VsGlyphMouseProcessor(wpfTextViewHost, margin, myTagAggregatorFactoryService);
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
        return null;
      }
    }
  }
}
