/*
 * Reads the editor's current formatting for a highlighter's classification and merges it over the
 * highlighter's default attributes. The highlighter ID is turned into a classification name and
 * looked up in the classification type registry. Its text run properties then come from the "text"
 * format map. Every property the editor defines overrides the sample's value; undefined ones keep
 * the sample's, and the effect is always the sample's. Both services are lazy and resolve on first
 * use.
 */
using System;
using System.Drawing;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.UI.Avalon;
using JetBrains.VsIntegration.Markup;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Formatting;
using JetBrains.Util;
using JetBrains.TextControl;
using JetBrains.TextControl.Markup;
using JetBrains.Threading;

namespace JetBrains.VsIntegration.DevTen.Markup
{
  [ShellComponent]
  public class VsHighlighterCustomizationDevTen : VsHighlighterCustomizationCommon
  {
    private readonly JetBrains.Util.Lazy.Lazy<IClassificationFormatMapService> myClassificationFormatMapService;
    private readonly JetBrains.Util.Lazy.Lazy<IClassificationTypeRegistryService> myClassificationTypeRegistryService;
    private readonly IProductNameAndVersion myProductNameAndVersion;

    public VsHighlighterCustomizationDevTen(Lifetime lifetime, DefaultTextControlSchemeManager textControlSchemeManager, 
      JetBrains.Util.Lazy.Lazy<IClassificationTypeRegistryService> classificationTypeRegistryService,
      JetBrains.Util.Lazy.Lazy<IClassificationFormatMapService> classificationFormatMapService,
      IProductNameAndVersion productNameAndVersion, IHighlightingAttributeRegistry highlightingAttributeRegistry, IThreading threading)
      : base(lifetime, textControlSchemeManager, highlightingAttributeRegistry, threading)
    {
      myClassificationTypeRegistryService = classificationTypeRegistryService;
      myClassificationFormatMapService = classificationFormatMapService;
      myProductNameAndVersion = productNameAndVersion;
    }

    protected override HighlighterAttributes ApplyVsCustomizations([NotNull] HighlighterAttributes sample, [NotNull] string sRegisteredHighlighterAttributeId)
    {
      if (sample == null) throw new ArgumentNullException("sample");
      if (sRegisteredHighlighterAttributeId == null) throw new ArgumentNullException("sRegisteredHighlighterAttributeId");
      var family = sample.FontFamily;
      var fontStyle = sample.FontStyle;
      float fontSize = sample.FontSize;
      var fontUnit = sample.FontUnit;
      var foreground = sample.Color;
      var background = sample.BackgroundColor;
      var effect = sample.Effect;
      var backgroundOpacity = sample.BackgroundOpacity;
      var foregroundOpacity = sample.ForegroundOpacity;

      // A missing classification type throws instead of falling back to the sample, so the caller
      // sees the failure.
      var classificationType = myClassificationTypeRegistryService.Value.GetClassificationType(VsHighlighterClassificationHelper.HighlighterId_To_ClassificationName(sRegisteredHighlighterAttributeId, myProductNameAndVersion));
      if (classificationType == null)
        throw new InvalidOperationException(string.Format("Could not get the classification type for highlighter ID {0}.", sRegisteredHighlighterAttributeId.QuoteIfNeeded()));

      var classificationFormatMap = myClassificationFormatMapService.Value.GetClassificationFormatMap("text");
      var textFormattingRunProperties = classificationFormatMap.GetTextProperties(classificationType);

      // Only a solid brush maps to a single color; any other brush type leaves the sample's color.
      if (!textFormattingRunProperties.ForegroundBrushEmpty &&
          textFormattingRunProperties.ForegroundBrush is System.Windows.Media.SolidColorBrush)
        foreground = ((System.Windows.Media.SolidColorBrush) textFormattingRunProperties.ForegroundBrush).Color.ToWinForms();
      if (!textFormattingRunProperties.BackgroundBrushEmpty &&
          textFormattingRunProperties.BackgroundBrush is System.Windows.Media.SolidColorBrush)
        background = ((System.Windows.Media.SolidColorBrush) textFormattingRunProperties.BackgroundBrush).Color.ToWinForms();
      if (!textFormattingRunProperties.FontRenderingEmSizeEmpty)
      {
        // The editor's em size is in WPF device-independent pixels, 96 per inch; scaling by 72/96
        // gives points, e.g. 13.333 becomes 10 pt, and the unit is set to match.
        fontSize = (float) (textFormattingRunProperties.FontRenderingEmSize * 72.0 / 96.0);
        fontUnit = GraphicsUnit.Point;
      }
      // Clears the Bold bit, then sets it again only if the editor says bold, keeping other style
      // bits; e.g. Bold|Italic (3) with Bold false becomes 2, since Regular is 0.
      if (!textFormattingRunProperties.BoldEmpty)
        fontStyle = fontStyle & ~(int) FontStyle.Bold | (textFormattingRunProperties.Bold ? (int) FontStyle.Bold : (int) FontStyle.Regular);
      if (!textFormattingRunProperties.ItalicEmpty)
        fontStyle = fontStyle & ~(int) FontStyle.Italic | (textFormattingRunProperties.Italic ? (int) FontStyle.Italic : (int) FontStyle.Regular);
      // Takes the first entry of the typeface's family-name dictionary, whatever language it is
      // keyed under, only when one exists.
      if (!textFormattingRunProperties.TypefaceEmpty && textFormattingRunProperties.Typeface != null && textFormattingRunProperties.Typeface.FontFamily != null && !textFormattingRunProperties.Typeface.FontFamily.FamilyNames.IsEmpty())
        family = new FontFamily(textFormattingRunProperties.Typeface.FontFamily.FamilyNames.First().Value);
      if (!textFormattingRunProperties.ForegroundOpacityEmpty)
        foregroundOpacity = textFormattingRunProperties.ForegroundOpacity;
      if (!textFormattingRunProperties.BackgroundOpacityEmpty)
        backgroundOpacity = textFormattingRunProperties.BackgroundOpacity;

      // Effect passes through unchanged from the sample.
      return new HighlighterAttributes(family, fontStyle, fontSize, fontUnit, foreground, background, effect, foregroundOpacity,
        backgroundOpacity);
    }
  }
}
