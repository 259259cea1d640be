/*
 * Describes a change to a reference from one assembly to another, with no child deltas. Propagate
 * wraps it in a SUBTREE AssemblyChange for the reference's owner module, and that change continues
 * upward.
 */
using JetBrains.Annotations;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;

namespace JetBrains.ProjectModel
{
    /// <summary>
    /// Represents a ProjectModelChange for an assembly to assembly reference.
    /// </summary>
    public class AssemblyReferenceChange : ProjectModelChange
    {
        public AssemblyReferenceChange([NotNull] IAssemblyToAssemblyReference projectModelElement,
                                       ProjectModelChangeType changeType)
            : base(EMPTY_DELTAS, projectModelElement, changeType)
        {
        }

        public override void Accept(IProjectModelChangeDeltaVisitor visitor)
        {
            visitor.VisitAssemblyReferenceDelta(this);
        }

        protected override string ElementPath
        {
            // The dump path is the reference's own name, not the name of the assembly that owns
            // it.
            get { return AssemblyToAssemblyReference.Name; }
        }

        protected override string ElementDescription
        {
            get { return "assemblyReference"; }
        }

        public IAssemblyToAssemblyReference AssemblyToAssemblyReference
        {
            // The cast holds because the only constructor accepts an IAssemblyToAssemblyReference.
            get { return (IAssemblyToAssemblyReference)ProjectModelElement; }
        }


        public override ProjectModelChange Propagate()
        {
            // The new parent delta holds this delta as its only child, so the constructor of
            // ProjectModelChange sets this delta's parent to it.
            var assemblyChange = new AssemblyChange(
                new ProjectModelChange[] {this},
                AssemblyToAssemblyReference.OwnerModule,
                // add subtree flag
                ProjectModelChangeType.SUBTREE);
            return assemblyChange.Propagate();
        }
    }
}
