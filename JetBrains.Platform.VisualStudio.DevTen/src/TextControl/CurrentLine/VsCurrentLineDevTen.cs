/*
 * Draws a caret highlight in every Visual Studio text control whose color scheme enables
 * current-line highlighting. Two rectangles sit in a viewport-relative adornment layer: a
 * horizontal band across the caret line and a vertical band at the caret column. They are
 * repositioned and recolored on every layout change and caret move. Each rectangle is added when
 * highlighting turns on and removed when its lifetime ends.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.TextControl;
using JetBrains.UI.Avalon;
using JetBrains.Util;
using JetBrains.VsIntegration.DevTen.Markup;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Utilities;
using IClassificationFormatMapService = Microsoft.VisualStudio.Text.Classification.IClassificationFormatMapService;
using IClassificationTypeRegistryService = Microsoft.VisualStudio.Text.Classification.IClassificationTypeRegistryService;

namespace JetBrains.VsIntegration.DevTen.TextControl.CurrentLine
{
  [ShellComponent]
  public class VsCurrentLineDevTen
  {
    private static readonly bool OptionTranslucent;

    public VsCurrentLineDevTen(
      Lifetime lifetime,
      [Optional] ITextControlManager textman,
      JetBrains.Util.Lazy.Lazy<IClassificationTypeRegistryService> classificationTypeRegistryService,  // VS IClassificationTypeRegistryService
      JetBrains.Util.Lazy.Lazy<IClassificationFormatMapService> classificationFormatMapService   // VS IClassificationFormatMapService
      )
    {
      if (textman != null)
      {
        // Runs for each text control for as long as that control lives. Controls that are not
        // VsTextControlDevTen are skipped.
        textman.TextControls.ForEachItem(lifetime, (ltcany, tcany) =>
        {
          var tc = tcany as VsTextControlDevTen;
          if (tc==null)
            return;

          // The property is true only when a scheme exists and it enables highlighting. Each true
          // period gets its own lifetime, and the lazy VS services are first resolved inside that
          // period.
          tc.Scheme.Select(ltcany, "IsCurrentLineEnabled", scheme => scheme!=null && scheme.HighlightCurrentLine)
            .WhenTrue(ltcany, lifeHasCurrentLine =>
            {
              HighlightCurrentLine(tc, lifeHasCurrentLine, classificationTypeRegistryService.Value, classificationFormatMapService.Value);
            });
        });
      }
    }

    private static void HighlightCurrentLine([NotNull] VsTextControlDevTen tc, [NotNull] Lifetime dis, IClassificationTypeRegistryService classificationTypeRegistryService, IClassificationFormatMapService classificationFormatMapService)
    {
      if (tc==null)
        throw new ArgumentNullException("tc");
      if (dis==null)
        throw new ArgumentNullException("dis");

      var view = tc.VsTextView;

      // Turns an opacity from 0 to 1 into an alpha byte and keeps the RGB. For example, 0.5 gives
      // an alpha of 127.
      Func<Color, double, Color> FCol = (colorBase, opacity) => Color.FromArgb((byte)(opacity*255), colorBase.R, colorBase.G, colorBase.B);

      // draw current line
      var rectHorz=new Rectangle();
      var rectVert=new Rectangle();
      var layer = view.GetAdornmentLayer(Defines.ProductName+"CurrentLine");

      // Each rectangle is added to the layer now and removed when the lifetime ends.
      dis.AddBracket(() => layer.AddAdornment(AdornmentPositioningBehavior.ViewportRelative, null, rectHorz, rectHorz, null), () => layer.RemoveAdornment(rectHorz));
      dis.AddBracket(() => layer.AddAdornment(AdornmentPositioningBehavior.ViewportRelative, null, rectVert, rectVert, null), () => layer.RemoveAdornment(rectVert));

      // The most recent caret height and horizontal centre. They are used when the caret line is
      // not visible, so the bands keep their last size and column.
      double fMruCaretHeight=0.1;
      double fMruCaretHorzPos=-1;
      Action FUpdatePos = () => Logger.Catch(() =>
      {
        Size sizeCaretRect;
        Point posCaretCenter;

        // get rect of old position of caret
        if (view.TextViewLines != null && view.Caret != null && view.Caret.ContainingTextViewLine != null && view.Caret.ContainingTextViewLine.VisibilityState != VisibilityState.Unattached && view.TextViewLines.ContainsBufferPosition(view.Caret.Position.BufferPosition))
        {
          var caret = view.Caret;
          // The caret box is a square whose side is the caret height, centred on the caret's
          // centre.
          sizeCaretRect = new Size(caret.Height, caret.Height);
          posCaretCenter = new Point(caret.Left, caret.Top) + (Vector)(new Size(caret.Width, caret.Height).Mul(0.5));

          fMruCaretHeight = caret.Height;
          fMruCaretHorzPos = posCaretCenter.X;
        }
        else
        {
          sizeCaretRect = new Size(fMruCaretHeight, fMruCaretHeight);
          // Without a visible caret, the centre is placed one viewport height above the viewport
          // top. For example, top 100 and height 400 give y = -300, which moves the horizontal
          // band out of view.
          posCaretCenter = new Point(fMruCaretHorzPos, view.ViewportTop - view.ViewportHeight);
        }

        // For example, centre (50, 210) with side 20 gives a rect at left 40 and top 200, sized 20
        // by 20.
        var rectCaret = new Rect(posCaretCenter - (Vector)sizeCaretRect.Mul(0.5), sizeCaretRect);

        // The horizontal band spans the viewport width at the caret's height. The vertical band
        // spans the viewport height at the caret's width.
        rectHorz.Width = view.ViewportWidth;
        rectHorz.Height = rectCaret.Height;
        Canvas.SetLeft(rectHorz, view.ViewportLeft);
        Canvas.SetTop(rectHorz, rectCaret.Top);

        rectVert.Width = rectCaret.Width;
        rectVert.Height = view.ViewportHeight;
        Canvas.SetLeft(rectVert, rectCaret.Left);
        Canvas.SetTop(rectVert, view.ViewportTop);

        var format = classificationFormatMapService.GetClassificationFormatMap(view).GetTextProperties(classificationTypeRegistryService.GetClassificationType("SyneLio Addin Current Line Highlight"));
        // The colour comes from the classification format when it has a solid background brush,
        // and otherwise from the definition's default. Opacity always uses the default.
        var colorBack = !format.BackgroundBrushEmpty && format.BackgroundBrush is SolidColorBrush ? ((SolidColorBrush) format.BackgroundBrush).Color : HighlightCurrentLineClassificationDefinition.DefaultBackgroundColor; double opacity = HighlightCurrentLineClassificationDefinition.DefaultBackgroundOpacity;
        SolidColorBrush colorFront = null;
        Func<Point, double, double, bool, Brush> funcBrush = (ptCenter, radius, maxopacity, isHorz) =>
        {
          // The gradient is at full opacity at both ends and fully transparent at its midpoint.
          var grad = new GradientStopCollection(new[] { new GradientStop(FCol(colorBack, maxopacity), 0d), new GradientStop(FCol(colorBack, 0d), 0.5d), new GradientStop(FCol(colorBack, maxopacity), 1d) });
          // In absolute coordinates, the gradient runs from one radius before the centre to one
          // radius after it, along the band's axis.
          var brush = new LinearGradientBrush(grad, ptCenter - new Vector(isHorz ? radius : 0d, isHorz ? 0d : radius), ptCenter + new Vector(isHorz ? radius : 0d, isHorz ? 0d : radius));
          brush.MappingMode = BrushMappingMode.Absolute;

          return brush;
        };

        // For example, a viewport of 900 by 600 gives a radius of 300.
        double radiusHorz = Math.Max(view.ViewportWidth, view.ViewportHeight)/3d;

        // In translucent mode both bands get gradients centred on the caret. Otherwise only the
        // horizontal band gets a solid fill and the vertical band keeps whatever fill it has.
        if(OptionTranslucent)
        {
          rectHorz.Fill = funcBrush(new Point(posCaretCenter.X - view.ViewportLeft, 0), radiusHorz, opacity, true);
          rectVert.Fill = funcBrush(new Point(0, posCaretCenter.Y - view.ViewportTop), radiusHorz, opacity, false);
        }
        else
          rectHorz.Fill = new SolidColorBrush(colorBack);
        if (colorFront != null)
          rectHorz.Stroke = colorFront;
      });


      // Layout changes and caret moves both recompute the bands. The direct call below positions
      // them once before any event fires.
      view.LayoutChanged += delegate { FUpdatePos(); };
      view.Caret.PositionChanged += delegate { FUpdatePos(); };

      FUpdatePos();
    }

  }
}
