/*
 * Starts change tracking, tied to the given lifetime, on a fixed set of framework directories as
 * soon as the component is constructed: the system GAC path, the referenced-assemblies directory,
 * and the directory two levels above the running CLR's runtime directory.
 */
namespace JetBrains.VsIntegration.ProjectModel
{
  using System.Collections.Generic;
  using System.Runtime.InteropServices;
  using JetBrains.Application;
  using JetBrains.Application.FileSystemTracker;
  using JetBrains.DataFlow;
  using JetBrains.Metadata.Utils;
  using JetBrains.ProjectModel;
  using JetBrains.Util;

  [ShellComponent]
  public class WellKnownFoldersTracker
  {
    private readonly IFileSystemTracker myTracker;

    public WellKnownFoldersTracker(IFileSystemTracker tracker, Lifetime lifetime)
    {
      myTracker = tracker;
      TrackWellKnownFolders(lifetime);
    }

    private void TrackWellKnownFolders(Lifetime lifetime)
    {
      var folders = new List<FileSystemPath>
        {
          GacUtil.SystemGacPath.Value,
          PlatformUtils.GetReferencedAssembliesDir()
        };

      var runtimeDirectory = RuntimeEnvironment.GetRuntimeDirectory();
      var parsed = FileSystemPath.TryParse(runtimeDirectory);
      // If the runtime directory cannot be parsed, or has no grandparent, only the first two
      // folders are tracked.
      if (!parsed.IsEmpty)
      {
        var directory = parsed.Directory.Directory;
        if (!directory.IsEmpty)
          folders.Add(directory);
      }

      foreach (var folder in folders)
      {
        myTracker.AdviseDirectoryChanges(lifetime, folder, true);
      }
    }
  }
}
