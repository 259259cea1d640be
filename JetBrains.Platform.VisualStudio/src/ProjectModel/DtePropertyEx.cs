using System;
using EnvDTE;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.VsIntegration.ProjectModel
{
  /// <summary>
  /// Reads the value of an IDE automation property without failing: a property whose value cannot be read
  /// (the IDE throws), is empty or is of another type gives the default.
  /// </summary>
  public static class DtePropertyEx
  {
    private static bool TryGetValue([NotNull] Property property, out object value)
    {
      value = null;
      try
      {
        value = property.Value;
        return true;
      }
      catch (Exception ex)
      {
        Logger.LogExceptionSilently(ex);
        return false;
      }
    }

    public static bool HasValue([NotNull] this Property property)
    {
      object value;
      return TryGetValue(property, out value) && value != null;
    }

    public static bool HasValueOfType<T>([NotNull] this Property property)
    {
      object value;
      return TryGetValue(property, out value) && value is T;
    }

    /// <summary>
    /// An enumeration's value may come as its underlying number: it is converted.
    /// </summary>
    public static T GetValueSafe<T>([NotNull] this Property property, T defaultValue = default(T))
    {
      object value;
      if (!TryGetValue(property, out value) || value == null)
        return defaultValue;
      if (value is T)
        return (T) value;
      if (typeof(T).IsEnum && value is IConvertible)
        return (T) Enum.ToObject(typeof(T), value);
      return defaultValue;
    }

    public static string GetStringValueSafe([NotNull] this Property property, [CanBeNull] string defaultValue = "")
    {
      return property.GetValueSafe(defaultValue);
    }

    public static bool GetBoolValueSafe([NotNull] this Property property, bool defaultValue = false)
    {
      return property.GetValueSafe(defaultValue);
    }

    public static int GetIntValueSafe([NotNull] this Property property, int defaultValue = 0)
    {
      return property.GetValueSafe(defaultValue);
    }
  }
}
