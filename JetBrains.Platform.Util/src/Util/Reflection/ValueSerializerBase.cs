/*
 * The XAML ValueSerializer version of the same scheme: it converts between T and string through a
 * pair of functions given at construction, in either a context-taking or a logger-taking form.
 * Each constructor sets only its own pair, and the conversion methods try the context-taking pair
 * first. Null strings and values that are not T go to the base ValueSerializer.
 */
namespace JetBrains.Util.Reflection
{
  using System;
  using System.Windows.Markup;

  using JetBrains.Annotations;
  using JetBrains.Reflection;

  /// <summary>
  /// Converts strings and value-types from serialized initialization expressions.
  /// </summary>
  /// <typeparam name="T">converted type</typeparam>
  public class ValueSerializerBase<T> : ValueSerializer
  {
    /// <summary>
    /// Only one of the two pairs is non-null in any instance, depending on which constructor ran.
    /// </summary>
    [CanBeNull] private readonly Func<IValueSerializerContext, string, T> myFFromString1;
    [CanBeNull] private readonly Func<string, ILogger, T> myFFromString2;
    [CanBeNull] private readonly Func<IValueSerializerContext, T, string> myFToString1;
    [CanBeNull] private readonly Func<T, ILogger, string> myFToString2;

    /// <summary>
    /// Creates a serializer from the given conversion functions.
    /// </summary>
    /// <param name="FToString">serialization function</param>
    /// <param name="FFromString">deserialization function</param>
    public ValueSerializerBase(
      [NotNull] Func<IValueSerializerContext, T, string> FToString,
      [NotNull] Func<IValueSerializerContext, string, T> FFromString)
    {
      // Both functions are required so the conversion methods always find a complete pair.
      if (FToString == null)
        throw new ArgumentNullException("FToString");
      if (FFromString == null)
        throw new ArgumentNullException("FFromString");
      myFToString1 = FToString;
      myFFromString1 = FFromString;
    }

    /// <summary>
    /// Creates a serializer from the given conversion functions.
    /// </summary>
    /// <param name="FToString">serialization function</param>
    /// <param name="FFromString">deserialization function</param>
    public ValueSerializerBase(
      [NotNull] Func<T, ILogger, string> FToString,
      [NotNull] Func<string, ILogger, T> FFromString)
    {
      if (FToString == null)
        throw new ArgumentNullException("FToString");
      if (FFromString == null)
        throw new ArgumentNullException("FFromString");
      myFToString2 = FToString;
      myFFromString2 = FFromString;
    }

    public override bool CanConvertToString(
      object value, IValueSerializerContext context)
    {
      // Any instance of T is accepted; whether it serialises well is left to the stored function.
      return (value is T) || base.CanConvertToString(value, context);
    }

    public override bool CanConvertFromString(
      string value, IValueSerializerContext context)
    {
      // Any non-null string is accepted without checking its content, so invalid text is only
      // handled when the from-string function runs; null is left to the base class.
      return value != null || base.CanConvertFromString(null, context);
    }

    public override string ConvertToString(
      object value, IValueSerializerContext context)
    {
      // Values that are not T, including null, go to the base serializer.
      if (!(value is T))
        return base.ConvertToString(value, context);
      if (myFToString1 != null)
        return myFToString1(context, (T) value);
      // The logger is taken from the serializer context only when this variant is used.
      if (myFToString2 != null)
        return myFToString2((T) value, context.GetSomeLogger());
      context.GetSomeLogger().LogAssertion(new InvalidOperationException("Missing any of the to-string converters."));
      // After logging the missing converter, an empty string is returned rather than null.
      return "";
    }

    public override object ConvertFromString(
      string value, IValueSerializerContext context)
    {
      // Null is never passed to the stored functions; the base class decides what to do with it.
      if (value == null)
        return base.ConvertFromString(value, context);
      if (myFFromString1 != null)
        return myFFromString1(context, value);
      if (myFFromString2 != null)
        return myFFromString2(value, context.GetSomeLogger());
      context.GetSomeLogger().LogAssertion(new InvalidOperationException("Missing any of the from-string converters."));
      // With no from-string function set, default(T) is returned after the logged assertion, which
      // is null for a reference type.
      return default(T);
    }
  }
}
