/*
 * Drives PreTestedCommit against the BuildServer program, started under mono on a free localhost
 * port. The recording provider offers one edit of a.txt, and the commit sends it to the server as
 * a personal build. The tests check the lines the server printed, the provider's calls in order
 * and the error summary. The server answers with the result it was started with, so "passed"
 * reaches ApplyAndCommit, while "failed" or an evaluation error goes straight to CleanUp.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using JetBrains.Application.Progress;
using JetBrains.SyneLio.RemoteRun;
using JetBrains.SyneLio.RemoteRun.Patch;
using JetBrains.SyneLio.RemoteRun.Settings;
using JetBrains.SyneLio.Utils;
using JetBrains.SyneLio.Utils.ErrorManagement;
using JetBrains.SyneLio.Utils.Persistence;
using Xunit;

namespace RemoteRun.Tests
{
  /// <summary>
  /// The pre-tested commit with a provider that records what it is asked, against the stand-in build server
  /// (stubs/BuildServer, beside the tests) answering every personal build with the result it is started with.
  /// </summary>
  public class PreTestedCommitTests
  {
    [Theory]
    [InlineData("passed")]
    [InlineData("failed")]
    public void PersonalBuildGoesToTheServerAndOnlyAPassedOneIsCommitted(string result)
    {
      var provider = new RecordingProvider();
      var errors = new ErrorManager();
      // Commit runs while the server is up and must answer true only for "passed"; the server's
      // lines are read after it is killed.
      string[] server = RunWithServer(result, () => Assert.Equal(result == "passed", Commit(provider, errors)));

      // a.txt goes as a MODIFIED change at rec:server, and its patch carries the 5 bytes of
      // "hello".
      Assert.Contains(server, line => line == "[BuildServer]   change MODIFIED rec:server a.txt");
      Assert.Contains(server, line => line == "[BuildServer]   patch edit-file rec:server a.txt (5 bytes)");
      if (result == "passed")
        Assert.Equal(new[] {"Prepare: Fix the build, work item 7", "BuildPatch", "EvaluateCommit", "ApplyAndCommit", "CleanUp"}, provider.Calls);
      else
      {
        Assert.Equal(new[] {"Prepare: Fix the build, work item 7", "BuildPatch", "CleanUp"}, provider.Calls);
        Assert.Equal("The personal build failed; nothing was committed.", errors.GetErrorsSummary());
      }
    }

    [Fact]
    public void ChangesThatCannotBeCommittedAreNotCommittedAfterAPassedBuild()
    {
      // EvaluateCommit reports this text, so a passed build still skips ApplyAndCommit and the
      // summary holds the text.
      var provider = new RecordingProvider {EvaluationError = "the shelveset is gone"};
      var errors = new ErrorManager();
      RunWithServer("passed", () => Assert.False(Commit(provider, errors)));
      Assert.Equal(new[] {"Prepare: Fix the build, work item 7", "BuildPatch", "EvaluateCommit", "CleanUp"}, provider.Calls);
      Assert.Equal("the shelveset is gone", errors.GetErrorsSummary());
    }

    /// <summary>
    /// RunWithServer sets this port before running its action, and Commit reads it to build the
    /// URL, so Commit has to run inside RunWithServer.
    /// </summary>
    private static int myPort;

    private static bool Commit(RecordingProvider provider, IErrorManager errors)
    {
      var persistence = new Persistence("http://localhost:" + myPort + "/");
      // the commit dialog's comment and what its pages save go with the changes
      return new PreTestedCommit(new IDelayedCommitProvider[] {provider}, persistence).Run(NullProgressIndicator.Instance, errors, "Fix the build",
        bag => bag.SetExtraParameter("work item 7"));
    }

    // starts the stand-in on a free port of localhost, runs the action and gives the lines the server wrote
    private static string[] RunWithServer(string result, Action action)
    {
      // Binding to port 0 makes the system pick a free port, which is read and then released so
      // BuildServer.exe can bind it.
      var probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      myPort = ((IPEndPoint) probe.LocalEndpoint).Port;
      probe.Stop();
      var dir = Path.GetDirectoryName(new Uri(typeof(PreTestedCommitTests).Assembly.CodeBase).LocalPath);
      // A unique temporary folder for the server's patches, deleted with its contents after the
      // action.
      var patches = Path.Combine(Path.GetTempPath(), "RemoteRun.Tests." + Guid.NewGuid().ToString("N"));
      // BuildServer.exe is run from the test assembly's folder with the port, the result and the
      // patch folder as arguments.
      var start = new ProcessStartInfo("mono", string.Join(" ", "BuildServer.exe", myPort, result, patches))
      {
        WorkingDirectory = dir,
        UseShellExecute = false,
        RedirectStandardOutput = true,
      };
      using (var process = Process.Start(start))
      {
        try
        {
          // Reading the first line waits until the server says it is listening, so the action
          // never reaches it before it is ready.
          Assert.StartsWith("[BuildServer] listening", process.StandardOutput.ReadLine());
          action();
        }
        finally
        {
          process.Kill();
          Directory.Delete(patches, true);
        }
        // After the kill the output stream ends, so ReadToEnd returns everything the server wrote;
        // splitting on \n and trimming \r handles either line ending.
        return process.StandardOutput.ReadToEnd().Split('\n').Select(line => line.TrimEnd('\r')).ToArray();
      }
    }

    private class Persistence : IPersistenceManager
    {
      private readonly string myUrl;

      public Persistence(string url)
      {
        myUrl = url;
      }

      /// <summary>
      /// Rather than loading anything, sets the given default's BuildServerUrl and returns it; a
      /// type other than RemoteRunSettings makes the cast throw.
      /// </summary>
      public T LoadSingle<T>(T defaultValue) where T : class, IPersistable
      {
        ((RemoteRunSettings) (object) defaultValue).BuildServerUrl = myUrl;
        return defaultValue;
      }

      public void Store(IPersistable persistable)
      {
      }
    }

    private class Change : VcsChange
    {
      private readonly string myPath;

      public Change(IDelayedCommitProvider provider, string path) : base(provider)
      {
        myPath = path;
      }

      public override bool IsUnversioned { get { return false; } }
      public override VcsItemTypeEnum ItemType { get { return VcsItemTypeEnum.BINARY; } }
      public override VcsChangeTypeEnum ChangeType { get { return VcsChangeTypeEnum.MODIFIED; } }
      /// <summary>
      /// The URI is rec:server plus the file name, which matches the server's "rec:server a.txt"
      /// lines.
      /// </summary>
      public override VcsUri Uri { get { return VcsUri.Create("rec", "server", Path.GetFileName(myPath)); } }
      public override string FilePath { get { return myPath; } }
      public override string ChangeTypeString { get { return "edit"; } }
      public override bool Equals(VcsChange other) { return other is Change && ((Change) other).myPath == myPath; }
      protected override int GetHashCodeInternal() { return myPath.GetHashCode(); }
    }

    private class Cookie : IDelayedCommitCookie
    {
    }

    /// <summary>
    /// One pending edit of a.txt ("hello", beside the tests); the flow's calls in their order.
    /// </summary>
    private class RecordingProvider : IDelayedCommitProvider
    {
      /// <summary>
      /// Each flow step the provider is asked for appends its name here, so the tests can compare
      /// the exact order.
      /// </summary>
      public readonly List<string> Calls = new List<string>();
      public string EvaluationError;
      private readonly string myFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "a.txt");

      public RecordingProvider()
      {
        File.WriteAllText(myFile, "hello");
      }

      public string PresentableName { get { return "Recording"; } }
      public bool IsEnabled { get { return true; } }
      public IVCSChangelist DefaultChangelist { get { return new FakeVCSChangelist("Recording"); } }
      public IEnumerable<VcsChange> GetPendingChanges(IProgressIndicator progress) { return new VcsChange[] {new Change(this, myFile)}; }
      public ICommitEvaluator GetCommitEvaluator() { return null; }

      public IDelayedCommitCookie PrepareToDelayedCommit(IRemoteRunChangesParameters context, IProgressIndicator pi)
      {
        // The comment and the extra parameter come from Commit: "Fix the build" and the bag's
        // "work item 7".
        Calls.Add("Prepare: " + context.Comment + ", " + context.GetExtraParameter<string>());
        return new Cookie();
      }

      public void BuildPatch(IEnumerable<VcsChange> changes, IPatchBuilder patchBuilder, IProgressIndicator pi)
      {
        Calls.Add("BuildPatch");
        foreach (var change in changes)
          patchBuilder.EditFile(change.Uri, change.FilePath);
      }

      public void EvaluateCommit(IDelayedCommitCookie cookie, IErrorManager errorManager, IParametersWriteBag context)
      {
        Calls.Add("EvaluateCommit");
        if (EvaluationError != null)
          errorManager.ReportError(EvaluationError);
      }

      public void ApplyAndCommit(IDelayedCommitCookie cookie, IProgressIndicator pi, IErrorManager errorManager, IParametersReadBag context) { Calls.Add("ApplyAndCommit"); }
      public void CleanUp(IDelayedCommitCookie cookie, IProgressIndicator pi, IErrorManager errorManager) { Calls.Add("CleanUp"); }
    }
  }
}
