using System;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  public static class DisposableEx
  {
    /// <summary>
    /// Runs the action on the object and disposes of it afterwards, also when the action throws.
    /// </summary>
    public static void UsingDo<T>([NotNull] this T disposable, [NotNull, InstantHandle] Action<T> action) where T : IDisposable
    {
      if (action == null) throw new ArgumentNullException("action");
      using (disposable)
        action(disposable);
    }
  }
}
