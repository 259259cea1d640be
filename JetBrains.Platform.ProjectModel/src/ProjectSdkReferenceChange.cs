/*
 * Describes a change to an SDK reference, with no child deltas. Propagate wraps it in a SUBTREE
 * ProjectItemChange for the owning project, built from the project's parent folder, location and
 * persistent id, which then continues upward. The owning project comes from the reference itself
 * unless the delta is marked removed.
 */
using JetBrains.Annotations;
using JetBrains.ProjectModel.References.Impl;

namespace JetBrains.ProjectModel
{
    /// <summary>
    /// Represents a change for a project to project reference.
    /// </summary>
    public class ProjectSdkReferenceChange : ProjectModelChange
    {
        public ProjectSdkReferenceChange([NotNull] IProjectModelElement projectModelElement, ProjectModelChangeType changeType)
            : base(EMPTY_DELTAS, projectModelElement, changeType)
        {
        }

        public override ProjectModelChange Propagate()
        {
            // The project comes from the overridden GetOldProject, so its source depends on
            // whether this delta is marked REMOVED.
            var project = GetOldProject();
            var projectItemChange = new ProjectItemChange(new ProjectModelChange[] {this}, project, project.ParentFolder, ProjectModelChangeType.SUBTREE, project.Location, project.GetPersistentID());
            return projectItemChange.Propagate();
        }

        public override void Accept(IProjectModelChangeDeltaVisitor visitor)
        {
            visitor.VisitSdkReferenceDelta(this);
        }

        [CanBeNull]
        public override IProject GetOldProject()
        {
            // A reference that is not removed names its project directly. A removed one falls back
            // to walking the parent deltas.
            if (!IsRemoved)
                return SdkReferenceImpl.Project;
            return base.GetOldProject();
        }

        [CanBeNull]
        public SdkReferenceImpl SdkReferenceImpl
        {
            // The as-cast gives null when the element is not an SdkReferenceImpl.
            get { return ProjectModelElement as SdkReferenceImpl; }
        }

        protected override string ElementPath
        {
            // The dump path is the SDK reference's name.
            get { return SdkReferenceImpl.Name; }
        }

        protected override string ElementDescription
        {
            get { return "Sdk reference"; }
        }
    }
}
