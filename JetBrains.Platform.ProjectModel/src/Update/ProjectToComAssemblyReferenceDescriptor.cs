/*
 * Describes a COM assembly reference by its manifest file path and creates the matching project
 * reference for a given project. Equality and hashing depend on that path alone.
 */
using JetBrains.ProjectModel.References.Impl;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Update
{
    public class ProjectToComAssemblyReferenceDescriptor : IProjectReferenceDescriptor, IProjectReferenceToken
    {
        /// <summary>
        /// Set once in the constructor; no null check is made, and a null path hashes to 0.
        /// </summary>
        public readonly FileSystemPath ManifestFilePath;

        public ProjectToComAssemblyReferenceDescriptor(FileSystemPath manifestFilePath)
        {
            ManifestFilePath = manifestFilePath;
        }

        public IProjectToModuleReference CreateProjectReference(IProject project)
        {
            return new ProjectToComAssemblyReference(project, ManifestFilePath);
        }

        /// <summary>
        /// Protected, so outside callers go through Equals(object), which first rejects null and
        /// any other exact type.
        /// </summary>
        protected bool Equals(ProjectToComAssemblyReferenceDescriptor other)
        {
            return Equals(ManifestFilePath, other.ManifestFilePath);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != typeof (ProjectToComAssemblyReferenceDescriptor)) return false;
            return Equals((ProjectToComAssemblyReferenceDescriptor) obj);
        }

        public override int GetHashCode()
        {
            return ManifestFilePath != null ? ManifestFilePath.GetHashCode() : 0;
        }
    }
}
