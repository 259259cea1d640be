/*
 * A slider for the lead axis of a ColorSpaceState. Its Value is bound both ways to whichever axis
 * LeadAxis names. Its content is a PixelDrawer that shows colors along that axis while the other
 * two axes keep their current values. The drawing is redrawn when UVW or LeadAxis changes.
 */
using System.Linq;
using System.Windows.Controls.Primitives;
using JetBrains.DataFlow;
using JetBrains.UI.Avalon;

namespace JetBrains.UI.Avalon.Controls.ColorPickerDialog
{
  public class LeadColorAxisSlider : ContentSlider
  {
    private readonly PixelDrawer myPixelDrawer;
    public IProperty<ColorSpaceState> ColorSpaceState { get; private set; }

    public LeadColorAxisSlider()
    {
      InitializeComponent();

      ColorSpaceState = new Property<ColorSpaceState>("LeadColorAxisSlider.ColorSpaceState");

      myPixelDrawer = new PixelDrawer(GetColorAt, 256, 1);
      Content = myPixelDrawer;

      // Each state and each lead-axis value get their own lifetime, so when the axis or the state
      // changes, the binding to the previous axis is dropped.
      ColorSpaceState.ForEachValue_NotNull(
        EternalLifetime.Instance, (lifeState, state) =>
                                    {
                                      state.LeadAxis.ForEachValue(
                                        lifeState, 
                                        (lifeAxis, axis) => PropertyBinding.CreateBidirectional(lifeAxis,
                                                                                                state.Axis()[axis],
                                                                                                ValueIProperty));
                                    });

      ColorSpaceState.ForEachValue_NotNull(
        EternalLifetime.Instance, (lifeState, state) =>
                                    {
                                      // Both subscriptions live in lifeState, so a replaced state
                                      // no longer triggers redraws.
                                      state.UVW.Change.Advise(lifeState, InvalidatePixels);
                                      state.LeadAxis.Change.Advise(lifeState, InvalidatePixels);
                                    });
    }

    private void InvalidatePixels(object obj)
    {
      myPixelDrawer.InvalidatePixels();
    }

    private uint GetColorAt(double u, double v)
    {
      var state = ColorSpaceState.Value;

      if (state == null)
        return 0xFF000000;

      var axises = state.Axis();
      // This copies the current axis values and overwrites only the lead axis with u. For example,
      // values (0.2, 0.5, 0.7) with lead axis 1 and u = 0.9 become (0.2, 0.9, 0.7) before
      // conversion to RGB.
      var values = axises.Select(axis => axis.Value).ToArray();
      values[state.LeadAxis.Value] = u;

      var spaceColor = new System.Windows.Media.Media3D.Vector3D(values[0], values[1], values[2]);
      var rgb = state.ColorSpace.SpaceToRgb(spaceColor);

      return ColorPickerUtis.ToBgr32(rgb);
    }
  }
}
