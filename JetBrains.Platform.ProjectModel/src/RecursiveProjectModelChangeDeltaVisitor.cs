/*
 * A visitor in which every specific Visit method forwards to VisitDelta. VisitDelta runs an
 * optional callback and then calls Accept on each child, so each child's own Accept dispatches
 * back to its matching Visit method. The walk is therefore pre-order over the whole delta tree.
 * Subclasses override a specific method and call the base method to keep descending.
 */
using System;
using System.Runtime.InteropServices;
using JetBrains.Annotations;

namespace JetBrains.ProjectModel
{
    /// <summary>
    /// Base class for recursive visitors which visits all the nodes in a recursive fashion.
    /// </summary>
    public class RecursiveProjectModelChangeDeltaVisitor : IProjectModelChangeDeltaVisitor
    {
        /// <summary>
        /// The callbacks are optional: one runs for every delta, the other only for item deltas.
        /// </summary>
        [CanBeNull] private readonly Action<ProjectModelChange> myFWithDelta;
        [CanBeNull] private readonly Action<ProjectItemChange> myFWithItemDelta;

        /// <summary>
        /// The protected constructor leaves both callbacks null, for subclasses that override
        /// methods instead.
        /// </summary>
        protected RecursiveProjectModelChangeDeltaVisitor()
        {
        }

        /// <summary>
        /// Either callback may be omitted, and a null callback is simply skipped.
        /// </summary>
        public RecursiveProjectModelChangeDeltaVisitor(
            [Optional, CanBeNull] Action<ProjectModelChange> FWithDelta,
            [Optional, CanBeNull] Action<ProjectItemChange> FWithItemDelta)
        {
            myFWithDelta = FWithDelta;
            myFWithItemDelta = FWithItemDelta;
        }

        public virtual void VisitDelta(ProjectModelChange changeDelta)
        {
            // The callback runs before the children are visited, so parents are seen before their
            // descendants.
            if (myFWithDelta != null) myFWithDelta(changeDelta);
            foreach (var change in changeDelta.GetChildren())
            {
                change.Accept(this);
            }
        }

        public virtual void VisitItemDelta(ProjectItemChange change)
        {
            // An item delta triggers the item callback first, then the general callback through
            // VisitDelta, and then its children are visited.
            if (myFWithItemDelta != null) myFWithItemDelta(change);
            VisitDelta(change);
        }

        public virtual void VisitProjectReferenceDelta(ProjectReferenceChange projectReferenceChange)
        {
            VisitDelta(projectReferenceChange);
        }

        public virtual void VisitAssemblyReferenceDelta(AssemblyReferenceChange assemblyReferenceChange)
        {
            VisitDelta(assemblyReferenceChange);
        }

        public virtual void VisitSolutionDelta(SolutionChange change)
        {
            VisitDelta(change);
        }

        public virtual void VisitAssemblyDelta(AssemblyChange assemblyChange)
        {
            VisitDelta(assemblyChange);
        }

        public virtual void VisitAssemblyFileDelta(AssemblyFileChange change)
        {
            VisitDelta(change);
        }

        public virtual void VisitSdkReferenceDelta(ProjectSdkReferenceChange projectSdkReferenceChange)
        {
            VisitDelta(projectSdkReferenceChange);
        }
    }
}
