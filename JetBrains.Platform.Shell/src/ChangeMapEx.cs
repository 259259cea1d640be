/*
 * Looks up a provider's change in a change map and returns it as T, or null when it is absent or
 * of another type.
 */
using JetBrains.Annotations;

namespace JetBrains.Application
{
  public static class ChangeMapEx
  {
    [CanBeNull]
    public static T GetChange<T>([NotNull] this IChangeMap changeMap, [NotNull] IChangeProvider changeProvider)
      where T : class
    {
      return changeMap.GetChange(changeProvider) as T;
    }
  }
}
