/*
 * Holds the paths that describe one installed target framework: its platform folders, compilers,
 * config and temporary folders, and the mscorlib and Microsoft.VisualBasic assemblies found for
 * it. Everything is computed once in the constructor. A missing path is stored as
 * FileSystemPath.Empty rather than null, except the additional assembly folders, which are kept as
 * passed. PlatformInfoVersionComparer orders instances by framework version alone.
 */
#region
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Util;

#endregion

namespace JetBrains.ProjectModel
{
    // ReSharper disable once InconsistentNaming
    public sealed class PlatformInfo
    {
        private readonly FileSystemPath myCsharpCompiler;
        private readonly FileSystemPath myVBCompiler;
        private readonly FileSystemPath myAspNetCompilerPath;
        private readonly FileSystemPath myMSBuildPath;
        private readonly FileSystemPath myTemporaryASPFiles;
        private readonly FileSystemPath myConfigDirectory;
        private readonly PlatformID myPlatformID;
        private readonly ICollection<FileSystemPath> myPlatformFolders; // NEVER NULL
        private readonly ICollection<FileSystemPath> myAdditionalAssemblyFolders; // CAN BE NULL
        private readonly FileSystemPath myMscorlibPath;
        private readonly FileSystemPath myMsVisualBasicPath;

        /// <summary>
        /// platformFolders must not be null, since Where is called on it. mscorlibSearchPath is
        /// only consulted after the platform folders.
        /// </summary>
        public PlatformInfo(
            PlatformID platformID,
            IEnumerable<FileSystemPath> platformFolders,
            FileSystemPath csharpCompiler,
            FileSystemPath vbCompiler,
            FileSystemPath temporaryASPFiles,
            FileSystemPath configDirectory,
            IList<FileSystemPath> additionalAssemblyFolders,
            IEnumerable<FileSystemPath> mscorlibSearchPath = null)
        {
            myPlatformID = platformID;
            myAdditionalAssemblyFolders = additionalAssemblyFolders;
            // Empty paths are dropped, so the mscorlib search and IsFrameworkAssembly see only
            // real folders.
            myPlatformFolders = platformFolders.Where(path => !path.IsEmpty).ToList();

            myTemporaryASPFiles = temporaryASPFiles ?? FileSystemPath.Empty;
            myConfigDirectory = configDirectory ?? FileSystemPath.Empty;

            myCsharpCompiler = csharpCompiler ?? FileSystemPath.Empty;
            myVBCompiler = vbCompiler ?? FileSystemPath.Empty;
            // MSBuild.exe and aspnet_compiler.exe are taken to sit beside the C# compiler, so a
            // compiler at X\v4\csc.exe gives X\v4\MSBuild.exe. Existence is not checked, and both
            // are Empty when no compiler is given.
            myMSBuildPath = myCsharpCompiler.IsNullOrEmpty() ? FileSystemPath.Empty : myCsharpCompiler.Directory.Combine("MSBuild.exe");
            myAspNetCompilerPath = myCsharpCompiler.IsNullOrEmpty() ? FileSystemPath.Empty : myCsharpCompiler.Directory.Combine("aspnet_compiler.exe");

            // Candidates are tried in order, first each platform folder and then each search path,
            // with mscorlib.dll appended; the first existing file wins. Folders [A, B] and search
            // path [C] test A\mscorlib.dll, B\mscorlib.dll, then C\mscorlib.dll.
            var mscorlibPath = PlatformFolders
                .Concat(mscorlibSearchPath ?? EmptyArray<FileSystemPath>.Instance)
                .Select(path => path.Combine("mscorlib.dll")).FirstOrDefault(path => path.ExistsFile);
            myMscorlibPath = mscorlibPath ?? FileSystemPath.Empty;
            // Microsoft.VisualBasic.dll is looked for only beside the mscorlib found above, and is
            // Empty when it is not there.
            var msVisualBasicPath = MscorlibPath.Directory.Combine("Microsoft.VisualBasic.dll");
            myMsVisualBasicPath = msVisualBasicPath.ExistsFile ? msVisualBasicPath : FileSystemPath.Empty;
        }

        public FrameworkIdentifier Identifier { get { return myPlatformID.Identifier;} }
        public Version Version { get { return myPlatformID.Version; } }
        public ProfileIdentifier Profile { get { return myPlatformID.Profile; } }

        public ICollection<FileSystemPath> PlatformFolders
        {
            get { return myPlatformFolders; }
        }

        public FileSystemPath TemporaryASPFiles
        {
            get { return myTemporaryASPFiles; }
        }
        
        public FileSystemPath Config
        {
            get
            {
                return myConfigDirectory;
            }
        }
        public FileSystemPath MicrosoftVisualBasicPath
        {
            get { return myMsVisualBasicPath; }
        }

        public ICollection<FileSystemPath> AdditionalAssemblyFolders
        {
            get { return myAdditionalAssemblyFolders; }
        }

        public FileSystemPath MscorlibPath
        {
            get { return myMscorlibPath; }
        }

        /// <summary>
        /// True when any platform folder is a path prefix of assemblyPath; additional assembly
        /// folders don't count.
        /// </summary>
        public bool IsFrameworkAssembly(FileSystemPath assemblyPath)
        {
            return PlatformFolders.Any(folder => folder.IsPrefixOf(assemblyPath));
        }

        public FileSystemPath CSharpCompilerPath
        {
            get
            {
                return myCsharpCompiler;
            }
        }
        public FileSystemPath VBCompilerPath
        {
            get
            {
                return myVBCompiler;
            }
        }

        public FileSystemPath AspNetCompilerPath
        {
            get
            {
                return myAspNetCompilerPath;
            }
        }

        public FileSystemPath MSBuildPath
        {
            get
            {
                return myMSBuildPath;
            }
        }
        public PlatformID PlatformID
        {
            get
            {
                return myPlatformID;
            }
        }
    }

    public class PlatformInfoVersionComparer : IComparer<PlatformInfo>
    {
        public static readonly PlatformInfoVersionComparer Instance = new PlatformInfoVersionComparer();
        /// <summary>
        /// Only Version is compared, so two platforms with equal versions but different identifiers
        /// or profiles compare as 0.
        /// </summary>
        public int Compare(PlatformInfo x, PlatformInfo y)
        {
            return x.Version < y.Version ? -1 : x.Version == y.Version ? 0 : 1;
        }
    }
}
