/*
 * Read-only view of the inspection options, where IsValid returns a pass flag and hands back an
 * error description through an out parameter.
 */
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Settings
{
  public interface IInspectCodeSettings
  {
    FileSystemPath SolutionFile { get; }

    string[] IncludedProjects { get; }

    bool NoSolutionWideAnalysis { get; }

    FileSystemPath OutputFile { get; }

    FileSystemPath CustomSettingsProfile { get; }

    bool SupressBuildInSettings { get; }

    bool Debug { get; }

    bool DumpProjectModel { get; }

    bool IsValid(out string errorDescription);
  }
}
