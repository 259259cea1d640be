using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains
{
  /// <summary>
  /// Provides reflection-oriented utility methods.
  /// </summary>
  public static class ReflectionUtil
  {
    /// <summary>
    /// Enumerates values of the enum type.
    /// </summary>
    /// <typeparam name="T"> The type of enum to enumerate. </typeparam>
    /// <returns> Enum values. </returns>
    [NotNull]
    public static IEnumerable<T> EnumerateEnumValues<T>()
    {
      // Enum.GetValues yields one entry per declared member, so aliased values appear more than
      // once.
      foreach (object enumValue in Enum.GetValues(typeof(T)))
        yield return (T)enumValue;
    }
  }
}
