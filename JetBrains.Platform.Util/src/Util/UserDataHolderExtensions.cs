/*
 * Reads data stored under a key and creates it on first request. The creator runs only when no
 * value is found, and a null result is not stored, so the next call tries again. The second
 * overload passes caller state to the creator.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  public static class UserDataHolderExtensions
  {
    public static T GetOrCreateData<T>([NotNull] this IUserDataHolder dataHolder, Key<T> key, [NotNull] Func<T> creator) where T : class
    {
      T data = dataHolder.GetData(key);
      if (data == null)
      {
        data = creator();
        if (data != null)
          dataHolder.PutData(key, data);
      }

      return data;
    }

    public static T GetOrCreateData<T, TState>([NotNull] this IUserDataHolder dataHolder, Key<T> key, TState state, Func<TState, T> creator) where T : class
    {
      T data = dataHolder.GetData(key);
      if (data == null)
      {
        data = creator(state);
        if (data != null)
          dataHolder.PutData(key, data);
      }

      return data;
    }
  }
}
