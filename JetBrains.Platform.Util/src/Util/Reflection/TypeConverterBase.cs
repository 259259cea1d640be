/*
 * A TypeConverter that converts between T and string by calling a pair of functions supplied at
 * construction. One constructor takes functions that receive the descriptor context, the other
 * takes functions that receive a logger obtained from the context, and each sets only its own pair
 * of fields. Conversions from T to T return the value unchanged, and any other source or
 * destination type is passed to the base TypeConverter.
 */
namespace JetBrains.Util.Reflection
{
  using System;
  using System.ComponentModel;
  using System.Globalization;

  using JetBrains.Annotations;
  using JetBrains.Reflection;


  /// <summary>
  /// Type converter factory-based base class to handle simple type conversions.
  /// </summary>
  /// <typeparam name="T">The intermediate converted type.</typeparam>
  public class TypeConverterBase<T> : TypeConverter
  {
    /// <summary>
    /// Each constructor fills one pair and leaves the other null; the Convert methods try pair 1
    /// before pair 2.
    /// </summary>
    [CanBeNull] private readonly Func<ITypeDescriptorContext, CultureInfo, string, T> myFFromString1;
    [CanBeNull] private readonly Func<CultureInfo, string, ILogger, T> myFFromString2;
    [CanBeNull] private readonly Func<ITypeDescriptorContext, CultureInfo, T, string> myFToString1;
    [CanBeNull] private readonly Func<CultureInfo, T, ILogger, string> myFToString2;

    /// <summary>
    /// ToStringFromString converter.
    /// </summary>
    /// <param name="FToString">Converts intermediate type to a line.</param>
    /// <param name="FFromString">Converts line to an intermediate type.</param>
    public TypeConverterBase(
      [NotNull] Func<ITypeDescriptorContext, CultureInfo, T, string> FToString, 
      [NotNull] Func<ITypeDescriptorContext, CultureInfo, string, T> FFromString)
    {
      // Rejecting null here means the pair this constructor sets is always complete.
      if (FToString == null)
        throw new ArgumentNullException("FToString");
      if (FFromString == null)
        throw new ArgumentNullException("FFromString");
      myFToString1 = FToString;
      myFFromString1 = FFromString;
    }

    /// <summary>
    /// ToStringFromString converter.
    /// </summary>
    /// <param name="FToString">Converts intermediate type to a line.</param>
    /// <param name="FFromString">Converts line to an intermediate type.</param>
    public TypeConverterBase(
      [NotNull] Func<CultureInfo, T, ILogger, string> FToString,
      [NotNull] Func<CultureInfo, string, ILogger, T> FFromString)
    {
      if (FToString == null)
        throw new ArgumentNullException("FToString");
      if (FFromString == null)
        throw new ArgumentNullException("FFromString");
      myFToString2 = FToString;
      myFFromString2 = FFromString;
    }

    public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
    {
      // Accepts T itself, which ConvertFrom returns unchanged, and strings, which go through the
      // stored function.
      return sourceType == typeof(T) || sourceType == TypeOf.String || base.CanConvertFrom(context, sourceType);
    }

    public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
    {
      return destinationType == typeof(T) || destinationType == TypeOf.String || base.CanConvertTo(context, destinationType);
    }

    public override object ConvertFrom(
      ITypeDescriptorContext context, CultureInfo culture, object value)
    {
      // A value that is already T is returned as is, without calling any conversion function.
      if (value is T)
        return value;
      // Non-string input, including null, is handed to the base TypeConverter, which throws
      // NotSupportedException for conversions it does not know.
      if (!(value is string))
        return base.ConvertFrom(context, culture, value);
      if (myFFromString1 != null)
        return myFFromString1(context, culture, (string) value);
      // The logger-taking variant gets its logger from the context at call time.
      if (myFFromString2 != null)
        return myFFromString2(culture, (string) value, context.GetSomeLogger());
      // With neither pair set this logs an assertion and returns default(T) instead of throwing.
      context.GetSomeLogger().LogAssertion(new InvalidOperationException("Missing any of the from-string converters."));
      return default(T);
    }

    public override object ConvertTo(
      ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
    {
      // Null and values of other types are not handled here and go to the base converter.
      if (!(value is T))
        return base.ConvertTo(context, culture, value, destinationType);
      if (destinationType == typeof(T))
        return value;
      if (destinationType == TypeOf.String)
      {
        if (myFToString1 != null)
          return myFToString1(context, culture, (T) value);
        if (myFToString2 != null)
          return myFToString2(culture, (T) value, context.GetSomeLogger());
        context.GetSomeLogger().LogAssertion(new InvalidOperationException("Missing any of the to-string converters."));
        // The fallback is an empty string, not null, after logging the assertion.
        return "";
      }
      // Destinations other than T and string are left to the base converter.
      return base.ConvertTo(context, culture, value, destinationType);
    }
  }
}
