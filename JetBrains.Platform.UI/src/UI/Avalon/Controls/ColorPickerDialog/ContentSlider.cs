/*
 * A slider template that can host any Content and lets the user drag on a "CaptureMouse" border.
 * Pressing the button captures the mouse and moves the Track straight to the pointer. Moves while
 * the mouse is captured keep updating the Track, and releasing the button ends capture.
 * ValueIProperty exposes Value as a data-flow property that other code can bind to.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.UI.Avalon.Controls.ColorPickerDialog
{
  /// <summary>
  /// Interaction logic for ContentSlider.xaml
  /// </summary>
  [System.Windows.Markup.ContentProperty("Content")]
  public partial class ContentSlider
  {
    public static readonly DependencyProperty ContentProperty = DependencyProperty.Register(
      "Content", TypeOf.Object, typeof(ContentSlider), new PropertyMetadata(null, (d, e) => { }));

    public IProperty<double> ValueIProperty { get; private set; }

    public ContentSlider()
    {
      InitializeComponent();
      // The wrapper lives for EternalLifetime, so it is never detached; its change notifications
      // come from ValueChangedEvent.
      ValueIProperty = DependencyPropertyWrapper.Create<double>(EternalLifetime.Instance, this, ValueProperty, ValueChangedEvent);
    }

    public object Content
    {
      get { return GetValue(ContentProperty); }
      set { SetValue(ContentProperty, value); }
    }

    private Track myTrack;
    private Border myCapture;

    public override void OnApplyTemplate()
    {
      base.OnApplyTemplate();
      myTrack = (Track)Template.FindName("PART_Track", this);

      // Handlers are detached from the previous template's border before the new one is hooked, so
      // a reapplied template leaves no handlers behind and none run twice.
      if (myCapture != null)
      {
        myCapture.MouseLeftButtonDown -= CaptureOnMouseLeftButtonDown;
        myCapture.MouseLeftButtonUp -= CaptureOnMouseLeftButtonUp;
        myCapture.MouseMove -= CaptureOnMouseMove;
      }

      // If the template has no part with this name, no handlers are attached; if it has no Track,
      // the handlers return early.
      myCapture = (Border)Template.FindName("CaptureMouse", this);
      
      if (myCapture != null)
      {
        myCapture.MouseLeftButtonDown += CaptureOnMouseLeftButtonDown;
        myCapture.MouseLeftButtonUp += CaptureOnMouseLeftButtonUp;
        myCapture.MouseMove += CaptureOnMouseMove;
      }
    }

    void CaptureOnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      if (myTrack == null)
        return;

      // Capture lets a drag that leaves the border keep reaching CaptureOnMouseMove.
      myCapture.CaptureMouse();
      e.Handled = true;

      var point = e.MouseDevice.GetPosition(myTrack);
      // ValueFromPoint maps the pointer into the Track's range, so a click sets the value directly
      // rather than stepping toward it.
      var value = myTrack.ValueFromPoint(point);

      myTrack.Value = value;
    }

    private void CaptureOnMouseMove(object sender, MouseEventArgs e)
    {
      if (myTrack == null)
        return;

      if (e.LeftButton == MouseButtonState.Released)
        return;

      // The move is marked handled even when capture is missing, as long as the left button is
      // down.
      e.Handled = true;

      if (!myCapture.IsMouseCaptured)
        return;

      var point = e.MouseDevice.GetPosition(myTrack);
      var value = myTrack.ValueFromPoint(point);

      myTrack.Value = value;
    }

    void CaptureOnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      e.Handled = true;
      // Ends the drag; later moves fail the IsMouseCaptured check.
      myCapture.ReleaseMouseCapture();
    }
  }
}
