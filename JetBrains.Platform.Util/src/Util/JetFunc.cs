#region Using Directives

using System;

#endregion

namespace JetBrains.Util
{
  /// <summary> Simple <see cref="Func{T}"/> wrapper that supplies standard Funcs such as True, False, etc </summary>
  public static class JetFunc
  {
    /// <summary>
    /// Shared cached delegates, so callers can reuse them instead of allocating new lambdas.
    /// </summary>
    public static readonly Func<bool> True = () => true;
    public static readonly Func<bool> False = () => false;
  }


  /// <summary> <see cref="Func{T,TResult}"/> wrapper that supplies standard <see cref="Func{T,TResult}"/> such as IdentityConverter, True, False, etc </summary>
  public static class JetFunc<T>
  {
    public static readonly Func<T, bool> True = t => true;
    public static readonly Func<T, bool> False = t => false;
    /// <summary>
    /// Identity and IdentityConverter do the same thing but have different delegate types, which do
    /// not convert to each other.
    /// </summary>
    public static readonly Func<T, T> Identity = t => t;
    public static readonly Converter<T, T> IdentityConverter = t => t;
  }


  /// <summary> <see cref="Func{T1,T2,TResult}"/> wrapper that supplies standard <see cref="Func{T1,T2,TResult}"/> such as True, False </summary>
  public static class JetFunc<T1, T2>
  {
    public static readonly Func<T1, T2, bool> True = (t1, t2) => true;
    public static readonly Func<T1, T2, bool> False = (t1, t2) => false;
  }


  /// <summary> <see cref="Predicate{T}"/> wrapper that supplies standard <see cref="Predicate{T}"/> such as True, False </summary>
  public static class JetPredicate<T>
  {
    public static readonly Predicate<T> True = t => true;
    public static readonly Predicate<T> False = t => false;
  }
}
