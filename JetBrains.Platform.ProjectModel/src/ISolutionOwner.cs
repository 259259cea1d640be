/*
 * Checks whether a solution is valid and supplies the factories for project properties and
 * flavours.
 */
using JetBrains.ProjectModel.Properties;

namespace JetBrains.ProjectModel {

  public interface ISolutionOwner
  {
    bool IsSolutionValid(ISolution solution);
    ProjectPropertiesFactory ProjectPropertiesFactory { get; }
    ProjectFlavoursFactory ProjectFlavoursFactory { get; }
    bool IsRealSolutionOwner { get; }

  }
}
