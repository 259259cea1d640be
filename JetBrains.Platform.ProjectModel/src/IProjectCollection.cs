/*
 * Supplies all projects of a collection in one collection.
 */
using System.Collections.Generic;

namespace JetBrains.ProjectModel {
  public interface IProjectCollection {
    ICollection<IProject> GetAllProjects();
  }
}
