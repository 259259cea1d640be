/*
 * Stores a dialog's placement as the offset of its center from the main window's center, plus its
 * size, so a saved position moves with the main window. ToScreen and ApplyToWindow turn the stored
 * value into a screen rectangle. FromScreen and FromWindow measure one back. BindToSettings links
 * both directions to a settings property for the lifetime of one window. The converter and
 * serializer read and write the text form [X,Y](W,H), and the serializer always uses invariant
 * culture.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Markup;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Extension;
using JetBrains.UI.Application;
using JetBrains.UI.Avalon;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.Settings;
using JetBrains.Interop.WinApi;
using JetBrains.Util;
using JetBrains.Util.Reflection;

namespace JetBrains.UI.Settings
{
  /// <summary> Used to store the position and size of an owned dialog. </summary>
  [ValueSerializer(typeof(OwnedDialogPositionSerializer))]
  [TypeConverter(typeof(OwnedDialogPositionConverter))]
  public struct OwnedDialogPosition
  {
    /// <summary>
    /// Offset of the dialog's center from the main window's center, or from the primary screen's
    /// center when there is no main window; it is not a screen coordinate.
    /// </summary>
    public PointRelativeToMainWindow CenterLocation;
    public Size Size;

    public OwnedDialogPosition(PointRelativeToMainWindow centerLocation, Size size)
    {
      CenterLocation = centerLocation;
      Size = size;
    }

    [Pure]
    public Rect ToScreen([Optional] IMainWindow mainwin)
    {
      // A missing main window and one with a zero handle are treated the same way: both fall back
      // to the primary screen.
      var mainwin_handle = mainwin == null ? IntPtr.Zero : mainwin.Handle;

      var mainwin_bounds = mainwin_handle == IntPtr.Zero ? Screen.PrimaryScreen.Bounds : User32Dll.Helpers.GetWindowRect(mainwin_handle);

      // Top-left corner = reference center + stored offset − half the size. E.g. reference bounds
      // at 0,0 sized 1000×800 give center (500,400); with offset (30,-20) and size 400×300 the
      // corner is (500+30−200, 400−20−150) = (330,230).
      var center = mainwin_bounds.GetCenter().ToAvalonPoint96() + CenterLocation - (Vector)Size.Mul(0.5);
      var rect = new Rect(center, Size);
      // Screen.FromHandle picks the monitor that holds the largest part of the main window, so the
      // rectangle is aligned to that monitor.
      var mainwin_screen = mainwin_handle == IntPtr.Zero ? Screen.PrimaryScreen : Screen.FromHandle(mainwin_handle);

      // The raw rectangle is passed through AlignWithin against that screen's bounds, converted to
      // a WPF rect, so the result may differ from the plain offset arithmetic above.
      return rect.AlignWithin(mainwin_screen.Bounds.ToAvalonRect96());
    }

    public void ApplyToWindow([NotNull] Window window, [Optional] IMainWindow mainwin)
    {
      if (window == null) throw new ArgumentNullException("window");

      var rcTarget = ToScreen(mainwin);
      // WPF applies Left and Top on first show only when the startup location is Manual; otherwise
      // it uses its own placement, so call this before the window is shown.
      window.WindowStartupLocation = WindowStartupLocation.Manual;
      window.Left = rcTarget.Left;
      window.Top = rcTarget.Top;
      window.Width = rcTarget.Width;
      window.Height = rcTarget.Height;
    }

    public static OwnedDialogPosition FromScreen(Rect rcScreen, [Optional] IMainWindow mainwin)
    {
      var mainwin_handle = mainwin == null ? IntPtr.Zero : mainwin.Handle;

      var mainwin_bounds = mainwin_handle == IntPtr.Zero ? Screen.PrimaryScreen.Bounds : User32Dll.Helpers.GetWindowRect(mainwin_handle);
      // Reverses the arithmetic ToScreen does before alignment: rectangle center minus reference
      // center. E.g. a 400×300 rectangle at (330,230) has center (530,380); against center
      // (500,400) that gives offset (30,-20).
      var offsetFromMainCenter = rcScreen.GetCenter() - mainwin_bounds.GetCenter().ToAvalonPoint96();
      return new OwnedDialogPosition((PointRelativeToMainWindow)offsetFromMainCenter, rcScreen.Size);
    }

    public static OwnedDialogPosition FromWindow([NotNull] Window window, [Optional] IMainWindow mainwin)
    {
      if (window == null) throw new ArgumentNullException("window");
      // The rectangle is built from the window's Left, Top, Width and Height as they are at the
      // moment of the call.
      return FromScreen(new Rect(window.Left, window.Top, window.Width, window.Height), mainwin);
    }

    public override string ToString()
    {
      return string.Format("[{0}]({1})", CenterLocation, Size);
    }

    public static void BindToSettings([NotNull] Lifetime lifetime, [NotNull] IProperty<OwnedDialogPosition> propSettings,
      [NotNull] Window window, [Optional] IMainWindow mainwin)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (propSettings == null) throw new ArgumentNullException("propSettings");
      if (window == null) throw new ArgumentNullException("window");

      // A child of the caller's lifetime, so the bracket ends when the window starts closing or
      // when the outer lifetime ends, whichever comes first.
      var windowLifetimeDefinition = Lifetimes.Define(lifetime, "Window lifetime");
      // The opening action applies the stored position to the window. The closing action, run on
      // termination, writes the window's current rectangle back into the property.
      windowLifetimeDefinition.Lifetime.AddBracket(
        () => propSettings.Value.ApplyToWindow(window, mainwin),
        () => propSettings.Value = FromWindow(window, mainwin));

      // Closing fires while the window still exists, so the save can read its last bounds.
      window.Closing += (sender, args) => windowLifetimeDefinition.Terminate();
    }
  }

  /// <summary>
  /// Type converter for the text form [X,Y](W,H). Writing ignores the culture it is given and uses
  /// invariant culture; reading uses the supplied culture.
  /// </summary>
  public class OwnedDialogPositionConverter : TypeConverterBase<OwnedDialogPosition>
  {
    public OwnedDialogPositionConverter()
      : base((info, position, logger) => ToString(position, logger), FromString)
    {
    }

    internal static OwnedDialogPosition FromString(System.Globalization.CultureInfo culture, string text, ILogger logger)
    {
      // Empty text, and text that does not match the pattern, is logged and yields the default
      // value: zero offset and zero size.
      if (text.IsEmpty())
      {
        var e = new InvalidOperationException(
          string.Format("Cannot parse {0} string {1} because it is empty.", typeof (OwnedDialogPosition).Name,
            text.QuoteIfNeeded()));
        logger.LogOuterDataException(e);
        return default (OwnedDialogPosition);
      }

      // The pattern is not anchored, so it finds the bracket-then-parenthesis shape anywhere in
      // the text. Its greedy groups can keep spaces that stand before a comma or a closing mark.
      var match = myParse.Match(text);
      if (!match.Success)
      {
        var e = new InvalidOperationException(
          string.Format("Cannot parse {0} string {1} because it does not match the pattern.",
            typeof (OwnedDialogPosition).Name, text.QuoteIfNeeded()));
        logger.LogOuterDataException(e);
        return default (OwnedDialogPosition);
      }

      // A number that fails to parse is logged, but parsing goes on with TryParse's 0, so
      // [a,5](300,200) yields offset (0,5) and size 300×200. NumberStyles.Float allows leading and
      // trailing white space, which absorbs spaces the groups keep.
      double x;
      if (!double.TryParse(match.Groups["X"].Value, System.Globalization.NumberStyles.Float, culture, out x))
      {
        var e = new InvalidOperationException(string.Format("Cannot parse the X value out of {0} string {1}.",
          typeof (OwnedDialogPosition).Name, text.QuoteIfNeeded()));
        logger.LogOuterDataException(e);
      }
      double y;
      if (!double.TryParse(match.Groups["Y"].Value, System.Globalization.NumberStyles.Float, culture, out y))
      {
        var e = new InvalidOperationException(string.Format("Cannot parse the Y value out of {0} string {1}.",
          typeof (OwnedDialogPosition).Name, text.QuoteIfNeeded()));
        logger.LogOuterDataException(e);
      }

      double w;
      if (!double.TryParse(match.Groups["W"].Value, System.Globalization.NumberStyles.Float, culture, out w))
      {
        var e = new InvalidOperationException(string.Format("Cannot parse the W value out of {0} string {1}.",
          typeof (OwnedDialogPosition).Name, text.QuoteIfNeeded()));
        logger.LogOuterDataException(e);
      }

      double h;
      if (!double.TryParse(match.Groups["H"].Value, System.Globalization.NumberStyles.Float, culture, out h))
      {
        var e = new InvalidOperationException(string.Format("Cannot parse the H value out of {0} string {1}.",
          typeof (OwnedDialogPosition).Name, text.QuoteIfNeeded()));
        logger.LogOuterDataException(e);
      }

      // The Vector converts implicitly to PointRelativeToMainWindow.
      return new OwnedDialogPosition(new Vector(x, y), new Size(w, h));
    }

    internal static string ToString(OwnedDialogPosition value, ILogger logger)
    {
      // E.g. offset (10,-20) with size 300×200 becomes [10,-20](300,200), with a period as decimal
      // separator.
      return string.Format(System.Globalization.CultureInfo.InvariantCulture, "[{0},{1}]({2},{3})",
        value.CenterLocation.Value.X,
        value.CenterLocation.Value.Y,
        value.Size.Width,
        value.Size.Height);
    }

    private static readonly System.Text.RegularExpressions.Regex
      myParse =
        new System.Text.RegularExpressions.Regex(
          @"\[\s*(?<X>.+)\s*,\s*(?<Y>.+)\s*\]\s*\(\s*(?<W>.+)\s*,\s*(?<H>.+)\s*\)");
  }

  public class OwnedDialogPositionSerializer : ValueSerializerBase<OwnedDialogPosition>
  {
    /// <summary>
    /// Reads with invariant culture to match ToString, so written text is read back with the same
    /// decimal separator.
    /// </summary>
    public OwnedDialogPositionSerializer()
      : base(OwnedDialogPositionConverter.ToString, (s, logger) => OwnedDialogPositionConverter.FromString(System.Globalization.CultureInfo.InvariantCulture, s, logger))
    {
    }
  }
}
