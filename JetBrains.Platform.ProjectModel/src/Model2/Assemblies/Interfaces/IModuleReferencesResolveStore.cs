/*
 * Answers what each kind of module reference resolves to, and which references point at an
 * assembly. Every GetResolveResult overload may return null, which leaves that reference
 * unresolved.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel.Model2.References;
using JetBrains.ProjectModel.References;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Model2.Assemblies.Interfaces
{
  /// <summary>
  /// The solution's store of what each module reference resolves to.
  /// </summary>
  public interface IModuleReferencesResolveStore
  {
    [CanBeNull] IModule GetResolveResult(IModuleToModuleReference reference);
    [CanBeNull] IAssembly GetResolveResult(IModuleToAssemblyReference reference);
    [CanBeNull] IProject GetResolveResult(IProjectToProjectReference reference);
    [CanBeNull] IProject GetResolveResult(IProjectToSdkReference reference);
    /// <summary>
    /// Gives the particular file chosen for the reference, where the overload above gives the
    /// assembly identity.
    /// </summary>
    [CanBeNull] IAssemblyFile GetAssemblyFileResolveResult([NotNull] IModuleToAssemblyReference reference);
    IEnumerable<IModuleToAssemblyReference> GetReferencesToAssembly(IAssembly assembly);
    /// <summary>
    /// Finds references by either key, so a reference can match through its hint path when info is
    /// null.
    /// </summary>
    IEnumerable<IModuleToAssemblyReference> GetReferencesToAssemblyByAssemblyNameOrHintPath(FileSystemPath hintPath, [CanBeNull] AssemblyNameInfo info);
    /// <summary>
    /// The assembly references that have no resolve result.
    /// </summary>
    ICollection<IModuleToAssemblyReference> UnresolvedToAssemblyReferences { get; }
  }
}
