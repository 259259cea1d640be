using System;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util.Interop;

namespace JetBrains.UI.Avalon
{
  /// <summary>
  /// Helpers for building and using WPF elements in code: lifetimes of loaded elements, grid layout in one
  /// expression, bindings and handlers that return the element, rasterizing images and crossing to GDI+ and
  /// WinForms.
  /// </summary>
  public static class AvalonEx
  {
    private static readonly GridLengthConverter ourGridLengthConverter = new GridLengthConverter();

    #region Lifetimes

    /// <summary>
    /// Calls <paramref name="FOnLoaded"/> each time the element is loaded (at once if it is loaded now), with a
    /// lifetime that ends when the element is unloaded.
    /// </summary>
    public static void WhenLoaded([NotNull] this FrameworkElement element, [NotNull] Action<Lifetime> FOnLoaded)
    {
      element.WhenLoaded(EternalLifetime.Instance, FOnLoaded);
    }

    /// <summary>
    /// Calls <paramref name="FOnLoaded"/> each time the element is loaded within <paramref name="lifetime"/>, with a
    /// lifetime that ends when the element is unloaded or <paramref name="lifetime"/> ends.
    /// </summary>
    public static void WhenLoaded([NotNull] this FrameworkElement element, [NotNull] Lifetime lifetime, [NotNull] Action<Lifetime> FOnLoaded)
    {
      if (element == null) throw new ArgumentNullException("element");
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (FOnLoaded == null) throw new ArgumentNullException("FOnLoaded");

      LifetimeDefinition defLoaded = null;

      // Loaded may come again without an Unloaded in between (e.g. on re-templating); the element stays loaded then.
      RoutedEventHandler onLoaded = (sender, args) =>
      {
        if (defLoaded != null)
          return;
        defLoaded = Lifetimes.Define(lifetime, "WhenLoaded");
        FOnLoaded(defLoaded.Lifetime);
      };
      RoutedEventHandler onUnloaded = (sender, args) =>
      {
        if (defLoaded == null)
          return;
        var def = defLoaded;
        defLoaded = null;
        def.Terminate();
      };

      element.Loaded += onLoaded;
      element.Unloaded += onUnloaded;
      lifetime.AddAction(() =>
      {
        element.Loaded -= onLoaded;
        element.Unloaded -= onUnloaded;
      });

      if (element.IsLoaded)
        onLoaded(element, null);
    }

    #endregion

    #region Layout

    /// <summary>
    /// Adds the child to the panel and returns the panel.
    /// </summary>
    public static TPanel AddChild<TPanel>([NotNull] this TPanel panel, [NotNull] UIElement child) where TPanel : Panel
    {
      if (panel == null) throw new ArgumentNullException("panel");
      if (child == null) throw new ArgumentNullException("child");
      panel.Children.Add(child);
      return panel;
    }

    /// <summary>
    /// Places the element in a grid cell: column and row first, then the spans.
    /// </summary>
    public static TElement InGrid<TElement>([NotNull] this TElement element, int column, int row, int columnSpan = 1, int rowSpan = 1) where TElement : UIElement
    {
      if (element == null) throw new ArgumentNullException("element");
      Grid.SetColumn(element, column);
      Grid.SetRow(element, row);
      Grid.SetColumnSpan(element, columnSpan);
      Grid.SetRowSpan(element, rowSpan);
      return element;
    }

    /// <summary>
    /// Adds columns of the given widths, written as in XAML ("Auto", "*", "2*", "5px").
    /// </summary>
    public static Grid Cols([NotNull] this Grid grid, [NotNull] params string[] widths)
    {
      if (grid == null) throw new ArgumentNullException("grid");
      foreach (string width in widths)
        grid.ColumnDefinitions.Add(new ColumnDefinition {Width = ParseGridLength(width)});
      return grid;
    }

    /// <summary>
    /// Adds rows of the given heights, written as in XAML ("Auto", "*", "2*", "5px").
    /// </summary>
    public static Grid Rows([NotNull] this Grid grid, [NotNull] params string[] heights)
    {
      if (grid == null) throw new ArgumentNullException("grid");
      foreach (string height in heights)
        grid.RowDefinitions.Add(new RowDefinition {Height = ParseGridLength(height)});
      return grid;
    }

