/*
 * Wraps a delegate as a one-way WPF IMultiValueConverter. Convert passes only the bound values to
 * it, ignoring target type, parameter and culture, and ConvertBack always throws
 * NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using JetBrains.Annotations;

namespace JetBrains.UI.Avalon
{
// ReSharper disable InconsistentNaming
  public class MultiValueConverter : IMultiValueConverter
  {
    private readonly Func<object[], object> _fConvert;

    public MultiValueConverter([NotNull] Func<object[], object> FConvert)
    {
      // Checked once here so Convert can call the delegate without a null test.
      if (FConvert == null) throw new ArgumentNullException("FConvert");
      _fConvert = FConvert;
    }

    object IMultiValueConverter.Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
      // ReSharper restore InconsistentNaming

      return _fConvert(values);
    }

// ReSharper disable InconsistentNaming
    object[] IMultiValueConverter.ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
      throw new NotSupportedException("Backwards conversion unsupported.");
    }
    // ReSharper restore InconsistentNaming

  }
}
