/*
 * Finds the most derived class that a set of objects share, using repeated assignability checks.
 * It then uses that class to build a strongly typed List<T> through reflection and copies the
 * items into it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Util;

namespace JetBrains.UI.Wpf.DragDrop.Utilities
{
  public class TypeUtilities
  {
    /// <summary>
    /// The source is enumerated twice, once to find the element type and once to fill the list, so
    /// it must yield the same items both times.
    /// </summary>
    public static IEnumerable CreateDynamicallyTypedList(IEnumerable source)
    {
      Type type = GetCommonBaseClass(source);
      Type listType = typeof(List<>).MakeGenericType(type);
      MethodInfo addMethod = listType.GetMethod("Add");
      object list = listType.GetConstructor(Type.EmptyTypes).Invoke(null);

      foreach (var o in source)
        addMethod.Invoke(list, new[] {o});

      return (IEnumerable) list;
    }

    public static Type GetCommonBaseClass(IEnumerable e)
    {
      return GetCommonBaseClass(e.Cast<object>().Select(o => o.GetType()).ToArray());
    }

    /// <summary>
    /// Returns TypeOf.Object for an empty array; otherwise the result starts at the first type and
    /// widens as each later type is visited.
    /// </summary>
    public static Type GetCommonBaseClass(Type[] types)
    {
      // ISSUE: the algorithm here is naive and inefficient,
      // but practically it shouldn't do many operations

      if (types.Length == 0) return TypeOf.Object;

      Type result = types[0];

      for (int i = 1; i < types.Length; i++)
      {
        // If the next type is a base of the current result, it becomes the result:
        // ArgumentNullException followed by ArgumentException gives ArgumentException.
        if (types[i].IsAssignableFrom(result))
        {
          result = types[i];
          continue;
        }

        // Otherwise the result climbs its base-class chain until it accepts types[i]: string
        // followed by int climbs from string to object.
        while (!result.IsAssignableFrom(types[i]))
          result = result.BaseType;
      }

      return result;
    }
  }
}
