/*
 * Wraps a WPF Vector as an offset from the center of an owner window, or from the primary screen's
 * center when no owner is given, so stored points move with that window. ToScreen adds the
 * reference center to the offset and FromScreen subtracts it, so for the same owner each undoes
 * the other. The converter and serializer hand all text work to the ones registered for Vector, so
 * the text form is Vector's.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Markup;
using JetBrains.Annotations;
using JetBrains.Extension;
using JetBrains.UI.Avalon;
using JetBrains.UI.CrossFramework;
using JetBrains.Util;
using JetBrains.Util.Reflection;
using Point = System.Windows.Point;

namespace JetBrains.UI.Settings
{
  [TypeConverter(typeof (PointRelativeToMainWindowConverter))]
  [ValueSerializer(typeof (PointRelativeToMainWindowSerializer))]
  public struct PointRelativeToMainWindow
  {
    /// <summary>Point relative to the main window center.</summary>
    public Vector Value;

    /// <summary>
    /// The implicit conversions both ways let the struct stand in for a Vector, as in the Point +
    /// offset arithmetic and the casts in the converters below.
    /// </summary>
    public static implicit operator Vector(PointRelativeToMainWindow rel)
    {
      return rel.Value;
    }

    public static implicit operator PointRelativeToMainWindow(Vector pt)
    {
      return new PointRelativeToMainWindow {Value = pt};
    }

    public Point ToScreen([Optional] System.Windows.Forms.IWin32Window owner)
    {
      var offsetFromZero = owner == null
                             ? System.Windows.Forms.Screen.PrimaryScreen.Bounds
                             : owner.GetBounds();
      // E.g. owner bounds at 100,100 sized 800×600 give center (500,400); an offset of (30,-20)
      // then maps to screen point (530,380).
      return offsetFromZero.GetCenter().ToAvalonPoint96() + Value;
    }

    public static PointRelativeToMainWindow FromScreen(Point ptScreen, [Optional] IWin32Window owner)
    {
      var offsetFromZero = owner == null
                             ? System.Windows.Forms.Screen.PrimaryScreen.Bounds
                             : owner.GetBounds();
      // Subtracts the same reference center, so FromScreen((530,380)) with that owner returns
      // (30,-20).
      return (PointRelativeToMainWindow) (ptScreen - offsetFromZero.GetCenter().ToAvalonPoint96());
    }

    public override string ToString()
    {
      return Value.ToString();
    }
  }

  public class PointRelativeToMainWindowConverter : TypeConverterBase<PointRelativeToMainWindow>
  {
    public PointRelativeToMainWindowConverter()
      : base(ToString, FromString)
    {
    }

    private static PointRelativeToMainWindow FromString(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, string text)
    {
      // Parses through Vector's TypeConverter with the caller's context and culture, then wraps
      // the result.
      return (PointRelativeToMainWindow)(Vector)TypeDescriptor.GetConverter(typeof(Vector)).ConvertFromString(context, culture, text);
    }

    private static string ToString(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, PointRelativeToMainWindow value)
    {
      return TypeDescriptor.GetConverter(typeof(Vector)).ConvertToString(context, culture, (Vector)value);
    }
  }

  public class PointRelativeToMainWindowSerializer : ValueSerializerBase<PointRelativeToMainWindow>
  {
    public PointRelativeToMainWindowSerializer()
      : base(ToString, FromString)
    {
    }

    private static PointRelativeToMainWindow FromString(IValueSerializerContext ctx, string text)
    {
      // Uses the XAML ValueSerializer for Vector, so serialized text matches Vector's.
      return (PointRelativeToMainWindow) (Vector) ValueSerializer.GetSerializerFor(typeof (Vector)).ConvertFromString(text, ctx);
    }

    private static string ToString(IValueSerializerContext ctx, PointRelativeToMainWindow value)
    {
      return ValueSerializer.GetSerializerFor(typeof (Vector)).ConvertToString((Vector) value, ctx);
    }
  }
}