    /// <summary>
    /// Adds a row of the given height (the default one if null) with the child in it, across all the columns, and
    /// returns the grid.
    /// </summary>
    public static TGrid AddRowChild<TGrid>([NotNull] this TGrid grid, [CanBeNull] string height, [NotNull] UIElement child) where TGrid : Grid
    {
      if (grid == null) throw new ArgumentNullException("grid");
      if (child == null) throw new ArgumentNullException("child");
      // Without a height the row keeps the default one.
      grid.RowDefinitions.Add(height != null ? new RowDefinition {Height = ParseGridLength(height)} : new RowDefinition());
      child.InGrid(0, grid.RowDefinitions.Count - 1, Math.Max(1, grid.ColumnDefinitions.Count), 1);
      grid.Children.Add(child);
      return grid;
    }

    /// <summary>
    /// Adds a column of the given width with the child in it, across all the rows, and returns the grid.
    /// </summary>
    public static TGrid AddColumnChild<TGrid>([NotNull] this TGrid grid, [NotNull] string width, [NotNull] UIElement child) where TGrid : Grid
    {
      if (grid == null) throw new ArgumentNullException("grid");
      if (child == null) throw new ArgumentNullException("child");
      grid.ColumnDefinitions.Add(new ColumnDefinition {Width = ParseGridLength(width)});
      child.InGrid(grid.ColumnDefinitions.Count - 1, 0, 1, Math.Max(1, grid.RowDefinitions.Count));
      grid.Children.Add(child);
      return grid;
    }

    /// <summary>
    /// Docks the element in its <see cref="DockPanel"/> and returns it.
    /// </summary>
    public static TElement Dock<TElement>([NotNull] this TElement element, System.Windows.Controls.Dock dock) where TElement : UIElement
    {
      if (element == null) throw new ArgumentNullException("element");
      DockPanel.SetDock(element, dock);
      return element;
    }

    private static GridLength ParseGridLength([NotNull] string length)
    {
      if (length == null) throw new ArgumentNullException("length");
      return (GridLength)ourGridLengthConverter.ConvertFromInvariantString(length);
    }

    #endregion

    #region Bindings, events, fonts

    /// <summary>
    /// Binds the property of the element (any dependency object, e.g. a run) and returns the element.
    /// </summary>
    public static TElement Bind<TElement>([NotNull] this TElement element, [NotNull] DependencyProperty property, [NotNull] BindingBase binding) where TElement : DependencyObject
    {
      if (element == null) throw new ArgumentNullException("element");
      BindingOperations.SetBinding(element, property, binding);
      return element;
    }

    /// <summary>
    /// Calls the handler when the routed event reaches the element, and returns the element.
    /// </summary>
    public static TElement OnEvent<TElement>([NotNull] this TElement element, [NotNull] RoutedEvent routedEvent, [NotNull] Action handler) where TElement : UIElement
    {
      if (element == null) throw new ArgumentNullException("element");
      if (handler == null) throw new ArgumentNullException("handler");
      element.AddHandler(routedEvent, new RoutedEventHandler((sender, args) => handler()));
      return element;
    }

    /// <summary>
    /// Calls the handler when the routed event reaches the content element (e.g. a hyperlink), and returns the element.
    /// </summary>
    public static TElement OnEventC<TElement>([NotNull] this TElement element, [NotNull] RoutedEvent routedEvent, [NotNull] RoutedEventHandler handler) where TElement : ContentElement
    {
      if (element == null) throw new ArgumentNullException("element");
      if (handler == null) throw new ArgumentNullException("handler");
      element.AddHandler(routedEvent, handler);
      return element;
    }

    /// <summary>
    /// Sets the system's message font on the element (a control or a flow document) and returns it.
    /// </summary>
    public static TElement SetSystemFont<TElement>([NotNull] this TElement element) where TElement : DependencyObject
    {
      if (element == null) throw new ArgumentNullException("element");
      element.SetValue(TextElement.FontFamilyProperty, SystemFonts.MessageFontFamily);
      element.SetValue(TextElement.FontSizeProperty, SystemFonts.MessageFontSize);
      return element;
    }

    /// <summary>
    /// Sets a fixed-width font for code and logs on the element (a control or a flow document) and returns it.
    /// </summary>
    public static TElement SetEditorFont<TElement>([NotNull] this TElement element) where TElement : DependencyObject
    {
      if (element == null) throw new ArgumentNullException("element");
      element.SetValue(TextElement.FontFamilyProperty, new FontFamily("Consolas, Courier New"));
      element.SetValue(TextElement.FontSizeProperty, SystemFonts.MessageFontSize);
      return element;
    }

    /// <summary>
    /// The same as <see cref="SetEditorFont{TElement}"/>, for chains on text elements.
    /// </summary>
    public static TElement SetEditorFontC<TElement>([NotNull] this TElement element) where TElement : DependencyObject
    {
      return element.SetEditorFont();
    }

