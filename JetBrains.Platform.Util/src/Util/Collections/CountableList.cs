/*
 * List<T> marked as ICountable<T>; adds no members of its own.
 */
namespace JetBrains.Util.Collections
{
  using System.Collections.Generic;

  public class CountableList<T> : List<T>, ICountable<T>
  {
  }
}
