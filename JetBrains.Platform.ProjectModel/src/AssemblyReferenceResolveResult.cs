/*
 * Holds the file path that an assembly reference resolved to; the constructor rejects null and the
 * path cannot change afterwards.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.ProjectModel {
	public class AssemblyReferenceResolveResult {
		[NotNull] readonly FileSystemPath myPathToAssemblyFile;

		public AssemblyReferenceResolveResult([NotNull] FileSystemPath pathToAssemblyFile) {
			if (pathToAssemblyFile == null) throw new ArgumentNullException(nameof(pathToAssemblyFile));
			myPathToAssemblyFile = pathToAssemblyFile;
		}

		public FileSystemPath PathToAssemblyFile => myPathToAssemblyFile;
	}
}
