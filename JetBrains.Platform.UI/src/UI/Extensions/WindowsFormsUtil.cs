using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.UI.Extensions
{
  // ReSharper disable InconsistentNaming

  public static class WindowsFormsUtil
  {
    private static readonly char[] hexDigits = "01234567890ABCDEF".ToCharArray();

    /// <summary>
    /// Parses hex color
    /// </summary>
    /// <param name="color">A string with 7 chars: starts with #, then it goes 6 hex digits (accounted in upper case).</param>
    public static Color FromWebColor(string color)
    {
      // Any input that is not "#" followed by six hex digits gives Color.Empty. For example,
      // "#FF8000" gives R=255, G=128, B=0 at full alpha.
      if (color.StartsWith("#") && color.Length == 7)
      {
        // all chars are hex digits? then we are ok
        if (color.Substring(1).ToUpperInvariant().All(c => c.IsAnyOf(hexDigits)))
        {
          byte r = byte.Parse(color.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
          byte g = byte.Parse(color.Substring(3, 2), System.Globalization.NumberStyles.HexNumber);
          byte b = byte.Parse(color.Substring(5, 2), System.Globalization.NumberStyles.HexNumber);
          return Color.FromArgb(r, g, b);
        }
      }
      return Color.Empty;
    }

    /// <summary>
    /// Sets <paramref name="controls"/> as a group, and enables their tab stops.
    /// </summary>
    /// <param name="controls">The controls, which will get consequent tab indexes and tab stops</param>
    public static void SetTabOrder(params Control[] controls)
    {
      // Indexes start at 0 in argument order, so the first control passed receives focus first
      // within its container.
      int i = 0;
      controls.ForEach(delegate(Control control)
      {
        control.TabStop = true;
        control.TabIndex = i++;
      });
    }

    /// <summary>
    /// Получает типизированные данные из <see cref="IDataObject"/>
    /// </summary>
    /// <typeparam name="T">Тип, который необходимо получить</typeparam>
    /// <param name="dataObject">Объект</param>
    /// <returns>Данные указанного типа</returns>
    public static T GetDataTyped<T>(this IDataObject dataObject) where T : class
    {
      // Returns null if no data of type T is present or if the data is of another type, because of
      // the cast.
      return (T) dataObject.GetData(typeof(T));
    }

    [NotNull]
    public static T BindToLifetime<T>([NotNull] this T control, [NotNull] Lifetime lifetime) where T : System.Windows.Forms.Control
    {
      if (control == null) throw new ArgumentNullException("control");
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      // The control is disposed when the lifetime ends. Returning it allows the call to be chained
      // at creation.
      lifetime.AddDispose(control);
      return control;
    }
  }
}
