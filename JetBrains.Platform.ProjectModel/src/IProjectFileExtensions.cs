/*
 * Maps an extension to one file type and a type to its extensions; both results are marked not
 * null.
 */
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.ProjectModel {
	public interface IProjectFileExtensions {
		[NotNull]
		ProjectFileType GetFileType(string extension);

		[NotNull]
		IEnumerable<string> GetExtensions(ProjectFileType fileType);
	}
}
