using System.Collections.Generic;

namespace JetBrains.Util
{
  /// <summary>
  /// One shared empty read-only list per item type.
  /// </summary>
  public static class EmptyList<T>
  {
    public static readonly IList<T> InstanceList = new System.Collections.ObjectModel.ReadOnlyCollection<T>(EmptyArray<T>.Instance);
  }
}
