using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.Application
{
  /// <summary>
  /// The changes contributed by the providers during one change notification.
  /// </summary>
  public interface IChangeMap
  {
    [NotNull] IEnumerable<TChangeType> GetChanges<TChangeType>();
    [CanBeNull] object GetChange([NotNull] IChangeProvider changeProvider);
  }
}
