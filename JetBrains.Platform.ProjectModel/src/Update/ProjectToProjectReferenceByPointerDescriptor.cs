/*
 * Describes a reference to another project through a project pointer, which is resolved only when
 * a reference is created. Equality and hashing defer to the pointer, so descriptors with equal
 * pointers are interchangeable as keys.
 */
using JetBrains.Annotations;

namespace JetBrains.ProjectModel.Update
{
    public class ProjectToProjectReferenceByPointerDescriptor: IProjectReferenceDescriptor, IProjectReferenceToken
    {
        public IProjectPointer ProjectPointer { get; private set; }

        public ProjectToProjectReferenceByPointerDescriptor([NotNull] IProjectPointer projectPointer)
        {
            ProjectPointer = projectPointer;
        }

        public IProjectToModuleReference CreateProjectReference(IProject project)
        {
            // Resolves on every call, so the result reflects whatever the pointer yields at that
            // moment.
            var referencedProject = ProjectPointer.ResolveProject();
            // When nothing resolves, null is returned and the caller must cope with a missing
            // reference.
            if (referencedProject != null)
                return new Impl.SimpleProjectToProjectReference(project, referencedProject);

      return null;
        }

        public bool Equals(ProjectToProjectReferenceByPointerDescriptor other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return Equals(other.ProjectPointer, ProjectPointer);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != typeof (ProjectToProjectReferenceByPointerDescriptor)) return false;
            return Equals((ProjectToProjectReferenceByPointerDescriptor) obj);
        }

        public override int GetHashCode()
        {
            // A null pointer hashes to 0.
            return ProjectPointer != null ? ProjectPointer.GetHashCode() : 0;
        }
    }
}
