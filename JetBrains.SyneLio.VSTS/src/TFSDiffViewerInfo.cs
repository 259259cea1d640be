/*
 * Describes how to launch the Visual Studio diff tool to compare a workspace revision with a local
 * file. The executable is located in the Visual Studio install directory, and the command line
 * carries two quoted paths followed by two quoted captions.
 */
using JetBrains.Annotations;
using JetBrains.SyneLio.Common;
using JetBrains.SyneLio.RemoteRun.DiffViewer;
using JetBrains.Util;

namespace JetBrains.SyneLio.VSTS
{
    internal class TFSDiffViewerInfo : IDiffViewerInfo
    {
        private const string DIFF_MERGE_EXE_TOKEN = "diffmerge.exe";

        [NotNull]
        private readonly VsIntegrationHelper myVSIntegration;

        [CanBeNull]
        private string myPathToExe;

        public TFSDiffViewerInfo([NotNull] VsIntegrationHelper vsIntegration)
        {
            myVSIntegration = vsIntegration;
        }

        [CanBeNull]
        public string PathToExe
        {
            get
            {
                // The lookup result is cached, but an empty result is looked up again on each
                // access.
                if (StringUtil.IsEmpty(myPathToExe))
                {
                    myPathToExe = myVSIntegration.LocateFileInVSInstallDir(DIFF_MERGE_EXE_TOKEN);
                }

                return myPathToExe;
            }
        }

        [NotNull]
        public string GetArguments([NotNull] string pathToCurrentFile, [NotNull] string pathToWorkspaceFile, [NotNull] string currentFileLabel, long workspaceFileRevision)
        {
            // The workspace file comes first; for revision 42 and label Foo.cs the captions are
            // "42 (workspace revision)" and "Foo.cs (local)".
            return "\"" + pathToWorkspaceFile + "\" \"" + pathToCurrentFile + "\" \"" + workspaceFileRevision + " (workspace revision)\" \"" + currentFileLabel + " (local)\"";
        }
    }
}
