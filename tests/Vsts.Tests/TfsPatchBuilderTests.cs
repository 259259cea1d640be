using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.SyneLio.RemoteRun;
using JetBrains.SyneLio.RemoteRun.Patch;
using JetBrains.SyneLio.VSTS;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Xunit;

namespace Vsts.Tests
{
  /// <summary>
  /// The patch of a personal build, as the TFS provider builds it from a workspace's pending changes, on a workspace of the
  /// TFS stand-in (a server folder and a mapped folder under the temp folder).
  /// </summary>
  public class TfsPatchBuilderTests : IDisposable
  {
    private readonly string myRoot = Path.Combine(Path.GetTempPath(), "Vsts.Tests." + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
      Directory.Delete(myRoot, true);
    }

    private string Local(string name)
    {
      return Path.Combine(myRoot, "local", name);
    }

    /// <summary>A folder is renamed and a file of a sibling folder whose name starts with the same letters is edited.</summary>
    [Fact]
    public void ARenamedFolderLeavesTheSiblingsPathsAsTheyAre()
    {
      // this computer's workspace cache of the run
      Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(myRoot, "data"));
      var server = new TeamFoundationServer(new Uri(Path.Combine(myRoot, "server")).AbsoluteUri);
      var vcs = (VersionControlServer) server.GetService(typeof(VersionControlServer));
      Directory.CreateDirectory(Local("Lib"));
      Directory.CreateDirectory(Local("LibTests"));
      Workspace workspace = vcs.CreateWorkspace("Patch", null, null, new[] {new WorkingFolder("$/Proj", Local(""))});
      File.WriteAllText(Local("Lib/a.cs"), "class a {}");
      File.WriteAllText(Local("LibTests/t.cs"), "class t {}");
      foreach (var name in new[] {"Lib", "Lib/a.cs", "LibTests", "LibTests/t.cs"})
        workspace.PendAdd(Local(name));
      workspace.CheckIn(workspace.GetPendingChanges(), "baseline", null, null, null);

      workspace.PendRename(Local("Lib"), Local("Core"));
      workspace.PendEdit(Local("LibTests/t.cs"));
      File.WriteAllText(Local("LibTests/t.cs"), "class t { int x; }");
      var patch = new Recorder();
      new TfsPatchBuilder().BuildPatch(workspace.GetPendingChanges().Select(change => new TFSChange(null, workspace, change, "guid://1/")), patch, workspace);
      Assert.Equal(new[] {"RenameDir $/Proj/Lib $/Proj/Core", "EditFile $/Proj/LibTests/t.cs t.cs"}, patch.Calls);
    }

    private class Recorder : IPatchBuilder
    {
      public readonly List<string> Calls = new List<string>();

      // the server path ("tfs:<server url> <path>")
      private static string P(VcsUri uri) { return uri.ToString().Split(' ').Last(); }

      public void AddFile(VcsUri uri, string localPath) { Calls.Add("AddFile " + P(uri) + " " + Path.GetFileName(localPath)); }
      public void AddDir(VcsUri uri) { Calls.Add("AddDir " + P(uri)); }
      public void EditFile(VcsUri uri, string localPath) { Calls.Add("EditFile " + P(uri) + " " + Path.GetFileName(localPath)); }
      public void Delete(VcsUri uri) { Calls.Add("Delete " + P(uri)); }
      public void RenameFile(VcsUri from, VcsUri to) { Calls.Add("RenameFile " + P(from) + " " + P(to)); }
      public void RenameDir(VcsUri from, VcsUri to) { Calls.Add("RenameDir " + P(from) + " " + P(to)); }
    }
  }
}
