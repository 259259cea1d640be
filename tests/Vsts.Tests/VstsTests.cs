using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Vsts.Tests
{
  /// <summary>
  /// The TFS support (001) at work in the stand-in Visual Studio (stubs/VisualStudioHost, beside the tests) as 11.0: the
  /// add-in's package starts, its TFS loader loads JetBrains.SyneLio.VSTS.11.0 on the TFS stand-ins, the IDE opens a
  /// solution, and the driver package of these tests (TfsDriver) puts it in a TFS workspace and does one job there; the
  /// lines it writes are checked.
  /// </summary>
  public class VstsTests
  {
    private static string Dir
    {
      get { return Path.GetDirectoryName(new Uri(typeof(VstsTests).Assembly.CodeBase).LocalPath); }
    }

    private static string[] RunHost(string job, params string[] args)
    {
      string errors;
      return RunHost(job, out errors, args);
    }

    /// <summary>
    /// The host's lines of the job; errors is what the host wrote to standard error.
    /// </summary>
    private static string[] RunHost(string job, out string errors, params string[] args)
    {
      var root = Path.Combine(Path.GetTempPath(), "Vsts.Tests." + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(Path.Combine(root, "sol"));
      var solution = Path.Combine(root, "sol", "One.sln");
      File.WriteAllText(solution, "Microsoft Visual Studio Solution File, Format Version 12.00\n# Visual Studio 2012\nGlobal\nEndGlobal\n");
      var start = new ProcessStartInfo("mono", string.Join(" ", new[] {"VisualStudioHost.exe", "JetBrains.SyneLio.VsPackage.dll",
        "JetBrains.SyneLio.Product.VisualStudio.Customization.SyneLioVsPackage", "\"/Package:Vsts.Tests.dll|Vsts.Tests.TfsDriver\"", solution,
        "/TfsJob:" + job, "/TfsData:" + Path.Combine(root, "data"), "/MessageLoop:20", "/SyneLio.LogFile:" + Path.Combine(root, "log.txt")}.Concat(args)))
      {
        WorkingDirectory = Dir,
        UseShellExecute = false,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
      };
      // the user's settings, per-user state and this computer's TFS workspace cache of the run
      start.EnvironmentVariables["HOME"] = root;
      start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(root, "config");
      start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(root, "data");
      try
      {
        using (var process = Process.Start(start))
        {
          var error = process.StandardError.ReadToEndAsync();
          var read = process.StandardOutput.ReadToEndAsync();
          bool ended = process.WaitForExit(300000);
          // a host that hangs is ended, so that its test fails instead of waiting for it
          if (!ended)
            process.Kill();
          var output = read.Result;
          errors = error.Result;
          Assert.True(ended, "The host did not end:\n" + output);
          Assert.True(process.ExitCode == 0, "The host ended with " + process.ExitCode + ":\n" + output);
          var lines = output.Split('\n').Where(line => line.StartsWith("[tfs] ")).Select(line => line.Substring(6).TrimEnd('\r')).ToArray();
          Assert.True(lines.Length > 1 && !lines.Any(line => line.StartsWith("failed")), output);
          return lines;
        }
      }
      finally
      {
        Directory.Delete(root, true);
      }
    }

    [Fact]
    public void PendingChangesOfTheWorkspaceAreListed()
    {
      var lines = RunHost("pending");
      Assert.Equal(new[] {"pending MODIFIED a.cs", "pending REMOVED b.cs", "pending ADDED c.cs", "pending CHANGED e.cs"},
        lines.Where(line => line.StartsWith("pending")).Select(line => string.Join(" ", line.Split(' ').Take(3))));
      Assert.Contains(lines, line => line.StartsWith("pending CHANGED e.cs tfs:guid://") && line.EndsWith("/ $/Proj/e.cs"));
    }

    [Fact]
    public void TheOptionsPageShowsTheWorkspaceAndItsSettingIsSavedAndReadBack()
    {
      var lines = RunHost("options");
      Assert.Contains("myNameTB: Work (shown: True)", lines);
      Assert.Contains(lines, line => line.StartsWith("myMappingsTB: (Map) '$/Proj' -> '") && line.EndsWith("/sol' (shown: True)"));
      Assert.Equal(new[] {"enabled on the page: False", "dialog closed: True", "support enabled: True", "stored: True"}, lines.Skip(lines.Length - 4));
    }

    [Fact]
    public void TurningTfsOnForASolutionOutsideAnyWorkspaceIsQuestioned()
    {
      var lines = RunHost("mistake", "/TfsNoWorkspace:yes");
      Assert.Contains("message box: Couldn't locate current Team Foundation Server workspace. |  | Press Ok if you whould you like to disable " +
                      "Team Foundation Server support, or Cancel to change current settings.", lines);
      // the user cancels: the dialog stays open and nothing is turned on
      Assert.Equal(new[] {"dialog closed: False", "support enabled: False", "stored: False"}, lines.Skip(lines.Length - 3));
    }

    [Fact]
    public void TheCommitPageShowsItsTabsAndTheWorkItemsOfTheRememberedQuery()
    {
      var lines = RunHost("page");
      Assert.Equal(new[] {"tab Work Items", "tab Check-in Notes", "tab Policy Warnings", "work item Task 1 Fix the build Active"}, lines.Skip(1));
    }

    /// <summary>
    /// The host's lines of the job with the build server stand-in answering result; patch is what the server got, errors
    /// what the host wrote to standard error.
    /// </summary>
    private static string[] RunCommit(string job, string result, out string patch, out string errors, params string[] args)
    {
      var probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      int port = ((IPEndPoint) probe.LocalEndpoint).Port;
      probe.Stop();
      var patches = Path.Combine(Path.GetTempPath(), "Vsts.Tests.patches." + Guid.NewGuid().ToString("N"));
      var server = Process.Start(new ProcessStartInfo("mono", string.Join(" ", "BuildServer.exe", port, result, patches))
      {
        WorkingDirectory = Dir,
        UseShellExecute = false,
        RedirectStandardOutput = true,
      });
      try
      {
        Assert.StartsWith("[BuildServer] listening", server.StandardOutput.ReadLine());
        var lines = RunHost(job, out errors, args.Concat(new[] {"/TfsBuildServer:http://localhost:" + port + "/"}).ToArray());
        patch = File.ReadAllText(Path.Combine(patches, "personal-build-1.patch"));
        return lines;
      }
      finally
      {
        server.Kill();
        if (Directory.Exists(patches))
          Directory.Delete(patches, true);
      }
    }

    [Theory]
    [InlineData("passed")]
    [InlineData("failed")]
    public void TheCommitActionShelvesSendsThePatchAndChecksInOnlyAfterAPassedBuild(string result)
    {
      // the user's click on the add-in's Commit (command 167 of its command set) once the IDE is up
      string patch, errors;
      var lines = RunCommit("commit", result, out patch, out errors, "/Exec:{d65ae686-2ab7-4933-975d-db7d8e941491}:167");
      // the patch's entries in order: the rename first (renames before the rest), the edit with the file's new text, the
      // delete, the add with its text
      var order = new[] {"rename-file", "$/Proj/d.cs", "$/Proj/e.cs", "edit-file", "$/Proj/a.cs", "class a { int x; }", "delete", "$/Proj/b.cs", "add-file", "$/Proj/c.cs", "class c {}"}
        .Select(text => patch.IndexOf(text, StringComparison.Ordinal)).ToArray();
      Assert.True(order.All(index => index >= 0) && order.SequenceEqual(order.OrderBy(index => index)), patch);
      var changesets = lines.Where(line => line.StartsWith("changeset")).ToArray();
      // the message box the flow ends with, as the user32 stand-in shows it: its caption and text on standard error
      var shown = errors.Split('\n').Select(line => line.TrimEnd('\r')).ToArray();
      if (result == "passed")
      {
        Assert.Contains("The personal build passed; the changes are committed.", shown);
        Assert.Equal(2, changesets.Length);
        Assert.Contains("comment=\"Pre-tested commit of 4 change(s)\"><change change=\"Edit\" server=\"$/Proj/a.cs\" />" +
                        "<change change=\"Add\" server=\"$/Proj/c.cs\" /><change change=\"Delete\" server=\"$/Proj/b.cs\" />" +
                        "<change change=\"Rename\" server=\"$/Proj/e.cs\" source=\"$/Proj/d.cs\" /></changeset>", changesets[1]);
        // the shelveset went with the check-in, nothing is pending
        Assert.DoesNotContain(lines, line => line.StartsWith("shelveset") || line.StartsWith("still pending"));
      }
      else
      {
        Assert.Contains("The personal build failed; nothing was committed.", shown);
        Assert.Single(changesets);
        Assert.Matches(@"^shelveset TC\. Delayed commit added on [^:/]+: Pre-tested commit of 4 change\(s\)$", lines[1]);
        Assert.Equal(new[] {"still pending edit $/Proj/a.cs", "still pending add $/Proj/c.cs", "still pending delete $/Proj/b.cs", "still pending rename $/Proj/e.cs"},
          lines.Where(line => line.StartsWith("still pending")));
      }
    }

    [Fact]
    public void TheCommitDialogsCommentAndWorkItemReachTheCheckIn()
    {
      string patch, errors;
      var lines = RunCommit("comment", "passed", out patch, out errors);
      Assert.Equal("committed: True ", lines[1]);
      Assert.Contains(lines, line => line.StartsWith("changeset") && line.Contains("comment=\"Fix the build\"><workitem id=\"1\" action=\"Associate\" /><change "));
    }
  }
}
