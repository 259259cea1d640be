using System.Collections.Generic;
using System.IO;
using JetBrains.ProjectModel.Update.SdkReferences;

namespace JetBrains.ProjectModel.References
{
  /// <summary>
  /// A project's reference to an extension SDK, with the references to the SDK's own assemblies.
  /// </summary>
  public interface IProjectToSdkReference : IProjectToModuleReference
  {
    SdkReferenceInfo SdkReferenceInfo { get; }
    IEnumerable<IProjectToAssemblyReference> NestedAssemblyReferences { get; }
    void Dump(TextWriter textWriter);
  }
}
