/*
 * Shared do-nothing Action delegates for zero, one or two arguments, one static instance per
 * closed generic type.
 */
namespace ReSharper.Util
{
  using System;

  public static class EmptyAction
  {
    public static Action Instance = () => {};
  }

  public static class EmptyAction<T>
  {
    public static Action<T> Instance = (T t) => {};
  }

  public static class EmptyAction<T1, T2>
  {
    public static Action<T1, T2> Instance = (T1 t1, T2 t2) => {};
  }
}
