/*
 * Hosts the colour picker: an HSB and an RGB colour state, a 2D palette, a slider and radio button
 * for each axis, an opacity slider, a colour format selector and a zoomed screen-pixel picker. One
 * colour state at a time is active. Its RGB drives the preview and the format selector, and is
 * copied into the other state, so switching keeps the colour. Clicking a slider or its button
 * picks the active state and lead axis; the palette then shows the other two axes. Opacity is a
 * separate 0..1 property combined with the active RGB to form SelectedColor.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using JetBrains.DataFlow;
using JetBrains.UI.Controls.ColorPickerDialog;
using JetBrains.Util;
using JetBrains.Interop.WinApi;
using Key = System.Windows.Input.Key;

namespace JetBrains.UI.Avalon.Controls.ColorPickerDialog
{
  public partial class ColorPickerControl : UserControl
  {
    /// <summary>
    /// Holds the HSB state first and the RGB state second; UpdateSpaces copies colour between them.
    /// </summary>
    private readonly ColorSpaceState[] myColorSpaces;
    /// <summary>
    /// Hidden overlay of magnified screen pixels; it is shown only while the picker toggle is on.
    /// </summary>
    private readonly ZoomedPixels myZoomedPixels = new ZoomedPixels
                                                     {
                                                       Margin = new Thickness(12, 12, 0, 0),
                                                       HorizontalAlignment = HorizontalAlignment.Left,
                                                       VerticalAlignment = VerticalAlignment.Top,
                                                       Visibility = Visibility.Hidden
                                                     };

    public IProperty<ColorSpaceState> ActiveColorSpace { get; private set; }
    public IProperty<double> ColorOpacity { get; private set; }

    
    public ColorPickerControl()
    {
      InitializeComponent();

      AvalonEx.AddChild(grid, myZoomedPixels.InGrid(0, 0, 2, 2));

      // Turning the toggle on starts screen picking; turning it off only hides the zoom overlay.
      myColorFormatSelector.PickerToggle.Change.Advise(args =>
      {
        bool isToggled = args.New;
        if (isToggled)
          RunMousePicker();

        myZoomedPixels.Visibility = isToggled ? Visibility.Visible : Visibility.Hidden;
      });

      var hsbColorSpace = new ColorSpaceState(new HSBColorSpace());
      var rgbColorSpace = new ColorSpaceState(new RGBColorSpace());


      myColorSpaces = new[] { hsbColorSpace, rgbColorSpace };
      ActiveColorSpace = new Property<ColorSpaceState>("ColorPickerDialog.ActiveColorSpace")
                           {Value = myColorSpaces.First()};
      ColorOpacity = new Property<double>("ColorPickerDialog.ColorOpacity");

      PropertyBinding.CreateBidirectional(OpacitySlider.ValueIProperty, ColorOpacity);
      // Runs again each time a different state becomes active; the subscriptions and bindings
      // below belong to the lifetime handed in for that value, so the palette and preview follow
      // whichever state is active.
      ActiveColorSpace.ForEachValue(EternalLifetime.Instance, (life, state) =>
                                                        {
                                                          myPalette.ColorSpace.Value = state.ColorSpace;

                                                          state.RGB.Change.Advise(life,
                                                                                    () =>
                                                                                      {
                                                                                        UpdateColorPreview(SelectedColor);
                                                                                        // Copies the new RGB into the inactive state so both
                                                                                        // stay on the same colour.
                                                                                        UpdateSpaces(state);
                                                                                      });

                                                          ColorOpacity.Change.Advise(life, () =>
                                                                                               UpdateColorPreview(
                                                                                                 SelectedColor));
                                                          
                                                          state.LeadAxis.FlowInto(life, myPalette.LeadAxis);
                                                          // Two-way bindings, so dragging on the palette
                                                          // writes the state's axes and slider changes move
                                                          // the palette marker.
                                                          PropertyBinding.CreateBidirectional(life, myPalette.UPosition, state.UAxis);
                                                          PropertyBinding.CreateBidirectional(life, myPalette.VPosition, state.VAxis);
                                                          PropertyBinding.CreateBidirectional(life, myPalette.WPosition, state.WAxis);

                                                          ActiveColorSpace.FlowInto(life, LeadColorAxisSlider.ColorSpaceState);
                                                        });

      // Must run after the states exist, since each slider binds to one state's axis and each
      // button activates that state.
      BindSliders(hsbColorSpace, HueSlider, SaturationSlider, BrightnessSlider, HueButton, SaturationButton, BrightnessButton);
      BindSliders(rgbColorSpace, RedSlider, GreenSlider, BlueSlider, RedButton, GreenButton, BlueButton);

      myColorFormatSelector.ColorChanged += () =>
                                              {
                                                ActiveColorSpace.Value.UpdateFromRGB(myColorFormatSelector.Color.ToVector3());
                                                ColorOpacity.Value = myColorFormatSelector.Color.A;
                                              };

      // Moving the selected cell in the zoom overlay recolours the active state directly.
      myZoomedPixels.SelectedColor.Change.Advise(EternalLifetime.Instance,
                                                            args => ActiveColorSpace.Value.UpdateFromRGB(
                                                              args.New.ToVector3()));
    }

    /// <summary>
    /// The tracker callbacks share initialColor, recorded at the start so a cancel can put back the
    /// colour that was selected before picking.
    /// </summary>
    private void RunMousePicker()
    {
      Color initialColor = default(Color);
      var tracker = new MouseTracker(() => initialColor = SelectedColor,
                                     () =>
                                       {
                                         myZoomedPixels.CellSize = 15;
                                         myZoomedPixels.Update(MouseTracker.GetPixelColor(8));
                                         // Selects cell (8, 8) of the zoomed grid and previews its
                                         // colour; SelectedColor itself changes only when picking
                                         // ends.
                                         myZoomedPixels.SelectedCell.Value = Pair.Of(8, 8);
                                         UpdateColorPreview(myZoomedPixels.SelectedColor.Value);
                                         myZoomedPixels.Width = 258;
                                         myZoomedPixels.Height = 258;
                                       },
                                     canceled =>
                                       {
                                         // A cancel restores the earlier colour and turns the
                                         // picker off; a finish commits the sampled colour and
                                         // moves focus to the next control.
                                         if (canceled)
                                         {
                                           SelectedColor = initialColor;
                                           myColorFormatSelector.UnpressPickerButton();
                                           myZoomedPixels.Visibility = Visibility.Hidden;
                                         } 
                                         else
                                         {
                                           SelectedColor = myZoomedPixels.SelectedColor.Value;
                                           
                                           this.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                                         }


                                       });
      tracker.StartTracking();
    }


    protected override void OnKeyDown(KeyEventArgs e)
    {
      base.OnKeyDown(e);
      // While the picker is on, Escape and Return both just release the picker button; the
      // picker's own callback decides between keeping and restoring.
      if (myColorFormatSelector.PickerToggle.Value)
      {
        if (e.Key == Key.Escape || e.Key == Key.Return)
        {
          myColorFormatSelector.UnpressPickerButton();
        }
      }
    }

    public Color SelectedColor
    {
      // ToColor scales ColorOpacity (0..1) to the alpha byte.
      get { return ActiveColorSpace.Value.RGB.Value.ToColor(ColorOpacity.Value); }
      set
      {
        // The setter also makes the new colour the one RestoreColor goes back to, because it
        // refills InitialColorRect; e.g. alpha 128 gives opacity 128/255 and reads back as 128.
        ActiveColorSpace.Value.UpdateFromRGB(value.ToVector3());
        ColorOpacity.Value = value.A/255.0;

        InitialColorRect.Fill = new SolidColorBrush(SelectedColor);
      }
    }

    /// <summary>
    /// Pairs each slider with its button by position; the position (0, 1 or 2) is the axis index in
    /// the state's coordinates.
    /// </summary>
    private void BindSliders(ColorSpaceState spaceState, ColorAxisSlider u, ColorAxisSlider v, ColorAxisSlider w, RadioButton uButton, RadioButton vButton, RadioButton wButton)
    {
      var sliders = new[] { u, v, w }.ToList();
      var buttons = new[] { uButton, vButton, wButton };


      var sliderButtonMapping = from jetPair in sliders.JetZip(buttons, (slider, button) => new { slider, button }) select jetPair;

      foreach (var pair in sliderButtonMapping)
      {
        ColorAxisSlider slider = pair.slider;
        var button = pair.button;
        int axisIndex = sliders.IndexOf(slider);

        PropertyBinding.CreateBidirectional(spaceState.Axis()[axisIndex], slider.ValueIProperty);

        slider.ColorSpaceIn.SetValue(spaceState.ColorSpace);
        slider.AxisIn.SetValue(axisIndex);

        // Pressing a slider checks its radio button, so the Checked handler below activates this
        // state and axis.
        slider.PreviewMouseDown += (object o, MouseButtonEventArgs eventArgs) => button.IsChecked = true;
        button.Checked += (sender, args) => SetActiveSpace(spaceState, axisIndex);
      }
    }

    private void UpdateSpaces(ColorSpaceState fromSpace)
    {
      Vector3D rgb = fromSpace.RGB.Value;
      // The source state is left out because its RGB already holds the colour.
      foreach (ColorSpaceState state in myColorSpaces.Except(new[] { fromSpace }))
      {
        state.UpdateFromRGB(rgb);
      }
    }

    private void SetActiveSpace(ColorSpaceState colorSpaceState, int i)
    {
      // The RGB is read before ActiveColorSpace changes, since afterwards it would be the target
      // state's own colour.
      var rgb = ActiveColorSpace.Value.RGB.Value;
      var uvw = colorSpaceState.ColorSpace.RgbToSpace(rgb);

      bool changed = ActiveColorSpace.Value != colorSpaceState;
      ActiveColorSpace.Value = colorSpaceState;
      // The lead axis is set even when the state stays the same; only a real switch reloads the
      // state's coordinates from the converted colour.
      colorSpaceState.LeadAxis.Value = i;
      if (!changed)
        return;

      
      colorSpaceState.SetUVW(uvw);
    }

    /// <summary>
    /// The format selector gets the active state's RGB with opacity, not the color argument, so
    /// during screen picking it keeps showing the current selection.
    /// </summary>
    private void UpdateColorPreview(Color color)
    {
      ColorPreviewRect.Fill = new SolidColorBrush(color);
      UpdateOpacityGradient(color);
      var rgb = ActiveColorSpace.Value.RGB.Value;
      myColorFormatSelector.Color = JetTuple.Of(ColorOpacity.Value, rgb.X, rgb.Y, rgb.Z);
    }

    private void UpdateOpacityGradient(Color baseColor)
    {
      var transparentColor = baseColor;
      transparentColor.A = 0;

      var opaqueColor = baseColor;
      opaqueColor.A = 255;

      // Expects the opacity slider's content to be a Border around a Rectangle; any other layout
      // makes these casts throw.
      var contentControl = (Border)OpacitySlider.Content;
      var rect = (Rectangle)contentControl.Child;
      var brush = new LinearGradientBrush();

      brush.GradientStops.Add(new GradientStop(transparentColor, 0));
      brush.GradientStops.Add(new GradientStop(opaqueColor, 1));

      rect.Fill = brush;
    }

    private void RestoreColor(object sender, MouseButtonEventArgs e)
    {
      // Clicking the initial-colour swatch restores that colour; fills other than a solid brush
      // are ignored.
      var fill = InitialColorRect.Fill as SolidColorBrush;
      if (fill != null)
      {
        SelectedColor = fill.Color;
      }
    }
  }

}