    /// <summary>
    /// Takes the property's value from the resource of the given key (as DynamicResource in XAML) and returns the
    /// object; works for freezables such as gradient stops too.
    /// </summary>
    public static TObject SetDynamicResourceValue<TObject>([NotNull] this TObject o, [NotNull] DependencyProperty property, [NotNull] object resourceKey) where TObject : DependencyObject
    {
      if (o == null) throw new ArgumentNullException("o");
      if (property == null) throw new ArgumentNullException("property");
      if (resourceKey == null) throw new ArgumentNullException("resourceKey");

      var fe = o as FrameworkElement;
      if (fe != null)
        fe.SetResourceReference(property, resourceKey);
      else
        o.SetValue(property, new DynamicResourceExtension(resourceKey).ProvideValue(null));
      return o;
    }

    /// <summary>
    /// Shows the images of the property in the image for the lifetime, and returns the image.
    /// </summary>
    public static TImage SetSource<TImage>([NotNull] this TImage image, [NotNull] Lifetime lifetime, [NotNull] IProperty<ImageSource> source) where TImage : Image
    {
      if (image == null) throw new ArgumentNullException("image");
      if (source == null) throw new ArgumentNullException("source");
      source.FlowInto(lifetime, image, Image.SourceProperty);
      return image;
    }

    #endregion

    #region Text

    /// <summary>
    /// Adds an empty paragraph at the end of the document and returns it.
    /// </summary>
    [NotNull]
    public static Paragraph AddPara([NotNull] this FlowDocument document)
    {
      if (document == null) throw new ArgumentNullException("document");
      var paragraph = new Paragraph();
      document.Blocks.Add(paragraph);
      return paragraph;
    }

    /// <summary>
    /// Adds an item holding an empty paragraph at the end of the list and returns the paragraph.
    /// </summary>
    [NotNull]
    public static Paragraph AddPara([NotNull] this List list)
    {
      if (list == null) throw new ArgumentNullException("list");
      var paragraph = new Paragraph();
      list.ListItems.Add(new ListItem(paragraph));
      return paragraph;
    }

    /// <summary>
    /// Appends the inline and returns the text block.
    /// </summary>
    public static TextBlock Append([NotNull] this TextBlock textblock, [NotNull] Inline inline)
    {
      if (textblock == null) throw new ArgumentNullException("textblock");
      textblock.Inlines.Add(inline);
      return textblock;
    }

    /// <summary>
    /// Appends the text and returns the text block. A default style or weight and a null foreground are not set,
    /// so the text keeps those of its parent.
    /// </summary>
    public static TextBlock Append([NotNull] this TextBlock textblock, [NotNull] string text, FontStyle fontStyle = default(FontStyle), FontWeight fontWeight = default(FontWeight), [CanBeNull] Brush foreground = null)
    {
      return textblock.Append(CreateRun(text, fontStyle, fontWeight, foreground));
    }

    /// <summary>
    /// Appends the text in the font weight (e.g. <see cref="FontWeights.Bold"/>) and returns the text block.
    /// </summary>
    public static TextBlock Append([NotNull] this TextBlock textblock, [NotNull] string text, FontWeight fontWeight)
    {
      return textblock.Append(CreateRun(text, default(FontStyle), fontWeight, null));
    }

    /// <summary>
    /// Appends the inline and returns the paragraph.
    /// </summary>
    public static Paragraph Append([NotNull] this Paragraph paragraph, [NotNull] Inline inline)
    {
      if (paragraph == null) throw new ArgumentNullException("paragraph");
      paragraph.Inlines.Add(inline);
      return paragraph;
    }

    /// <summary>
    /// Appends the text and returns the paragraph. A default style or weight and a null foreground are not set, so
    /// the text keeps those of its parent.
    /// </summary>
    public static Paragraph Append([NotNull] this Paragraph paragraph, [NotNull] string text, FontStyle fontStyle = default(FontStyle), FontWeight fontWeight = default(FontWeight), [CanBeNull] Brush foreground = null)
    {
      return paragraph.Append(CreateRun(text, fontStyle, fontWeight, foreground));
    }

    /// <summary>
    /// Appends the text in the font weight (e.g. <see cref="FontWeights.Bold"/>) and returns the paragraph.
    /// </summary>
    public static Paragraph Append([NotNull] this Paragraph paragraph, [NotNull] string text, FontWeight fontWeight)
    {
      return paragraph.Append(CreateRun(text, default(FontStyle), fontWeight, null));
    }

