/*
 * Extension methods that create a project from explicit properties and locations and add it to a
 * SolutionElement as a top-level project. Each overload builds the project outside the lock. Under
 * the write lock, it then adds the project and, if the solution is valid, opens it through
 * ProjectManager. The first overload passes the project folder, project file and name; the second
 * passes only the project file location.
 */
using System;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Properties;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Impl
{
  public static class SolutionExtentions
  {
      public static IProject AddProjectFromLocation(this SolutionElement solution, IProjectProperties projectProperties, Guid projectGuid, FileSystemPath projectLocation, FileSystemPath projectFileLocation, string projectName)
      {
        var project = ProjectImpl.CreateProjectImpl(solution, projectProperties, solution.Locks, projectGuid, null, projectLocation, projectFileLocation, projectName);
        using( solution.Locks.UsingWriteLock())
        {
          solution.AddTopLevelProject(project);
          // Opening is skipped for an invalid solution, but the project stays added and is still
          // returned. Opening needs ProjectManager, which exists only after
          // InitializationCompleted.
          if( solution.IsValid() )
              solution.ProjectManager.OpenProject(project, null);
        }
        return project;
      }

      public static IProject AddProjectFromLocation(this SolutionElement solution, IProjectProperties projectProperties, FileSystemPath projectFileLocation, Guid projectGuid)
      {
        var project = ProjectImpl.CreateProjectImpl(solution, projectProperties, solution.Locks, projectGuid, null, projectFileLocation);
        using (solution.Locks.UsingWriteLock())
        {
          solution.AddTopLevelProject(project);
          if( solution.IsValid() )
              solution.ProjectManager.OpenProject(project, null);
        }
        return project;
      }
  }
}
