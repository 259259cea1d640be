/*
 * Extends the reference delta with the modules the reference pointed to before and after a
 * retargeting; the dump shows the old target when the REFERENCE_TARGET flag is set.
 */
namespace JetBrains.ProjectModel {
	public class ProjectReferenceTargetChange : ProjectReferenceChange {
		readonly IModule myOldReferenceTarget;
		readonly IModule myNewReferenceTarget;

		public ProjectReferenceTargetChange(IProjectToModuleReference projectModelElement, ProjectModelChangeType changeType, IModule oldReferenceTarget, IModule newReferenceTarget)
			: base(projectModelElement, changeType) {
			myOldReferenceTarget = oldReferenceTarget;
			myNewReferenceTarget = newReferenceTarget;
		}

		public IModule OldReferenceTarget { get { return myOldReferenceTarget; } }
		public IModule NewReferenceTarget { get { return myNewReferenceTarget; } }
		/// <summary>
		/// Tests only the REFERENCE_TARGET bit, so it is true even when other flags are set
		/// alongside it.
		/// </summary>
		public bool IsReferenceTargetChanged { get { return (ChangeType & ProjectModelChangeType.REFERENCE_TARGET) == ProjectModelChangeType.REFERENCE_TARGET; } }

		protected
		override string GetExtendedDump() {
			if (IsReferenceTargetChanged) {
				// A null old target prints as <null>.
				var oldReferencedTarget = OldReferenceTarget == null ? "<null>" : OldReferenceTarget.Name;
				return "OldReferenceTarget:" + oldReferencedTarget;
			}

			return string.Empty;
		}
	}
}