    /// <summary>
    /// Appends the inline and returns the span.
    /// </summary>
    public static TSpan Append<TSpan>([NotNull] this TSpan span, [NotNull] Inline inline) where TSpan : Span
    {
      if (span == null) throw new ArgumentNullException("span");
      span.Inlines.Add(inline);
      return span;
    }

    /// <summary>
    /// Appends the text and returns the span. A default style or weight and a null foreground are not set, so the
    /// text keeps those of its parent.
    /// </summary>
    public static TSpan Append<TSpan>([NotNull] this TSpan span, [NotNull] string text, FontStyle fontStyle = default(FontStyle), FontWeight fontWeight = default(FontWeight), [CanBeNull] Brush foreground = null) where TSpan : Span
    {
      return span.Append(CreateRun(text, fontStyle, fontWeight, foreground));
    }

    /// <summary>
    /// Appends the text in the font weight (e.g. <see cref="FontWeights.Bold"/>) and returns the span.
    /// </summary>
    public static TSpan Append<TSpan>([NotNull] this TSpan span, [NotNull] string text, FontWeight fontWeight) where TSpan : Span
    {
      return span.Append(CreateRun(text, default(FontStyle), fontWeight, null));
    }

    /// <summary>
    /// Appends a line break and returns the span.
    /// </summary>
    public static TSpan AppendLine<TSpan>([NotNull] this TSpan span) where TSpan : Span
    {
      return span.Append(new LineBreak());
    }

    private static Run CreateRun([NotNull] string text, FontStyle fontStyle, FontWeight fontWeight, [CanBeNull] Brush foreground)
    {
      var run = new Run(text);
      if (fontStyle != default(FontStyle))
        run.FontStyle = fontStyle;
      if (fontWeight != default(FontWeight))
        run.FontWeight = fontWeight;
      if (foreground != null)
        run.Foreground = foreground;
      return run;
    }

    #endregion

    #region Trees and coordinates

    /// <summary>
    /// The nearest of the object itself and its ancestors that is a <typeparamref name="T"/>; content elements
    /// (which are no visuals) go up through their logical parents. Null if there is none or the object is no
    /// <see cref="DependencyObject"/>.
    /// </summary>
    [CanBeNull]
    public static T FindVisualParentOfType<T>([CanBeNull] this object o) where T : class
    {
      var d = o as DependencyObject;
      while (d != null)
      {
        var t = d as T;
        if (t != null)
          return t;
        d = d is Visual || d is Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
      }
      return null;
    }

    /// <summary>
    /// Converts a point in screen pixels to the element's coordinates; null if the element is not shown in a
    /// presentation source.
    /// </summary>
    public static Point? TryPointFromScreen([NotNull] this UIElement element, Point ptScreen)
    {
      if (element == null) throw new ArgumentNullException("element");
      if (PresentationSource.FromVisual(element) == null)
        return null;
      return element.PointFromScreen(ptScreen);
    }

    /// <summary>
    /// Converts a rectangle in the element's coordinates to screen pixels.
    /// </summary>
    public static Rect RectToScreen([NotNull] this UIElement element, Rect rect)
    {
      if (element == null) throw new ArgumentNullException("element");
      return new Rect(element.PointToScreen(rect.TopLeft), element.PointToScreen(rect.BottomRight));
    }

    /// <summary>
    /// A brush that paints the geometry, filled and outlined, stretched uniformly over the area it fills (the
    /// geometry's own coordinates give only its proportions).
    /// </summary>
    [NotNull]
    public static Brush MakeGeometryBrush([NotNull] this Geometry geometry, [CanBeNull] Brush fill, [CanBeNull] Pen pen)
    {
      if (geometry == null) throw new ArgumentNullException("geometry");
      return new DrawingBrush(new GeometryDrawing(fill, pen, geometry)) {Stretch = Stretch.Uniform};
    }

    /// <summary>
    /// The WPF color of a GDI+ color, alpha included.
    /// </summary>
    public static Color ToWPF(this System.Drawing.Color color)
    {
      return Color.FromArgb(color.A, color.R, color.G, color.B);
    }

    /// <summary>
    /// The GDI+ color of a WPF color, alpha included.
    /// </summary>
    public static System.Drawing.Color ToWinForms(this Color color)
    {
      return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
    }

