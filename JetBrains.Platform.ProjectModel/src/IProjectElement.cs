/*
 * A model element that may belong to a project and has a persistent string ID.
 */
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.ProjectModel {
	public interface IProjectElement : IProjectModelElement {
		[CanBeNull]
		IProject GetProject();

		string GetPersistentID();
	}
}
