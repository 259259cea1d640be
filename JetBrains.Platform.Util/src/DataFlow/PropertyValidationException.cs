/*
 * An exception that carries the property which refused a value and the refused value itself, along
 * with the message; the enum and not-empty validators throw it from BeforeChange handlers so
 * callers can report which property failed.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.DataFlow
{
  /// <summary>
  /// Signals a validation error, e.g. when setting a new value in a "c-stylish" property.
  /// </summary>
  public class PropertyValidationException : ValidationException
  {
    [NotNull] private readonly IUntypedProperty myProperty;
    /// <summary>
    /// May hold null, for example when the not-empty validator rejects a null string.
    /// </summary>
    [CanBeNull] private readonly object myValue;


    /// <summary>
    /// The base constructor receives the message before these null checks run.
    /// </summary>
    public PropertyValidationException([NotNull] IUntypedProperty property, [CanBeNull] object value,
                                       [NotNull] string message)
      : base(message)
    {
      if (property == null)
        throw new ArgumentNullException(nameof(property));
      if (message == null)
        throw new ArgumentNullException(nameof(message));

      myProperty = property;
      myValue = value;
    }

    [NotNull]
    public IUntypedProperty Property
    {
      get { return myProperty; }
    }

    [CanBeNull]
    public object Value
    {
      get { return myValue; }
    }
  }
}
