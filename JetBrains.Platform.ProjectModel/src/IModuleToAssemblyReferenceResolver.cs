/*
 * Resolves an assembly reference target, seen from a source module, into a sequence of resolve
 * results.
 */
using System.Collections.Generic;
using JetBrains.ProjectModel.Model2.References;

namespace JetBrains.ProjectModel {
	public interface IModuleToAssemblyReferenceResolver
	{
	  IEnumerable<AssemblyReferenceResolveResult> ResolveAssemblyReferences(AssemblyReferenceTarget referenceTarget, IModule referenceSource);
  }
}
