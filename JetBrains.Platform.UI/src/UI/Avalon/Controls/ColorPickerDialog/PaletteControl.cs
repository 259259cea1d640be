using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.UI.Avalon.Controls.ColorPickerDialog
{
  /// <summary>
  /// The two-dimensional palette of the colour picker: the colours of the space with the lead axis held at its
  /// current position, the other two axes (see <see cref="I3DColorSpace.Get2DProjectionAxisMapping"/>) running
  /// left to right and bottom to top. A click or a drag with the left button sets those two positions; a circle
  /// marks the current ones.
  /// </summary>
  public class PaletteControl : Border
  {
    private const double MarkerSize = 9;

    private readonly PixelDrawer myPixelDrawer;
    private readonly Ellipse myMarker;
    private readonly TranslateTransform myMarkerTransform = new TranslateTransform();

    /// <summary>
    /// The lead axis position the pixels were last computed for.
    /// </summary>
    private double? myDrawnLeadPosition;

    public IProperty<I3DColorSpace> ColorSpace { get; private set; }

    /// <summary>
    /// The axis (0 through 2) held fixed in the palette.
    /// </summary>
    public IProperty<int> LeadAxis { get; private set; }

    /// <summary>
    /// Positions along the space's axes 0, 1 and 2, each in 0..1.
    /// </summary>
    public IProperty<double> UPosition { get; private set; }
    public IProperty<double> VPosition { get; private set; }
    public IProperty<double> WPosition { get; private set; }

    public PaletteControl()
    {
      ColorSpace = new Property<I3DColorSpace>("PaletteControl.ColorSpace");
      LeadAxis = new Property<int>("PaletteControl.LeadAxis").EnsureNotOutside(0, 2);
      UPosition = new Property<double>("PaletteControl.UPosition");
      VPosition = new Property<double>("PaletteControl.VPosition");
      WPosition = new Property<double>("PaletteControl.WPosition");

      BorderBrush = Brushes.Gray;
      BorderThickness = new Thickness(1);

      myPixelDrawer = new PixelDrawer(GetColorAt, 256, 256);
      myMarker = new Ellipse
                   {
                     Width = MarkerSize,
                     Height = MarkerSize,
                     Stroke = Brushes.White,
                     StrokeThickness = 1.5,
                     HorizontalAlignment = HorizontalAlignment.Left,
                     VerticalAlignment = VerticalAlignment.Top,
                     IsHitTestVisible = false,
                     RenderTransform = myMarkerTransform
                   };
      var grid = new Grid {ClipToBounds = true};
      grid.Children.Add(myPixelDrawer);
      grid.Children.Add(myMarker);
      Child = grid;

      // A new space or lead axis changes every pixel; a move along the lead axis too. Moves along the other two
      // axes only move the marker.
      ColorSpace.Change.Advise(EternalLifetime.Instance, OnPaletteChanged);
      LeadAxis.Change.Advise(EternalLifetime.Instance, OnPaletteChanged);
      foreach (var position in Positions())
        position.Change.Advise(EternalLifetime.Instance, OnPositionChanged);

      myPixelDrawer.SizeChanged += (sender, args) => UpdateMarker();
    }

    private IProperty<double>[] Positions()
    {
      return new[] { UPosition, VPosition, WPosition };
    }

    /// <summary>
    /// Palette slots (horizontal, vertical, lead) to axis indices, for the current space and lead axis.
    /// </summary>
    private int[] PaletteToAxis(I3DColorSpace colorSpace)
    {
      int leadAxis = LeadAxis.Value;
      return ColorPickerUtis.PaletteToAxisIndeces(colorSpace.Get2DProjectionAxisMapping(leadAxis), leadAxis);
    }

    private void OnPaletteChanged()
    {
      myDrawnLeadPosition = null;
      myPixelDrawer.InvalidatePixels();
      UpdateMarker();
    }

    private void OnPositionChanged()
    {
      double leadPosition = Positions()[LeadAxis.Value].Value;
      if (myDrawnLeadPosition != leadPosition)
      {
        myDrawnLeadPosition = leadPosition;
        myPixelDrawer.InvalidatePixels();
      }
      UpdateMarker();
    }

    private uint GetColorAt(double u, double v)
    {
      var colorSpace = ColorSpace.Value;

      // Opaque black is drawn until a colour space is set.
      if (colorSpace == null)
        return 0xFF000000;

      // v runs downwards on the screen, the vertical axis upwards.
      var paletteToAxis = PaletteToAxis(colorSpace);
      double[] values = ColorPickerUtis.Swizzle(paletteToAxis, u, 1 - v, Positions()[LeadAxis.Value].Value);
      return colorSpace.SpaceToRgb(new Vector3D(values[0], values[1], values[2])).ToBgr32();
    }

    private void UpdateMarker()
    {
      var colorSpace = ColorSpace.Value;
      myMarker.Visibility = colorSpace == null ? Visibility.Hidden : Visibility.Visible;
      if (colorSpace == null)
        return;

      var paletteToAxis = PaletteToAxis(colorSpace);
      var positions = Positions();
      double x = positions[paletteToAxis[0]].Value * myPixelDrawer.ActualWidth;
      double y = (1 - positions[paletteToAxis[1]].Value) * myPixelDrawer.ActualHeight;
      myMarkerTransform.X = x - MarkerSize / 2;
      myMarkerTransform.Y = y - MarkerSize / 2;
    }

    private void SetPositionFromPoint(Point point)
    {
      var colorSpace = ColorSpace.Value;
      if (colorSpace == null || myPixelDrawer.ActualWidth <= 0 || myPixelDrawer.ActualHeight <= 0)
        return;

      var paletteToAxis = PaletteToAxis(colorSpace);
      var positions = Positions();
      positions[paletteToAxis[0]].Value = (point.X / myPixelDrawer.ActualWidth).Clamp(0.0, 1.0);
      positions[paletteToAxis[1]].Value = (1 - point.Y / myPixelDrawer.ActualHeight).Clamp(0.0, 1.0);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
      base.OnMouseLeftButtonDown(e);

      // Capture keeps the moves coming while the pointer drags outside; the positions stop at the edges.
      CaptureMouse();
      e.Handled = true;
      SetPositionFromPoint(e.GetPosition(myPixelDrawer));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
      base.OnMouseMove(e);

      if (!IsMouseCaptured || e.LeftButton != MouseButtonState.Pressed)
        return;

      e.Handled = true;
      SetPositionFromPoint(e.GetPosition(myPixelDrawer));
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
      base.OnMouseLeftButtonUp(e);

      if (!IsMouseCaptured)
        return;

      e.Handled = true;
      ReleaseMouseCapture();
    }
  }
}
