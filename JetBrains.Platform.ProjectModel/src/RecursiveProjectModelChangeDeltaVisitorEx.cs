/*
 * Extension methods that walk a project model change and its nested deltas with a recursive
 * visitor. They call a callback either for each change delta or for each project item delta.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.ProjectModel
{
  public static class RecursiveProjectModelChangeDeltaVisitorEx
  {
    public static void VisitDeltasRecursively(
      [NotNull] this ProjectModelChange change,
      [NotNull] Action<ProjectModelChange> FWithDelta)
    {
      if (change == null)
        throw new ArgumentNullException("change");
      if (FWithDelta == null)
        throw new ArgumentNullException("FWithDelta");

      // The item callback is passed as null, so only FWithDelta is given to the visitor. The
      // explicit cast gives that null its delegate type.
      change.Accept(new RecursiveProjectModelChangeDeltaVisitor(FWithDelta, (Action<ProjectItemChange>) null));
    }

    public static void VisitItemDeltasRecursively(
      [NotNull] this ProjectModelChange change,
      [NotNull] Action<ProjectItemChange> FWithItemDelta)
    {
      if (change == null)
        throw new ArgumentNullException("change");
      if (FWithItemDelta == null)
        throw new ArgumentNullException("FWithItemDelta");

      change.Accept(new RecursiveProjectModelChangeDeltaVisitor((Action<ProjectModelChange>) null, FWithItemDelta));
    }
  }
}
