using JetBrains.Annotations;
using JetBrains.ProjectModel.Impl;
using JetBrains.Util;

namespace JetBrains.ProjectModel.References.Impl
{
  /// <summary>
  /// A reference to a COM component through its manifest file: an assembly reference located at
  /// the manifest, which remembers the manifest path it was made from.
  /// </summary>
  public class ProjectToComAssemblyReference : ProjectToAssemblyReference
  {
    [NotNull] public readonly FileSystemPath ManifestFilePath;

    public ProjectToComAssemblyReference([NotNull] IProject project, [NotNull] FileSystemPath manifestFilePath)
      : base(project, CreateFromLocation(project, manifestFilePath).ReferenceTarget)
    {
      ManifestFilePath = manifestFilePath;
    }
  }
}
