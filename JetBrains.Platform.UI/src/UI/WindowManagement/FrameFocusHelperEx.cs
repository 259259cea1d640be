/*
 * Runs a value-returning function through the action-based KeepCurrentFrame by capturing its
 * result in a local; the result stays default(T) unless nested runs.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.UI.WindowManagement
{
  public static class FrameFocusHelperEx
  {
    public static T KeepCurrentFrame<T>(this IFrameFocusHelper frameFocusHelper, [NotNull] Func<T> nested)
    {
      T result = default(T);
      frameFocusHelper.KeepCurrentFrame(() =>
        {
          result = nested();
        });
      return result;
    }
  }
}
