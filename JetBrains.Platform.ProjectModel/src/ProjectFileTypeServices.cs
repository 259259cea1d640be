/*
 * Gives shell-wide service lookup per project file type. Each IProjectFileTypeServices member is
 * forwarded to the inherited SplittedComponentContainer method of the same name, with components
 * keyed by ProjectFileType and grouped through ProjectFileTypeAttribute. The interface is
 * implemented explicitly, so these forwarding members are reachable only through an
 * IProjectFileTypeServices reference.
 */
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.Application.Extensibility;

namespace JetBrains.ProjectModel
{
  [ShellComponent]
  public class ProjectFileTypeServices :
    SplittedComponentContainer<ProjectFileType, ProjectFileTypeAttribute>,
    IProjectFileTypeServices
  {
    #region Implementation of IProjectFileTypeServices

    TService IProjectFileTypeServices.GetService<TService>(ProjectFileType projectFileType)
    {
      return GetService<TService>(projectFileType);
    }

    IEnumerable<TService> IProjectFileTypeServices.GetServices<TService>(ProjectFileType projectFileType)
    {
      return GetServices<TService>(projectFileType);
    }

    TService IProjectFileTypeServices.TryGetService<TService>(ProjectFileType projectFileType)
    {
      return TryGetService<TService>(projectFileType);
    }

    IEnumerable<TService> IProjectFileTypeServices.GetServicesFromAll<TService>()
    {
      return GetServicesFromAll<TService>();
    }

    IEnumerable<TService> IProjectFileTypeServices.GetMultipleServicesFromAll<TService>()
    {
      return GetMultipleServicesFromAll<TService>();
    }

    #endregion
  }
}
