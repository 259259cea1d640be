using System.Linq;
using JetBrains.Annotations;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Update.SdkReferences;

namespace JetBrains.ProjectModel.References.Impl
{
  /// <summary>
  /// Makes a project's reference to an extension SDK from the SDK's manifest info, with a reference
  /// to each of the SDK's assemblies.
  /// </summary>
  [SolutionInstanceComponent]
  public class SdkReferenceFactory
  {
    [NotNull]
    public static SdkReferenceFactory GetInstance([NotNull] ISolution solution)
    {
      return solution.GetComponent<SdkReferenceFactory>();
    }

    [NotNull]
    public SdkReferenceImpl CreateSdkReference([NotNull] IProject project, [NotNull] SdkModuleInfo sdkModuleInfo)
    {
      var info = new SdkReferenceInfo(sdkModuleInfo.SdkName, sdkModuleInfo.Version, sdkModuleInfo.ManifestPath.FullPath, sdkModuleInfo.Identity);
      var nested = sdkModuleInfo.NestedAssemblies
        .Select(path => (IProjectToAssemblyReference) ProjectToAssemblyReference.CreateFromLocation(project, path));
      return new SdkReferenceImpl(project, info, nested);
    }
  }
}
