/*
 * Maps file extensions to project file types and back; each lookup yields a sequence.
 */
using System.Collections.Generic;

namespace JetBrains.ProjectModel {
	public interface IFileExtensionMapping {
		IEnumerable<ProjectFileType> GetFileTypes(string extension);
		IEnumerable<string> GetExtensions(ProjectFileType projectFileType);
	}
}
