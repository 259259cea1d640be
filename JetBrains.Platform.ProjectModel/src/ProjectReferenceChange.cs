/*
 * Delta for a project-to-module reference, created with no child deltas. It reports the owning
 * project file as affected unless the change type is exactly REFERENCE_TARGET. Propagate wraps it
 * in a SUBTREE ProjectItemChange for its old project, which then carries it up to the solution.
 */
using System.Collections.Generic;
using JetBrains.Util;

namespace JetBrains.ProjectModel {
	public class ProjectReferenceChange : ProjectModelChange {
		public ProjectReferenceChange(IProjectToModuleReference projectModelElement, ProjectModelChangeType changeType)
			: base(EMPTY_DELTAS, projectModelElement, changeType) {
		}

		public
		override IProject GetOldProject() {
			// A removed reference takes the base class's answer; any other reference uses its
			// current project.
			return IsRemoved ? base.GetOldProject() : ProjectToModuleReference.GetProject();
		}

		public
		override void Accept(IProjectModelChangeDeltaVisitor visitor) {
			visitor.VisitProjectReferenceDelta(this);
		}

		protected
		override string ElementPath {
			get { return ProjectToModuleReference.Name; }
		}

		protected
		override string ElementDescription {
			get { return "reference"; }
		}

		public IProjectToModuleReference ProjectToModuleReference {
			get { return (IProjectToModuleReference)ProjectModelElement; }
		}

		protected
		override void CollectAffectedSolutionFiles(JetHashSet<IProjectFile> affectedSolutionFiles) {
			if (IsOpeningOrClosingProject())
				return;

			// changing reference just changes files - project file is not affected
			if (ChangeType != ProjectModelChangeType.REFERENCE_TARGET) {
				var projectFile = GetNewProjectFile();
				if (projectFile != null) affectedSolutionFiles.Add(projectFile);
			}
		}

		public override
		ProjectModelChange Propagate() {
			var oldProject = GetOldProject();

			var projectItemChange =
				new ProjectItemChange(new ProjectModelChange[] { this },
				  oldProject, oldProject.ParentFolder, ProjectModelChangeType.SUBTREE, oldProject.Location, oldProject.GetPersistentID());
			return projectItemChange.Propagate();
		}

		protected
		override ProjectModelChange Merge(ProjectModelChange other) {
			ProjectModelChange mergeResult = base.Merge(other);

			// After the base merge, an added result has its CHANGED bits cleared, so a reference
			// both added and changed within one merge reads as added only.
			if (mergeResult.IsAdded)
				mergeResult.ChangeType &= ~(ProjectModelChangeType.CHANGED);
			return mergeResult;
		}
	}
}
