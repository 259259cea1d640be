/*
 * Draws the editor decorations for one highlighter by turning laid-out text geometries into WPF
 * shapes on a Visual Studio adornment layer. AddAdornment picks stroke and fill brushes, either
 * from the attributes' effect colours or, when an attribute id is set, from the editor format map
 * via GetBrushes. It then branches on the effect type to one shape builder. Underline, wave and
 * highlight effects go through AddAdornments, which makes one element per span rectangle, while
 * both outline effects merge all text rectangles into a single box. ZIndex is read each time an
 * element is added, and the tooltip is built only when GetTooltip is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using JetBrains.Annotations;
using JetBrains.TextControl.Impl;
using JetBrains.TextControl.Markup;
using JetBrains.UI.Avalon;
using JetBrains.UI.RichText;
using JetBrains.Util;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;

namespace JetBrains.VsIntegration.DevTen.Markup
{
  /// <summary>
  /// A tag handed to the editor so that adornments can be drawn for it, and one that can also
  /// supply a tooltip on request.
  /// </summary>
  internal class VsTextAdornmentTag : ITag, ITagTooltipOwner
  {
    /// <summary>
    /// May be null, and then the effect colours are used; when set, it names a format map entry
    /// whose colours replace both brushes.
    /// </summary>
    private readonly string myAttributeId;
    private readonly HighlighterAttributes myAttributes;
    /// <summary>
    /// Run on every GetTooltip call, so the tooltip is built fresh each time and never cached here.
    /// </summary>
    private readonly Func<RichTextBlock> myTooltip;

    public VsTextAdornmentTag([CanBeNull] string attributeId, [NotNull] HighlighterAttributes attributes, Func<RichTextBlock> tooltip)
    {
      myAttributeId = attributeId;
      myAttributes = attributes;
      myTooltip = tooltip;
    }


    public void AddAdornment(List<TagGeometry> geometries, IAdornmentLayer layer, IEditorFormatMap formatMap)
    {
      Brush stroke = new SolidColorBrush(myAttributes.Effect.Color.ToWPF());
      Brush fill = new SolidColorBrush(myAttributes.Effect.FillColor.ToWPF());
      // GetBrushes overwrites both brushes, not just the missing ones, so a format map entry with
      // no foreground key leaves stroke null instead of falling back to the effect colour.
      if (myAttributeId != null)
        GetBrushes(formatMap, out stroke, out fill);
      // The three effect types that throw are not drawn as adornments; their messages say they are
      // carried by classifications, glyph tags or not shown in the editor at all.
      switch (myAttributes.Effect.Type)
      {
        case EffectType.HIGHLIGHT:
          AddHighlightAdornment(geometries, layer, stroke, fill);
          break;
        case EffectType.WAVE:
          AddWaveAdornment(geometries, layer, stroke, fill);
          break;
        case EffectType.SOLID_UNDERLINE:
          AddSolidUnderlineAdornment(geometries, layer, stroke, fill, myAttributes.Effect.Thickness);
          break;
        case EffectType.DOTTED_UNDERLINE:
          AddDottedUnderlineAdornment(geometries, layer, stroke, fill);
          break;
        case EffectType.DOTTED_OUTLINE:
          AddDottedOutlineAdornment(geometries, layer, stroke, fill);
          break;
        case EffectType.SOLID_OUTLINE:
          AddSolidOutlineAdornment(geometries, layer, stroke, fill);
          break;
        case EffectType.NONE:
          // do nothing
          break;
        case EffectType.TEXT:
          throw new InvalidOperationException("TEXT should be marked as Classification");
        case EffectType.GUTTER_MARK:
          throw new InvalidOperationException("GUTTER_MARK should be marked as GlyphTag");
        case EffectType.ERROR_STRIPE_MARK:
          throw new InvalidOperationException("ERROR_STRIPE_MARK shan't be getting added to the editor.");
        default:
          throw new NotSupportedException(string.Format("Unknown effect type: {0}", myAttributes.Effect.Type));
      }
    }

    /// <summary>
    /// Each geometry's SpanGeometry may hold several rectangles, and each rectangle gets its own
    /// element tied to that geometry's snapshot span and tag. The z-index is stamped before adding,
    /// so elements already on the layer keep the value ZIndex had when they were added.
    /// </summary>
    private void AddAdornments(IEnumerable<TagGeometry> geometries, IAdornmentLayer layer, Func<Rect, UIElement> elementFactory)
    {
      foreach (var geometry in geometries)
      {
        foreach (Rect bounds in geometry.SpanGeometry)
        {
          var element = elementFactory(bounds);
          Panel.SetZIndex(element, ZIndex);
          layer.AddAdornment(geometry.SnapshotSpan, geometry.Tag, element);
        }
      }
    }

    private void AddHighlightAdornment(IEnumerable<TagGeometry> geometries, IAdornmentLayer layer, Brush strokeBrush, Brush fillBrush)
    {
      AddAdornments(geometries, layer, bounds =>
      {
        // Covers the whole rectangle with fill and outline, placed at the bounds' top-left corner.
        var rect = new System.Windows.Shapes.Rectangle()
                     {
                       Width = bounds.Width,
                       Height = bounds.Height,
                       Fill = fillBrush,
                       Stroke = strokeBrush,
                       SnapsToDevicePixels = true
                     };
        Canvas.SetTop(rect, bounds.Top);
        Canvas.SetLeft(rect, bounds.Left);
        return rect;
      });
    }

    private void AddWaveAdornment(IEnumerable<TagGeometry> geometries, IAdornmentLayer layer, Brush strokeBrush, Brush fillBrush)
    {
      AddAdornments(geometries, layer, bounds =>
      {
        // A strip 3 pixels tall laid along the bottom of the bounds; for Bottom 20 its top is 17.
        // The squiggle comes from the tiled fill set by GetSquiggleStyle.
        var rect = new Rectangle
                     {
                       Width = bounds.Width,
                       Height = 3,
                       Style = GetSquiggleStyle(strokeBrush),
                       SnapsToDevicePixels = true,
                     };
        Canvas.SetTop(rect, bounds.Bottom - rect.Height);
        Canvas.SetLeft(rect, bounds.Left);
        return rect;
      });
    }

    private void AddSolidUnderlineAdornment(IEnumerable<TagGeometry> geometries, IAdornmentLayer layer,
      Brush strokeBrush, Brush fillBrush, double thickness)
    {
      AddAdornments(geometries, layer, bounds =>
      {
        // Line coordinates are given directly instead of through Canvas positioning. The line sits
        // at Bottom - 1, so Top 10 and Height 16 give y 25, and its thickness comes from the
        // effect.
        var line = new Line
                     {
                       X1 = bounds.Left,
                       X2 = bounds.Right,
                       Y1 = bounds.Top + bounds.Height - 1,
                       Y2 = bounds.Top + bounds.Height - 1,
                       Stroke = strokeBrush,
                       StrokeThickness = thickness,
                       SnapsToDevicePixels = true,
                     };
        return line;
      });
    }

    private void AddDottedUnderlineAdornment(IEnumerable<TagGeometry> geometries, IAdornmentLayer layer,
      Brush strokeBrush, Brush fillBrush)
    {
      AddAdornments(geometries, layer, bounds =>
      {
        // Inset by 1 pixel at each end and drawn 2 pixels above the bottom, so bounds from x 0 to
        // 50 give a line from 1 to 49. The dash pattern is 2 on and 2 off, in units of stroke
        // thickness.
        var line = new Line
                     {
                       X1 = bounds.Left + 1,
                       X2 = bounds.Right - 1,
                       Y1 = bounds.Top + bounds.Height - 2,
                       Y2 = bounds.Top + bounds.Height - 2,
                       StrokeDashArray = new DoubleCollection() { 2, 2 },
                       Stroke = strokeBrush,
                       SnapsToDevicePixels = true,
                     };
        return line;
      });
    }

    private void AddDottedOutlineAdornment(IEnumerable<TagGeometry> geometries, IAdornmentLayer layer, Brush strokeBrush, Brush fillBrush)
    {
      // Uses TextGeometry instead of SpanGeometry so that one box encloses all the text. Union
      // with an empty Rect returns the other rect, and if there are no rectangles at all nothing
      // is drawn.
      Rect unionRect = Rect.Empty;
      foreach (Rect textRect in geometries.SelectMany(geometry => geometry.TextGeometry))
      {
        unionRect.Union(textRect);
      }
      if (unionRect.IsEmpty)
        return;
      // The box is 2 wider and shifted 1 left, giving 1 pixel of padding on each side: a union at
      // left 10 and width 40 yields a box from 9 to 52. It has corner radius 2 and a dashed
      // outline.
      var element = new Rectangle()
      {
        Width = unionRect.Width + 2,
        Height = unionRect.Height,
        RadiusX = 2,
        RadiusY = 2,
        Fill = fillBrush,
        StrokeThickness = 1,
        StrokeDashArray = new DoubleCollection() {2, 2},
        Stroke = strokeBrush,
        SnapsToDevicePixels = true,
      };
      Canvas.SetTop(element, unionRect.Top);
      Canvas.SetLeft(element, unionRect.Left-1);
      Panel.SetZIndex(element, ZIndex);
      // The single box is tied only to the first geometry's span and tag. A non-empty union means
      // at least one geometry exists, so First cannot fail here.
      var geometry = geometries.First();
      layer.AddAdornment(geometry.SnapshotSpan, geometry.Tag, element);
      return;
    }

    private void AddSolidOutlineAdornment(IEnumerable<TagGeometry> geometries, IAdornmentLayer layer, Brush strokeBrush, Brush fillBrush)
    {
      // Same merging and padding as the dotted outline, but with a solid stroke.
      Rect unionRect = Rect.Empty;
      foreach (Rect textRect in geometries.SelectMany(geometry => geometry.TextGeometry))
      {
        unionRect.Union(textRect);
      }
      if (unionRect.IsEmpty)
        return;
      var element = new Rectangle()
                      {
                        Width = unionRect.Width + 2,
                        Height = unionRect.Height,
                        RadiusX = 2,
                        RadiusY = 2,
                        Fill = fillBrush,
                        StrokeThickness = 1,
                        Stroke = strokeBrush,
                        SnapsToDevicePixels = true,
                      };
      Canvas.SetTop(element, unionRect.Top);
      Canvas.SetLeft(element, unionRect.Left - 1);
      Panel.SetZIndex(element, ZIndex);
      var geometry = geometries.First();
      layer.AddAdornment(geometry.SnapshotSpan, geometry.Tag, element);
      return;
    }

    /// <summary>
    /// For each brush, a colour key is preferred and turned into a new SolidColorBrush, and the
    /// brush-valued key is the fallback. If neither key exists, or the value is not a Brush, the
    /// result stays null. A colour key holding a non-Color value makes the cast throw. Brushes are
    /// frozen when possible, which makes them immutable in WPF.
    /// </summary>
    private void GetBrushes(IEditorFormatMap formatMap, out Brush strokeBrush, out Brush fillBrush)
    {
      var properties = formatMap.GetProperties(myAttributeId);
      strokeBrush = null;
      fillBrush = null;
      if (properties.Contains("ForegroundColor"))
      {
        strokeBrush = new SolidColorBrush((Color)properties["ForegroundColor"]);
        if (strokeBrush.CanFreeze)
          strokeBrush.Freeze();
      }
      else if (properties.Contains("Foreground"))
      {
        strokeBrush = properties["Foreground"] as Brush;
        if (strokeBrush != null)
        {
          if (strokeBrush.CanFreeze)
            strokeBrush.Freeze();
        }
      }
      if (properties.Contains("BackgroundColor"))
      {
        fillBrush = new SolidColorBrush((Color)properties["BackgroundColor"]);
        if (fillBrush.CanFreeze)
          fillBrush.Freeze();
      }
      else if (properties.Contains("Background"))
      {
        fillBrush = properties["Background"] as Brush;
        if (fillBrush != null)
        {
          if (fillBrush.CanFreeze)
            fillBrush.Freeze();
        }
      }
    }

    /// <summary>
    /// Builds a new style whose fill is a tiled drawing. The path zigzags up and down once across 6
    /// units, and the tile is 6 units wide in absolute units, so the wave repeats every 6 pixels
    /// along the rectangle, drawn with a 0.6-thick pen.
    /// </summary>
    private static Style GetSquiggleStyle(Brush brush)
    {
      return new Style
               {
                 Setters =
                   {
                     new Setter
                       {
                         Property = Shape.FillProperty,
                         Value = new DrawingBrush
                                   {
                                     Stretch = Stretch.None,
                                     TileMode = TileMode.Tile,
                                     Viewport = new Rect(0, -0.6, 6, 4.3),
                                     ViewportUnits = BrushMappingMode.Absolute,
                                     Drawing = new GeometryDrawing
                                                 {
                                                   Geometry = Geometry.Parse("M0,0 L1.5,-1.5 4.5,1.5 6,0"),
                                                   Pen = new Pen
                                                           {
                                                             Brush = brush,
                                                             EndLineCap = PenLineCap.Square,
                                                             LineJoin = PenLineJoin.Round,
                                                             MiterLimit = 10,
                                                             StartLineCap = PenLineCap.Square,
                                                             Thickness = 0.6,
                                                           },
                                                 }
                                   }
                       },
                   }
               };
    }

    /// <summary>
    /// Assigned by whoever creates the tag and copied onto every element at the moment it is added.
    /// </summary>
    public int ZIndex { get; set; }
    public RichTextBlock GetTooltip()
    {
      return myTooltip();
    }
  }
}
