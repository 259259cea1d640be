/*
 * Supplies the editor's glyph margin with a factory that turns VsGlyphTag tags into WPF elements.
 * The MEF-exported provider applies to "text" content and is ordered after "VsTextMarker". For
 * each glyph, the factory lets the tag build its own element. A failure in either creating the
 * factory or building a glyph is logged and returns null, so the exception never reaches the
 * editor.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using JetBrains.Util;

namespace JetBrains.VsIntegration.DevTen.Markup
{
  [Name("SyneLio AddinVsGlyphFactoryProvider")]
  [ContentType("text")]
  [TagType(typeof (VsGlyphTag))]
  [Order(After = "VsTextMarker")]
  [Export(typeof (IGlyphFactoryProvider))]
  internal class VsGlyphFactoryProvider : IGlyphFactoryProvider
  {
    public IGlyphFactory GetGlyphFactory(IWpfTextView view, IWpfTextViewMargin margin)
    {
      try
      {
        return new VsGlyphFactory(view, margin);
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
        return null;
      }
    }
  }

  internal class VsGlyphFactory : IGlyphFactory
  {
    private readonly IWpfTextView myView;
    private readonly IWpfTextViewMargin myMargin;

    public VsGlyphFactory(IWpfTextView view, IWpfTextViewMargin margin)
    {
      myView = view;
      myMargin = margin;
    }

    UIElement IGlyphFactory.GenerateGlyph(IWpfTextViewLine line, IGlyphTag tag)
    {
      try
      {
        var vsGlyphTag = tag as VsGlyphTag;
        // Tags of any other glyph type get no element, so nothing is drawn for them.
        return vsGlyphTag != null ? vsGlyphTag.GetUIElement() : null;
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
        return null;
      }
    }
  }
}
