/*
 * Searches the model depth-first for the first node that the model's comparer deems equal to the
 * target, and records the object path to it. Path stays null until a match is found.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.UI.Avalon.TreeListView.Contracts;
using JetBrains.Util;

namespace JetBrains.UI.Avalon.TreeListView.Implementation
{
  public class FindPathVisitor : ModelVisitor
  {
    private readonly object myTarget;

    public FindPathVisitor(object target)
    {
      myTarget = target;
    }

    [CanBeNull]
    public List<object> Path { get; private set; }

    protected override VisitResult OnVisit(object root, ITreeModelProvider model, List<object> path,
                                           HashSet<object> visited)
    {
      if (!Comparer.Equals(root, myTarget))
        return VisitResult.Continue;

      // The traversal shares this path list and trims it as it unwinds, so it is copied here.
      Path = path.ToList();
      return VisitResult.Finish;
    }
  }
}
