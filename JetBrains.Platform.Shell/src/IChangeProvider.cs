using JetBrains.Annotations;

namespace JetBrains.Application
{
  /// <summary>
  /// A node of the change graph: when a provider it depends upon changes, it is executed with the
  /// changes gathered so far and returns its own change, or null for none.
  /// </summary>
  public interface IChangeProvider
  {
    [CanBeNull] object Execute([NotNull] IChangeMap changeMap);
  }
}
