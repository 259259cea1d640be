/*
 * Recursive visitor that runs the given action on every visited item of type TProjectItem and then
 * hands the item to the base visit, so the action runs before the base traversal.
 */
using System;
using JetBrains.Util;

namespace JetBrains.ProjectModel
{
  public class ProjectItemsVisitor<TProjectItem> : RecursiveProjectVisitor where TProjectItem : class, IProjectItem
  {
    readonly Action<TProjectItem> myActionWithItem;

    public ProjectItemsVisitor(Action<TProjectItem> actionWithItem)
    {
      myActionWithItem = actionWithItem;
    }

    public override void VisitProjectItem(IProjectItem projectItem)
    {
      var item = projectItem as TProjectItem;
      if (item != null)
        myActionWithItem.Invoke(item);

      base.VisitProjectItem(projectItem);
    }
  }
}
