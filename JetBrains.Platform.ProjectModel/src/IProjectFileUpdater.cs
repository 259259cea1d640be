/*
 * Receives callbacks for item additions, removals, moves and property changes, and for project
 * references being added or removed.
 */
namespace JetBrains.ProjectModel {
	public interface IProjectFileUpdater {
		void OnItemAdded(ProjectItemChange addChange);

		void OnItemRemoved(ProjectItemChange changeDelta);

		void OnItemMoved(ProjectItemChange moveChange);

		void OnPropertyChanged(ProjectItemChange itemChange);

		void OnReferenceAdded(ProjectReferenceChange projectRefChange);

		void OnReferenceRemoved(ProjectReferenceChange modRefChange);
	}
}
