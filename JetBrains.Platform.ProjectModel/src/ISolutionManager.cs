using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.ProjectModel
{
  /// <summary>
  /// Opens and closes solutions outside the IDE (the command-line programs open theirs through it). Opening and closing
  /// take the write lock.
  /// </summary>
  public interface ISolutionManager
  {
    /// <summary>Opens the solution of a .sln file; null when it cannot be imported.</summary>
    [CanBeNull] ISolution OpenExistingSolution([NotNull] FileSystemPath solutionFilePath);

    /// <summary>Opens a new, empty solution whose file is to be at the given path.</summary>
    [NotNull] ISolution OpenNewSolution([NotNull] FileSystemPath solutionFilePath);

    /// <summary>The solutions now open.</summary>
    [NotNull] IEnumerable<ISolution> GetSolutions();

    bool CloseSolution([NotNull] ISolution solution);
  }
}
