/*
 * Describes a change to an assembly file, with no child deltas. It keeps the assembly and the file
 * data as they were before the change, so they can be compared with the file's current state.
 * Propagate wraps the delta in a SUBTREE AssemblyChange, which carries it further up the tree. In
 * a dump, the extra text lists which external file attributes differ between the saved data and
 * the live file.
 */
using JetBrains.Annotations;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel.Model2.Assemblies.Impl;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;

namespace JetBrains.ProjectModel
{
    /// <summary>
    /// Deltas for assemblies.
    /// </summary>
    public class AssemblyFileChange : ProjectModelChange
    {
        /// <summary>
        /// oldAssembly and oldData are kept exactly as passed, so either may be null, and the base
        /// receives EMPTY_DELTAS because an assembly file delta never owns children.
        /// </summary>
        public AssemblyFileChange([NotNull] IAssemblyFile assemblyFile,
                                  ProjectModelChangeType changeType,
                                  [CanBeNull] IAssembly oldAssembly,
                                  [CanBeNull] IAssemblyFileData oldData)
            : base(EMPTY_DELTAS, assemblyFile, changeType)
        {
            OldAssembly = oldAssembly;
            this.OldData = oldData;
        }

        /// <summary>
        /// The old state is read from the file when this constructor runs: its current Assembly and
        /// a new AssemblyFileData built from it. The delta therefore records the file as it was at
        /// construction time.
        /// </summary>
        public AssemblyFileChange([NotNull] IAssemblyFile assemblyFile,
                                  ProjectModelChangeType changeType)
            : this(assemblyFile,
                   changeType,
                   assemblyFile.Assembly,
                   new AssemblyFileData(assemblyFile))
        {
        }

        [NotNull]
        public IAssemblyFile AssemblyFile
        {
            // The cast holds because both constructors only accept an IAssemblyFile as the
            // element.
            get { return (IAssemblyFile)ProjectModelElement; }
        }

        [CanBeNull]
        public IAssembly OldAssembly { get; private set; }

        [CanBeNull]
        public IAssemblyFileData OldData { get; private set; }

        public override void Accept(IProjectModelChangeDeltaVisitor visitor)
        {
            visitor.VisitAssemblyFileDelta(this);
        }

        protected override string ElementPath
        {
            get
            {
                // The path prefers the old assembly's full name, then the file's current assembly
                // name, and uses fixed placeholder text only when neither is available.
                if (OldAssembly != null)
                    return OldAssembly.AssemblyName.FullName;
                var name = AssemblyFile.AssemblyName;
                return (name != null) ? name.FullName : "<UNKNOWN ASSEMBLY FILE CHANGED>";
            }
        }

        protected override string ElementDescription
        {
            get { return "assemblyFile"; }
        }

        public override ProjectModelChange Propagate()
        {
            // Wraps this delta in a SUBTREE change for the old assembly (or the current one when
            // none was recorded), which then propagates further up.
            var assembly = OldAssembly ?? AssemblyFile.Assembly;
            // With neither an old nor a current assembly there is nothing to wrap, so this delta
            // itself is the top of the propagated chain.
            if (assembly == null)
                return this;
            var assemblyChange = new AssemblyChange(new ProjectModelChange[] {this}, assembly, ProjectModelChangeType.SUBTREE);
            return assemblyChange.Propagate();
        }

        protected override string GetExtendedDump()
        {
            var builder = new System.Text.StringBuilder();

            if (IsExternallyChanged)
            {
                var type = ExternalChangeType.NONE;

                // Each differing aspect ORs in its own flag, so a file that got a new timestamp
                // and also became read-only reports both TIMESTAMP and READONLY.
                if (OldData.LastWriteTimeUtc != AssemblyFile.LastWriteTimeUtc)
                    type |= ExternalChangeType.TIMESTAMP;
                if (OldData.IsMissing != AssemblyFile.IsMissing)
                    type |= ExternalChangeType.EXISTS;
                // Only the ReadOnly bit of the attributes is compared, so changes to any other
                // attribute add no flag.
                if ((OldData.FileAttributes & System.IO.FileAttributes.ReadOnly) != (AssemblyFile.FileAttributes & System.IO.FileAttributes.ReadOnly))
                    type |= ExternalChangeType.READONLY;

                builder.Append("ExternalChangeType:" + type + " ");
            }

            return builder.ToString();
        }
    }
}
