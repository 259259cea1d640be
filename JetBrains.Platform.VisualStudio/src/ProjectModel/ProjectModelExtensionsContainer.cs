using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.ProjectModel;

namespace JetBrains.VsIntegration.ProjectModel
{
  /// <summary>
  /// The extensions of the project model in a solution: its components of a given kind.
  /// </summary>
  [SolutionComponent]
  public class ProjectModelExtensionsContainer
  {
    [NotNull] private readonly ISolution mySolution;

    public ProjectModelExtensionsContainer([NotNull] ISolution solution)
    {
      if (solution == null) throw new ArgumentNullException("solution");
      mySolution = solution;
    }

    /// <summary>
    /// The extensions of kind <typeparamref name="T"/> that the predicate accepts.
    /// </summary>
    [NotNull]
    public IEnumerable<T> GetParts<T>([NotNull] Func<T, bool> predicate) where T : class
    {
      if (predicate == null) throw new ArgumentNullException("predicate");
      return mySolution.GetComponents<T>().Where(predicate);
    }
  }
}
