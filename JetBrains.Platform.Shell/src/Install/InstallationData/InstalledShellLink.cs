/*
 * Describes an installed shell link file: its own target file name, which goes to the base, plus
 * the link's target root, directory and name. The constructor and AssertValid both require the
 * directory and name to be non-null. The root is not checked. Equality combines the base
 * comparison with all three link fields, and the operators route through the same Equals.
 */
namespace JetBrains.Application.Install.InstallationData
{
    using System;
    using JetBrains.Annotations;
    using JetBrains.Util;

    public class InstalledShellLink : InstalledFileItemBase, IEquatable<InstalledShellLink> {
        /// <summary>
        /// The first argument is the link file's own name and goes to the base. The other three
        /// describe what the link points at.
        /// </summary>
        public InstalledShellLink([NotNull] string sShellLinkFileTargetName, InstallationTargetDirRoot shellLinkTargetRoot,
                                  [NotNull] FileSystemPath shellLinkTargetDir,
                                  [NotNull] string shellLinkTargetName) : base(sShellLinkFileTargetName) {
            if (shellLinkTargetDir == null)
                throw new ArgumentNullException("shellLinkTargetDir");
            if (shellLinkTargetName == null)
                throw new ArgumentNullException("shellLinkTargetName");
            this.ShellLinkTargetDir = shellLinkTargetDir;
            this.ShellLinkTargetRoot = shellLinkTargetRoot;
            this.ShellLinkTargetName = shellLinkTargetName;
        }

        [CanBeNull]
        public FileSystemPath ShellLinkTargetDir { get; set; }
       

        [CanBeNull]
        public string ShellLinkTargetName { get; set; }

        
        [CanBeNull]
        public InstallationTargetDirRoot ShellLinkTargetRoot { get; set; }


        public override void AssertValid() {
            base.AssertValid();
            // Runs only after the base checks pass. The directory is checked before the name, so
            // when both are null the directory error is reported.
            if (this.ShellLinkTargetDir == null) {
                throw new InvalidOperationException(string.Format("ShellLinkTargetDir must not be Null."));
            } else if (this.ShellLinkTargetName == null) {
                throw new InvalidOperationException(string.Format("ShellLinkTargetName must not be Null."));
            }
        }

        public bool Equals(InstalledShellLink other) {
            if (ReferenceEquals(null, other)) {
                return false;
            }
            if (ReferenceEquals(this, other)) {
                return true;
            }
            // Two links are equal only if the base part and all three link fields match.
            // Object.Equals on each field also treats two nulls as equal.
            return base.Equals(other) && Equals(other.ShellLinkTargetDir, this.ShellLinkTargetDir) &&
                   Equals(other.ShellLinkTargetName, this.ShellLinkTargetName) && Equals(other.ShellLinkTargetRoot, this.ShellLinkTargetRoot);
        }

        public override bool Equals(object obj) {
            if (ReferenceEquals(null, obj)) {
                return false;
            }
            if (ReferenceEquals(this, obj)) {
                return true;
            }
            return this.Equals(obj as InstalledShellLink);
        }

        public override int GetHashCode() {
            // Unchecked, so the multiply-by-397 steps wrap on overflow instead of throwing. Null
            // directory or name contribute 0, matching how Equals treats nulls.
            unchecked {
                int hashCode = base.GetHashCode();
                hashCode = (hashCode*397) ^ ((ShellLinkTargetDir != null) ? ShellLinkTargetDir.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ ((ShellLinkTargetName != null) ? ShellLinkTargetName.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ ShellLinkTargetRoot.GetHashCode();
                return hashCode;
            }
        }

        public static bool operator ==(InstalledShellLink left, InstalledShellLink right) {
            // The static object.Equals returns true for two nulls and false for one null.
            // Otherwise it calls the Equals(object) override.
            return Equals(left, right);
        }

        public static bool operator !=(InstalledShellLink left, InstalledShellLink right) {
            return !Equals(left, right);
        }
    }
}
