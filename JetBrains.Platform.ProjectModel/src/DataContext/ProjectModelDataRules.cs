/*
 * Shell component that registers four data rules for its lifetime, so each of these constants can
 * be derived from the others. A single element and a one-element array convert both ways. The
 * array is reduced to a solution or project only when all its elements agree. Each rule returns
 * null when it cannot derive one unambiguous value.
 */
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.ProjectModel.DataContext
{
  [ShellComponent]
  public class ProjectModelDataRules
  {
    public ProjectModelDataRules(Lifetime lifetime, DataContexts contexts)
    {
      contexts.RegisterDataRule(lifetime, "ProjectElementToProjectElementsRule", DataConstants.PROJECT_MODEL_ELEMENTS, ProjectElementToProjectElementsRule);
      contexts.RegisterDataRule(lifetime, "ProjectElementsToProjectElementRule", DataConstants.PROJECT_MODEL_ELEMENT, ProjectElementsToProjectElementRule);
      contexts.RegisterDataRule(lifetime, "ProjectElementsToSolution", DataConstants.SOLUTION, ProjectElementsToSolution);
      contexts.RegisterDataRule(lifetime, "ProjectElementsToProject", DataConstants.Project, ProjectElementsToProject);
    }

    private static IProjectModelElement[] ProjectElementToProjectElementsRule(IDataContext context)
    {
      var projectElement = context.GetData(DataConstants.PROJECT_MODEL_ELEMENT);
      if (projectElement == null) return null;
      return new[] {projectElement};
    }

    private static IProjectModelElement ProjectElementsToProjectElementRule(IDataContext context)
    {
      var projectElements = context.GetData(DataConstants.PROJECT_MODEL_ELEMENTS);
      // Only a selection of exactly one element yields a single element; empty or multi-element
      // selections give null.
      if (projectElements == null || projectElements.Length != 1) return null;
      return projectElements[0];
    }

    /// <summary>
    /// Elements with no solution are ignored, and elements belonging to different solution
    /// instances give null. For example, [a in S1, b with none, c in S1] gives S1, while [a in S1,
    /// c in S2] gives null.
    /// </summary>
    private static ISolution ProjectElementsToSolution(IDataContext ctx)
    {
      var projectElements = ctx.GetData(DataConstants.PROJECT_MODEL_ELEMENTS);
      if (projectElements == null)
        return null;

      ISolution cachedResult = null;
      for (int i = 0; i < projectElements.Length; i++)
      {
        var projectElement = projectElements[i];

        var solution = projectElement.GetSolution();
        if (solution != null)
        {
          if (cachedResult == null)
          {
            cachedResult = solution;
            continue;
          }

          // Solutions are compared by reference, not by Equals.
          if (ReferenceEquals(cachedResult, solution))
            continue;

          return null;
        }
      }

      return cachedResult;
    }

    /// <summary>
    /// Same reduction as for the solution, but elements that are not IProjectElement are skipped
    /// entirely.
    /// </summary>
    private static IProject ProjectElementsToProject(IDataContext ctx)
    {
      var projectElements = ctx.GetData(DataConstants.PROJECT_MODEL_ELEMENTS);
      if (projectElements == null)
        return null;

      IProject cachedResult = null;
      for (int i = 0; i < projectElements.Length; i++)
      {
        var projectElement = projectElements[i] as IProjectElement;
        if (projectElement == null)
          continue;

        var project = projectElement.GetProject();
        if (project!=null)
        {
          if (cachedResult == null)
          {
            cachedResult = project;
            continue;
          }

          if (!ReferenceEquals(cachedResult, project))
            return null;
        }
      }

      return cachedResult;
    }
  }
}
