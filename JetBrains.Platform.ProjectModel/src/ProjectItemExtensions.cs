/*
 * Starts a recursive visitor, built with the given flag value, at a project item so that it visits
 * that item and everything beneath it.
 */
using JetBrains.Util;

namespace JetBrains.ProjectModel
{
  public static class ProjectItemExtensions
  {
    private class MyVisitor : RecursiveProjectVisitor
    {
      private readonly bool myValue;

      public MyVisitor(bool value)
      {
        myValue = value;
      }


      public override void VisitProjectItem(IProjectItem projectItem)
      {
        base.VisitProjectItem(projectItem);
      }

      public override void VisitProject(IProject project)
      {
        base.VisitProject(project);
      }
    }

    public static void SetAddedExplicitlyPropertyRecursive(this IProjectItem projectItem, bool value)
    {
      projectItem.Accept(new MyVisitor(value));
    }
  }
}
