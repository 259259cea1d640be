/*
 * Supplies a project's target platform to the shared project model description logic by reading it
 * from the project's Visual Studio hierarchy. The constructor only forwards its services to the
 * base builder. The single override asks the hierarchy root for two string properties and turns
 * them into a TargetPlatformData, or reports no platform when either is absent.
 */
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Caches;
using JetBrains.ProjectModel.Properties;
using JetBrains.ProjectModel.Properties.VB;
using JetBrains.ProjectModel.Update;
using JetBrains.VsIntegration.ActionManagement;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using JetBrains.VsIntegration.ProjectModel;

namespace JetBrains.VsIntegration.DevEleven.ProjectModel
{
  [SolutionInstanceComponent]
  public class ProjectModelDescriptorBuilder11 : ProjectModelDescriptionBuilder
  {
    public ProjectModelDescriptorBuilder11(ISolution solution, PlatformManager platformManager, ProjectFlavoursFactory projectFlavoursFactory,
      ProjectModelUpdater projectModelUpdater, ProjectModelExtensionsContainer projectModelExtensionsContainer, IProjectFileExtensions projectFileExtensions,
      VSBuildSettingsManager buildSettingsManager, VsLocalizer localizer, VSSolutionManager vsSolutionManager,
      ISolutionCachesConfiguration solutionCachesConfiguration, IVsEnvironmentInformation vsEnvironmentInformation, 
      ProjectModelPropertiesBuilder projectModelPropertiesBuilder)
        : base(solution, platformManager, projectFlavoursFactory, projectModelUpdater, projectModelExtensionsContainer, projectFileExtensions,
          buildSettingsManager, localizer, vsSolutionManager, solutionCachesConfiguration, vsEnvironmentInformation, projectModelPropertiesBuilder)
    {
    }

    protected override TargetPlatformData GetTargetPlatformData(Microsoft.VisualStudio.Shell.Interop.IVsHierarchy hierarchy)
    {
      // Both values are read from the root item of the hierarchy, which holds project-level
      // properties. The interop enum value is cast to the wrapper's VSHPROPID type so the typed
      // GetProperty helper can read it.
      var platformIdentifier = hierarchy.GetRootItem().GetProperty<string>((VSHPROPID) Microsoft.VisualStudio.Shell.Interop.__VSHPROPID5.VSHPROPID_TargetPlatformIdentifier);

      // A missing identifier means there is no platform to report, and the version is then not
      // read at all.
      if (platformIdentifier == null)
        return null;

      var platformVersion = hierarchy.GetRootItem().GetProperty<string>((VSHPROPID) Microsoft.VisualStudio.Shell.Interop.__VSHPROPID5.VSHPROPID_TargetPlatformVersion);

      if (platformVersion == null)
        return null;

      // Only reached when both strings are non-null, so TargetPlatformData never gets a null part
      // from here.
      return new TargetPlatformData(platformIdentifier, platformVersion);
    }
  }
}
