using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.CommandLine.DupFinder.Library
{
  /// <summary>
  /// What a search found: the files it read, their total cost, and the duplicates, costliest first.
  /// </summary>
  public class DupFinderResult
  {
    public DupFinderResult([NotNull] IList<FileSystemPath> files, int codebaseCost, [NotNull] IList<Duplicate> duplicates)
    {
      Files = files;
      CodebaseCost = codebaseCost;
      Duplicates = duplicates;
    }

    [NotNull] public IList<FileSystemPath> Files { get; private set; }

    public int CodebaseCost { get; private set; }

    [NotNull] public IList<Duplicate> Duplicates { get; private set; }

    /// <summary>
    /// The cost of the duplicated code: each duplicate's cost once.
    /// </summary>
    public int TotalDuplicatesCost
    {
      get { return Duplicates.Sum(duplicate => duplicate.Cost); }
    }

    /// <summary>
    /// The cost of all places of duplicated code.
    /// </summary>
    public int TotalFragmentsCost
    {
      get { return Duplicates.Sum(duplicate => duplicate.Cost * duplicate.Fragments.Count); }
    }
  }
}
