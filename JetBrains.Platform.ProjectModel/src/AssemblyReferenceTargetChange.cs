/*
 * Extends the assembly reference delta with the modules the reference pointed to before and after
 * the change. Accept and Propagate are inherited, so visitors reach it through
 * VisitAssemblyReferenceDelta and it goes up the same way as a plain reference delta.
 */
using JetBrains.Annotations;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;

namespace JetBrains.ProjectModel
{
    /// <summary>
    /// Represents change for assembly to assembly reference target.
    /// </summary>
    public class AssemblyReferenceTargetChange : AssemblyReferenceChange
    {
        /// <summary>
        /// Both targets are stored exactly as given and may be null on either side.
        /// </summary>
        [CanBeNull]
        private readonly IModule myOldReferenceTarget;
        [CanBeNull]
        private readonly IModule myNewReferenceTarget;

        public AssemblyReferenceTargetChange([NotNull] IAssemblyToAssemblyReference projectModelElement,
                                             ProjectModelChangeType changeType,
                                             [CanBeNull] IModule oldReferenceTarget,
                                             [CanBeNull] IModule newReferenceTarget)
            : base(projectModelElement, changeType)
        {
            myOldReferenceTarget = oldReferenceTarget;
            myNewReferenceTarget = newReferenceTarget;
        }

        [CanBeNull]
        public IModule OldReferenceTarget
        {
            get { return myOldReferenceTarget; }
        }

        [CanBeNull]
        public IModule NewReferenceTarget
        {
            get { return myNewReferenceTarget; }
        }

        public bool IsReferenceTargetChanged
        {
            // Only the REFERENCE_TARGET bit is tested, so the property is also true when other
            // flags such as SUBTREE are set alongside it.
            get { return (ChangeType & ProjectModelChangeType.REFERENCE_TARGET) == ProjectModelChangeType.REFERENCE_TARGET; }
        }

        [NotNull]
        protected override string GetExtendedDump()
        {
            // Only the old target is printed, and "<null>" stands in when it is missing. Without
            // the REFERENCE_TARGET flag the extra dump text is empty, even if targets were passed.
            if (IsReferenceTargetChanged)
            {
                string oldTarget = OldReferenceTarget == null ? "<null>" : OldReferenceTarget.Name;
                return "OldReferenceTarget:" + oldTarget;
            }
            return string.Empty;
        }
    }
}
