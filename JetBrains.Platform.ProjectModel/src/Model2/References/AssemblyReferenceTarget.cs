/*
 * Describes what an assembly reference points at: a required assembly name and an optional hint
 * location on disk. Two targets are equal when both name and hint are equal, which lets them serve
 * as dictionary keys, as in the resolve cache. A target can be written to a binary stream and read
 * back, with the two fields in the same order.
 */
namespace JetBrains.ProjectModel.Model2.References
{
    using System;
    using System.IO;
    using JetBrains.Annotations;
    using JetBrains.Metadata.Utils;
    using JetBrains.ProjectModel.References;
    using JetBrains.Util;
    using JetBrains.Util.DataStructures;

    public class AssemblyReferenceTarget
    {
        #region fields

        [NotNull]
        private readonly AssemblyNameInfo myAssemblyName;

        /// <summary>
        /// Filled lazily by AssemblyFileName, which is why it is not readonly; it takes no part in
        /// equality or serialization.
        /// </summary>
        private string myAssemblyFileName;

        [CanBeNull]
        private readonly FileSystemPath myHintLocation;

        #endregion fields

        #region constructors and destructors

        public AssemblyReferenceTarget([NotNull] AssemblyNameInfo assemblyName, [CanBeNull] FileSystemPath hintLocation = null)
        {
            // The name is required; only the hint location may be null.
            if (assemblyName == null)
            {
                throw new ArgumentNullException("assemblyName");
            }
            this.myAssemblyName = assemblyName;
            this.myHintLocation = hintLocation;
        }
        #endregion constructors and destructors

        #region public

        public string AssemblyFileName
        {
            // Built on first access from the simple name plus .dll and then cached, so name Foo
            // gives Foo.dll; the extension is always .dll whatever the real file is.
            get { return this.myAssemblyFileName ?? (this.myAssemblyFileName = this.myAssemblyName.Name + ".dll"); }
        }

        [NotNull]
        public AssemblyNameInfo AssemblyName
        {
            get { return this.myAssemblyName; }
        }

        [CanBeNull]
        public FileSystemPath HintLocation
        {
            get { return this.myHintLocation; }
        }

        public bool Equals(AssemblyReferenceTarget other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return Equals(other.myAssemblyName, this.myAssemblyName) && Equals(other.myHintLocation, this.myHintLocation);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj.GetType() != typeof(AssemblyReferenceTarget))
            {
                return false;
            }
            return this.Equals((AssemblyReferenceTarget)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Mirrors Equals on the same two fields; the name cannot be null after the
                // constructor, but the hint can.
                return ((this.myAssemblyName != null ? this.myAssemblyName.GetHashCode() : 0) * 397) ^
                    (this.myHintLocation != null ? this.myHintLocation.GetHashCode() : 0);
            }
        }

        public override string ToString()
        {
            return string.Format("AssemblyName: {0}, HintLocation: {1}", this.myAssemblyName, this.myHintLocation);
        }

        /// <summary>
        /// Writes the full assembly name and then the hint path, or a zero-length string when there
        /// is no hint; ReadAssemblyTarget reads the two strings in this same order.
        /// </summary>
        public void WriteReferenceTarget(BinaryWriter writer)
        {
            writer.Write(myAssemblyName.FullName);

            writer.Write(myHintLocation != null ? myHintLocation.FullPath : string.Empty);
        }

        public static AssemblyReferenceTarget ReadAssemblyTarget(BinaryReader reader)
        {
            string assemblyNameBytes = reader.ReadString();
            // A name that does not parse falls back to AssemblyNameInfo.Empty rather than failing
            // the read.
            AssemblyNameInfo assemblyName = AssemblyNameInfo.TryParse(assemblyNameBytes) ?? AssemblyNameInfo.Empty;

            string hintLocationBytes = reader.ReadString();
            // A zero-length hint string becomes null, so a target written without a hint is read
            // back without one.
            return new AssemblyReferenceTarget(assemblyName,
                                               hintLocationBytes.Length == 0 ? null : new FileSystemPath(hintLocationBytes));
        }


        #endregion public
    }
}
