using System;
using JetBrains.Annotations;

namespace JetBrains.Extension
{
  public static class FuncEx
  {
    /// <summary>
    /// Binds the second argument of the function: the result takes the first argument alone and calls the function with
    /// both. The bound value is taken once, when binding.
    /// </summary>
    [NotNull]
    public static Func<T1, TResult> Beta<T1, T2, TResult>([NotNull] this Func<T1, T2, TResult> func, T2 arg2)
    {
      if (func == null) throw new ArgumentNullException("func");
      return arg1 => func(arg1, arg2);
    }
  }
}
