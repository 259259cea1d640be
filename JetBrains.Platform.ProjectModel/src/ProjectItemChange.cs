/*
 * Describes a change to a project item (file, folder or project) as a node in a delta tree. It
 * keeps the item's old parent folder, location, persistent ID and external change kind, so the
 * delta can still describe the item's old position. Propagate builds parent deltas upward through
 * the old folders to a SolutionChange, and CollectAffectedSolutionFiles reports the solution and
 * project files this change touches.
 */
using System.Collections.Generic;
using JetBrains.Util;

namespace JetBrains.ProjectModel {
	public class ProjectItemChange : ProjectModelChange {
		readonly IProjectFolder myOldParentFolder;
		readonly ExternalChangeType myExternalChangeType;
		readonly FileSystemPath myOldLocation;
		readonly string myOldPersistentId;

		public ProjectItemChange(IList<ProjectModelChange> childrenDeltas, IProjectItem projectModelElement, IProjectFolder oldParentFolder, ProjectModelChangeType changeType, FileSystemPath oldLocation, ExternalChangeType externalChangeType, string oldPersistentId)
		  : base(childrenDeltas, projectModelElement, changeType) {
			myOldParentFolder = oldParentFolder;
			myExternalChangeType = externalChangeType;
			myOldPersistentId = oldPersistentId;
			myOldLocation = oldLocation;
		}

		public ProjectItemChange(IList<ProjectModelChange> childrenDeltas, IProjectItem projectModelElement, IProjectFolder oldParentItem, ProjectModelChangeType changeType, FileSystemPath oldLocation, string oldPersistentId)
			: this(childrenDeltas, projectModelElement, oldParentItem, changeType, oldLocation, ExternalChangeType.NONE, oldPersistentId) {
		}


		/// <summary>
		/// Gets ProjectContainerPersistentId for this item before change
		/// </summary>
		public string OldPersistentId {
			get { return myOldPersistentId; }
		}

		public IProjectFolder OldParentFolder {
			get { return myOldParentFolder; }
		}

		public IProjectItem ProjectItem {
			get { return (IProjectItem)ProjectModelElement; }
		}

		public
		override void Accept(IProjectModelChangeDeltaVisitor visitor) {
			visitor.VisitItemDelta(this);
		}

		protected
		override string ElementPath {
			get { return ProjectItem.GetPresentableProjectPath(); }
		}

		protected
		override string ElementDescription {
			get {
				// IProject is tested before IProjectFolder, so an element implementing both is
				// described as a project.
				if (ProjectModelElement is IProject)
					return "project";
				if (ProjectModelElement is IProjectFolder)
					return "folder";
				return "file";
			}
		}

		/// <summary>
		/// Walks up the parent deltas: reaching a solution delta before any project delta, or
		/// running out of parents, gives true; meeting a project delta first gives false.
		/// </summary>
		bool IsTopLevelProject() {
			for (var current = ParentDelta; current != null; current = current.ParentDelta) {
				if (current.ProjectModelElement is ISolution)
					return true;

				if (current.ProjectModelElement is IProject)
					return false;
			}
			return true;
		}

		protected
		override void CollectAffectedSolutionFiles(JetHashSet<IProjectFile> affectedSolutionFiles) {
			// Nothing is reported while the solution opens or closes. The mask test below then
			// returns when ITEMSTATUSCHANGED is the only flag: that flag alone masks to 0, while
			// that flag plus any other goes on.
			if (IsOpeningSolution || IsClosingSolution)
				return;

			// item status changes do not affect any project files
			if ((ChangeType & (~ProjectModelChangeType.ITEMSTATUSCHANGED)) == 0)
				return;

			if (IsTopLevelProject()) {
				// this is root project, that is in all non-project solutions
				var solutionFile = GetSolutionFile();
				if (solutionFile != null) affectedSolutionFiles.Add(solutionFile);
			}

			// internal opening/closing of project does not affect project items
			if (IsOpeningOrClosingProject())
				return;

			// Both the old and the new owning project files are added, so a move between projects
			// reports both; when they are the same file, the set keeps one entry.
			var oldProjectFile = GetOldProjectFile();
			var newProjectFile = GetNewProjectFile();
			if (oldProjectFile != null) affectedSolutionFiles.Add(oldProjectFile);
			if (newProjectFile != null) affectedSolutionFiles.Add(newProjectFile);
		}

		public override
		ProjectModelChange Propagate() {
			// With no old parent folder the chain ends in a SUBTREE SolutionChange. Otherwise this
			// delta is wrapped in a SUBTREE delta for the old parent folder and that delta is
			// propagated in turn, so the returned value is the root of the chain.
			if (OldParentFolder == null)
				return new SolutionChange(new ProjectModelChange[] { this }, ProjectModelElement.GetSolution(), ProjectModelChangeType.SUBTREE);
			var projectModelChange = new ProjectItemChange(new ProjectModelChange[] { this }, OldParentFolder, OldParentFolder.ParentFolder,
			  ProjectModelChangeType.SUBTREE, OldParentFolder.Location, OldParentFolder.GetPersistentID()).Propagate();
			return projectModelChange;
		}

		public
		override IProject GetOldProject() {
			// Looks for the project in this order: the element itself if it is a project, then the
			// old parent folder's project, then whatever the parent delta reports; gives null when
			// none of them yields one.
			var project = ProjectModelElement as IProject;
			if (project != null) return project;

			if (OldParentFolder != null) {
				project = OldParentFolder.GetProject();
				if (project != null) return project;
			}

			if (ParentDelta != null)
				return ParentDelta.GetOldProject();
			return null;
		}

		/// <summary>
		/// Gets a value indicating whether solution file contents are changed.
		/// </summary>
		public bool IsContentsExternallyChanged {
			// True only when ChangeType equals EXTERNAL_CHANGE exactly and the external change
			// kind has the TIMESTAMP or EXISTS flag.
			get { return ChangeType == ProjectModelChangeType.EXTERNAL_CHANGE && ((myExternalChangeType & ExternalChangeType.TIMESTAMP) == ExternalChangeType.TIMESTAMP || (myExternalChangeType & ExternalChangeType.EXISTS) == ExternalChangeType.EXISTS); }
		}

		public FileSystemPath OldLocation {
			get { return myOldLocation; }
		}

		protected
		override string GetExtendedDump() {
			var sb = new System.Text.StringBuilder();
			if (IsExternallyChanged) {
				sb.Append("ExternalChangeType:" + myExternalChangeType + " ");
			}
			if (IsMovedOut) {
				sb.Append("OldParentFolder:" + (myOldParentFolder != null ? myOldParentFolder.GetPresentableProjectPath() : "<null>"));
			}
			return sb.ToString();
		}
	}
}