    /// <summary>
    /// The WinForms button for a WPF mouse button.
    /// </summary>
    public static System.Windows.Forms.MouseButtons ToWinFormsMouseButton(this System.Windows.Input.MouseButton button)
    {
      switch (button)
      {
        case System.Windows.Input.MouseButton.Left:
          return System.Windows.Forms.MouseButtons.Left;
        case System.Windows.Input.MouseButton.Middle:
          return System.Windows.Forms.MouseButtons.Middle;
        case System.Windows.Input.MouseButton.Right:
          return System.Windows.Forms.MouseButtons.Right;
        case System.Windows.Input.MouseButton.XButton1:
          return System.Windows.Forms.MouseButtons.XButton1;
        case System.Windows.Input.MouseButton.XButton2:
          return System.Windows.Forms.MouseButtons.XButton2;
        default:
          throw new ArgumentOutOfRangeException("button");
      }
    }

    /// <summary>
    /// The WPF application of this AppDomain; one is created (to be shut down explicitly) if there is none, as
    /// when WPF is hosted in a native or WinForms program.
    /// </summary>
    [NotNull]
    public static System.Windows.Application GetCurrentApplicationOrCreate()
    {
      return System.Windows.Application.Current ?? new System.Windows.Application {ShutdownMode = ShutdownMode.OnExplicitShutdown};
    }

    #endregion

    #region Images

    /// <summary>
    /// Freezes the object and returns it.
    /// </summary>
    public static T Freezed<T>([NotNull] this T freezable) where T : Freezable
    {
      if (freezable == null) throw new ArgumentNullException("freezable");
      if (!freezable.IsFrozen)
        freezable.Freeze();
      return freezable;
    }

    /// <summary>
    /// The size of the image in device-independent units.
    /// </summary>
    public static Size GetSize([NotNull] this ImageSource image)
    {
      if (image == null) throw new ArgumentNullException("image");
      return new Size(image.Width, image.Height);
    }

    /// <summary>
    /// Renders the image into a frozen bitmap at 96 dpi.
    /// </summary>
    [NotNull]
    public static BitmapSource Rasterize([NotNull] this ImageSource image)
    {
      return image.Rasterize(DpiResolution.DeviceIndependent96Dpi);
    }

    /// <summary>
    /// Renders the image into a frozen bitmap at the given resolution, keeping its size in device-independent units.
    /// </summary>
    [NotNull]
    public static BitmapSource Rasterize([NotNull] this ImageSource image, DpiResolution dpi)
    {
      if (image == null) throw new ArgumentNullException("image");
      return image.Rasterize(dpi, image.GetSize());
    }

    /// <summary>
    /// Renders the image, stretched to the given size in device-independent units, into a frozen bitmap at the
    /// given resolution (16×16 at 120 dpi gives 20×20 pixels).
    /// </summary>
    [NotNull]
    public static BitmapSource Rasterize([NotNull] this ImageSource image, DpiResolution dpi, Size size)
    {
      if (image == null) throw new ArgumentNullException("image");

      var visual = new DrawingVisual();
      using (DrawingContext dc = visual.RenderOpen())
        dc.DrawImage(image, new Rect(size));

      int width = Math.Max(1, (int)Math.Ceiling(size.Width * dpi.DpiX / DpiResolution.DeviceIndependent96DpiValue));
      int height = Math.Max(1, (int)Math.Ceiling(size.Height * dpi.DpiY / DpiResolution.DeviceIndependent96DpiValue));
      var bitmap = new RenderTargetBitmap(width, height, dpi.DpiX, dpi.DpiY, PixelFormats.Pbgra32);
      bitmap.Render(visual);
      return bitmap.Freezed();
    }

    /// <summary>
    /// Renders the drawing into a frozen bitmap at 96 dpi.
    /// </summary>
    [NotNull]
    public static BitmapSource Rasterize([NotNull] this Drawing drawing)
    {
      if (drawing == null) throw new ArgumentNullException("drawing");
      return new DrawingImage(drawing).Freezed().Rasterize();
    }

    /// <summary>
    /// Copies the pixels into a new GDI+ bitmap (premultiplied 32-bit ARGB) of the same resolution.
    /// </summary>
    [NotNull]
    public static System.Drawing.Bitmap ToGdiPlusBitmap([NotNull] this BitmapSource source)
    {
      if (source == null) throw new ArgumentNullException("source");

      BitmapSource pbgra = source.Format == PixelFormats.Pbgra32 ? source : new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0);
      int width = pbgra.PixelWidth;
      int height = pbgra.PixelHeight;

      var bitmap = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
      BitmapData data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
      try
      {
        pbgra.CopyPixels(Int32Rect.Empty, data.Scan0, data.Stride * height, data.Stride);
      }
      finally
      {
        bitmap.UnlockBits(data);
      }
      bitmap.SetResolution((float)source.DpiX, (float)source.DpiY);
      return bitmap;
    }

    #endregion
  }
}
