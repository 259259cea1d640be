/*
 * Resolves the assembly references of modules, either at once through ResolveAssemblyReferences or
 * queued through QueueResolveAssemblyReferences. Single references are resolved with Resolve, and
 * UpdateReferenceAndFire stores a result.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.Model2.References;

namespace JetBrains.ProjectModel.Model2.Assemblies.Interfaces
{
  /// <summary>
  /// Resolves module-to-assembly references, at once or queued on the project model update thread.
  /// </summary>
  public interface IModuleReferenceResolveManager
  {
    void ResetCache();
    void ResolveAssemblyReferences(IEnumerable<IModuleToAssemblyReference> references);
    void QueueResolveAssemblyReferences(IEnumerable<IModuleToAssemblyReference> references);
    /// <summary>
    /// Runs the continuation once, after the queued resolve work, within the lifetime.
    /// </summary>
    void ExecuteOnceAfterAllDone(Lifetime lifetime, Action continuation);
    /// <summary>
    /// May return null when the target cannot be resolved from that source module.
    /// </summary>
    [CanBeNull] AssemblyReferenceResolveResult Resolve(AssemblyReferenceTarget referenceTarget, IModule referenceSource);
    void WipeReferencesResolve(IEnumerable<IModuleToAssemblyReference> references);
    /// <summary>
    /// Also takes a null result.
    /// </summary>
    void UpdateReferenceAndFire(IModuleToAssemblyReference reference, [CanBeNull] AssemblyReferenceResolveResult resolveResult);
  }
}
