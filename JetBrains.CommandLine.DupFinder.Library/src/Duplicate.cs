using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.CommandLine.DupFinder.Library
{
  /// <summary>
  /// Code found in two or more places: the places, and its cost (how many of its tokens are compared).
  /// </summary>
  public class Duplicate
  {
    public Duplicate(int cost, [NotNull] IList<DuplicateFragment> fragments)
    {
      Cost = cost;
      Fragments = fragments;
    }

    public int Cost { get; private set; }

    [NotNull] public IList<DuplicateFragment> Fragments { get; private set; }
  }
}
