/*
 * Cached delegates that return their argument unchanged, typed as the base type T2.
 */
using System;

namespace JetBrains.Util
{
  public static class IdentityFunc<T1, T2> where T1 : T2
  {
    public static readonly Func<T1, T2> Instance = t => t;
    public static readonly Converter<T1, T2> Converter = t => t;
  }
}
