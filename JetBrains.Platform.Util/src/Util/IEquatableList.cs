using System.Collections.Generic;

namespace JetBrains.Util
{
  /// <summary>
  /// A list compared with another by its items.
  /// </summary>
  public interface IEquatableList<TItem> : IList<TItem>
  {
  }
}
