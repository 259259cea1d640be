using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.SyneLio.RemoteRun;
using JetBrains.SyneLio.RemoteRun.Patch;
using JetBrains.SyneLio.VSTS;
using JetBrains.SyneLio.VSTS.Options;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Xunit;

namespace Vsts.Tests
{
  /// <summary>
  /// The rules the TFS provider's jobs rest on, through its own calls on a workspace of the TFS stand-in (a server
  /// folder and a mapped folder under the temp folder): the patch of each kind of change, the shelveset names, and which
  /// local changes count as touched after shelving.
  /// </summary>
  public class RulesTests : IDisposable
  {
    /// <summary>
    /// The root has a GUID name, and xUnit builds a new instance for each test, so tests never
    /// share server or local files.
    /// </summary>
    private readonly string myRoot = Path.Combine(Path.GetTempPath(), "Vsts.Tests." + Guid.NewGuid().ToString("N"));
    private readonly Workspace myWorkspace;
    private readonly TFSDelayedCommitProvider myProvider;

    public RulesTests()
    {
      // this computer's workspace cache of the run
      Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(myRoot, "data"));
      var server = new TeamFoundationServer(new Uri(Path.Combine(myRoot, "server")).AbsoluteUri);
      var vcs = (VersionControlServer) server.GetService(typeof(VersionControlServer));
      Directory.CreateDirectory(Local(""));
      // With $/Proj mapped to the local folder, Local(name) corresponds to the server path
      // $/Proj/name.
      myWorkspace = vcs.CreateWorkspace("Rules", null, null, new[] {new WorkingFolder("$/Proj", Local(""))});
      foreach (var name in new[] {"a.cs", "b.cs", "d.cs"})
      {
        File.WriteAllText(Local(name), name);
        myWorkspace.PendAdd(Local(name));
      }
      // This check-in gives later tests committed items they can edit, delete and rename.
      myWorkspace.CheckIn(myWorkspace.GetPendingChanges(), "baseline", null, null, null);
      myProvider = new TFSDelayedCommitProvider(null, EternalLifetime.Instance, new Settings(), new Locator(myWorkspace), null, null, null, null, null, null);
    }

    public void Dispose()
    {
      Directory.Delete(myRoot, true);
    }

    private string Local(string name)
    {
      return Path.Combine(myRoot, "local", name);
    }

    private VcsChange[] Changes()
    {
      return myProvider.GetPendingChanges(NullProgressIndicator.Instance).ToArray();
    }

    [Fact]
    public void ThePatchHasRenamesFirstThenEachChangeByItsKind()
    {
      myWorkspace.PendEdit(Local("a.cs"));
      File.WriteAllText(Local("c.cs"), "c");
      myWorkspace.PendAdd(Local("c.cs"));
      myWorkspace.PendDelete(Local("b.cs"));
      myWorkspace.PendRename(Local("d.cs"), Local("e.cs"));
      var patch = new Recorder();
      myProvider.BuildPatch(Changes(), patch, NullProgressIndicator.Instance);
      // The rename comes first even though it was pended last, followed by the edit, the delete
      // and the add, and file entries end with the local file name.
      Assert.Equal(new[] {"RenameFile $/Proj/d.cs $/Proj/e.cs", "EditFile $/Proj/a.cs a.cs", "Delete $/Proj/b.cs", "AddFile $/Proj/c.cs c.cs"}, patch.Calls);
    }

    /// <summary>A folder is renamed and a file of a sibling folder whose name starts with the same letters is edited.</summary>
    [Fact]
    public void ARenamedFolderLeavesTheSiblingsPathsAsTheyAre()
    {
      Directory.CreateDirectory(Local("Lib"));
      Directory.CreateDirectory(Local("LibTests"));
      File.WriteAllText(Local("Lib/a.cs"), "class a {}");
      File.WriteAllText(Local("LibTests/t.cs"), "class t {}");
      foreach (var name in new[] {"Lib", "Lib/a.cs", "LibTests", "LibTests/t.cs"})
        myWorkspace.PendAdd(Local(name));
      myWorkspace.CheckIn(myWorkspace.GetPendingChanges(), "folders", null, null, null);

      myWorkspace.PendRename(Local("Lib"), Local("Core"));
      myWorkspace.PendEdit(Local("LibTests/t.cs"));
      File.WriteAllText(Local("LibTests/t.cs"), "class t { int x; }");
      var patch = new Recorder();
      myProvider.BuildPatch(Changes(), patch, NullProgressIndicator.Instance);
      // Only LibTests/t.cs is edited, and its path must stay $/Proj/LibTests/t.cs rather than be
      // rewritten under Core because its name shares the Lib prefix.
      Assert.Equal(new[] {"RenameDir $/Proj/Lib $/Proj/Core", "EditFile $/Proj/LibTests/t.cs t.cs"}, patch.Calls);
    }

    [Fact]
    public void ShelvesetNamesLoseTheCharactersTfsRefuses()
    {
      // The colon and the slashes become dots, and the spaces stay.
      Assert.Equal("TC. Delayed commit added on 12.13.2026 20.12.42", TFSUtils.GetValidShelvesetName("TC: Delayed commit added on 12/13/2026 20:12:42"));
      // Quote, semicolon, colon, slash, backslash, bar, angle brackets and asterisk each become a
      // dot, and the question mark, dots and spaces after the j are all gone.
      Assert.Equal("a.b.c.d.e.f.g.h.i. j", TFSUtils.GetValidShelvesetName("a\"b;c:d/e\\f|g<h>i* j?..  "));
    }

    [Fact]
    public void OnlyLocalChangesThatDifferFromTheShelvedOnesAreTouched()
    {
      myWorkspace.PendEdit(Local("a.cs"));
      myWorkspace.PendEdit(Local("b.cs"));
      File.WriteAllText(Local("a.cs"), "a, shelved");
      File.WriteAllText(Local("b.cs"), "b, shelved");
      // Shelving the two edits gives a cookie, and right after that no path counts as touched,
      // because the local files still match the shelved content.
      var cookie = myProvider.PrepareToDelayedCommit(new RemoteRunChangesParameters(Changes(), "shelved"), NullProgressIndicator.Instance);
      Assert.Empty(myProvider.GetAffectedPaths(cookie, Changes()));
      // a.cs is edited on after shelving; b.cs stays as shelved
      File.WriteAllText(Local("a.cs"), "a, edited on");
      // Only a.cs is reported, by its full local path, because its content now differs from what
      // was shelved.
      Assert.Equal(new[] {Local("a.cs")}, myProvider.GetAffectedPaths(cookie, Changes()).Select(path => path.FullPath));
    }

    /// <summary>
    /// Reports support as always enabled and ignores any set.
    /// </summary>
    private class Settings : ITfsSettings
    {
      public bool SupportEnabled
      {
        get { return true; }
        set { }
      }
    }

    /// <summary>
    /// Hands the provider this test's workspace instead of looking one up.
    /// </summary>
    private class Locator : TfsWorkspaceLocator
    {
      private readonly Workspace myWorkspace;

      public Locator(Workspace workspace) : base(null, null)
      {
        myWorkspace = workspace;
      }

      public override Workspace GetWorkspace()
      {
        return myWorkspace;
      }
    }

    private class Recorder : IPatchBuilder
    {
      /// <summary>
      /// One entry for each builder call, in the order the provider makes them: the method name,
      /// then the server paths and, for files, the local file name.
      /// </summary>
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
