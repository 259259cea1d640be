/*
 * Describes an assembly reference by assembly name and hint path, both required, and turns it into
 * a project reference for a given project. Equality and hashing combine both values, so equal
 * descriptors can act as one dictionary key. Equals(object) compares exact types, so an instance
 * of a derived type never equals this type through it.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel.Model2.References;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Update {
	public class ProjectToAssemblyReferenceDescriptor : IProjectReferenceDescriptor, IProjectReferenceToken {
		[NotNull]
		public AssemblyNameInfo AssemblyName { get; private set; }

		[NotNull]
		public FileSystemPath HintPath { get; private set; }

		/// <summary>
		/// Throws on a null name or path, so the getters can keep their not-null annotations.
		/// </summary>
		public ProjectToAssemblyReferenceDescriptor([NotNull] AssemblyNameInfo assemblyName, [NotNull] FileSystemPath hintPath) {
			if (assemblyName == null) {
				throw new ArgumentNullException("assemblyName");
			}
			if (hintPath == null) {
				throw new ArgumentNullException("hintPath");
			}
			
			AssemblyName = assemblyName;
			HintPath = hintPath;
		}

		public IProjectToModuleReference CreateProjectReference(IProject project) {
		  // Creates a new reference on each call; the descriptor stores no link to the project.
		  return new JetBrains.ProjectModel.Impl.ProjectToAssemblyReference(project, new AssemblyReferenceTarget(AssemblyName, HintPath));
		}

		public bool Equals(ProjectToAssemblyReferenceDescriptor other) {
			if (ReferenceEquals(null, other)) {
				return false;
			}
			if (ReferenceEquals(this, other)) {
				return true;
			}
			// Matches only when both the name and the hint path are equal by their own Equals.
			return Equals(other.AssemblyName, AssemblyName) && Equals(other.HintPath, HintPath);
		}

		public override bool Equals(object obj) {
			if (ReferenceEquals(null, obj)) {
				return false;
			}
			if (ReferenceEquals(this, obj)) {
        return true;
			}
			if (obj.GetType() != typeof(ProjectToAssemblyReferenceDescriptor)) {
        return false;
			}
			return Equals((ProjectToAssemblyReferenceDescriptor)obj);
		}

		public override int GetHashCode() {
			unchecked {
        // Unchecked lets the multiply wrap on overflow instead of throwing; for example, hashes 2
        // and 5 give 2 * 397 = 794, and 794 ^ 5 = 799.
        return ((AssemblyName != null ? AssemblyName.GetHashCode() : 0) * 397) ^ (HintPath != null ? HintPath.GetHashCode() : 0);
			}
		}
	}
}
