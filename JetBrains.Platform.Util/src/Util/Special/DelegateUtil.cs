using System;
using JetBrains.Annotations;

namespace JetBrains.Util.Special {
  /// <summary>Calls on delegates that may be missing.</summary>
  public static class DelegateUtil {
    /// <summary>Calls the action with the argument, if there is an action.</summary>
    public static void Invoke_<T>([CanBeNull] this Action<T> action, T arg) {
      if (action != null) action(arg);
    }
  }
}
