using System.Collections.Generic;

namespace JetBrains.Util
{
  /// <summary>
  /// Holds data of any kind under typed keys.
  /// </summary>
  public interface IUserDataHolder
  {
    T GetData<T>(Key<T> key) where T : class;
    void PutData<T>(Key<T> key, T val) where T : class;
    IEnumerable<KeyValuePair<object, object>> EnumerateData();
  }
}
