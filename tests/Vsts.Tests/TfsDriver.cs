using System;
using System.IO;
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Env;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace Vsts.Tests
{
  /// <summary>
  /// A package the stand-in IDE loads beside the add-in's (/Package:Vsts.Tests.dll|Vsts.Tests.TfsDriver). When the
  /// add-in's product is composed and the IDE's solution (the .sln on the host's command line) is open in it, the driver
  /// makes a TFS server (the stand-in's folder, /TfsData:&lt;folder&gt;) whose workspace maps the solution's folder, with a
  /// checked-in baseline, pending changes and a work item (none with /TfsNoWorkspace), and does the job
  /// /TfsJob:&lt;name&gt; there, telling on standard output in "[tfs] " lines what it saw.
  /// </summary>
  internal class TfsDriver : TestPackage
  {
    private readonly LifetimeDefinition myLifetime = Lifetimes.Define(EternalLifetime.Instance, "TfsDriver");

    public static string Option(string name)
    {
      string prefix = "/" + name + ":";
      var arg = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
      return arg == null ? null : arg.Substring(prefix.Length);
    }

    public static void Tell(string format, params object[] args)
    {
      Console.Out.WriteLine("[tfs] " + format, args);
      Console.Out.Flush();
    }

    public override int SetSite(Microsoft.VisualStudio.OLE.Interop.IServiceProvider psp)
    {
      // as the platform's package makes the host: guarded from reentrancy; the product is composed later, when the
      // add-in's package is sited, and the driver's job waits on the IDE's message loop for it
      ReentrancyGuard.Current.Execute("TfsDriver", () =>
      {
        WhenComposed(JetDispatcher.CurrentDispatcher, JetVisualStudioHost.GetOrCreateHost(psp).Environment);
      });
      return 0;
    }

    /// <summary>
    /// Once the environment has its running products (on the IDE's message loop), the job waits for the add-in's product
    /// and for the solution the IDE opened.
    /// </summary>
    private void WhenComposed(JetDispatcher dispatcher, JetEnvironment environment)
    {
      dispatcher.BeginInvoke(myLifetime.Lifetime, "TfsDriver", () =>
      {
        var products = environment.Container.TryGetComponent<RunningProducts>();
        if (products == null)
        {
          WhenComposed(dispatcher, environment);
          return;
        }
        products.ProductContainersComposed.ForEachItem(myLifetime.Lifetime, (lifetime, product) => WhenOpened(dispatcher, lifetime, product.Value));
      });
    }

    private static void WhenOpened(JetDispatcher dispatcher, Lifetime lifetime, IComponentContainer product)
    {
      dispatcher.BeginInvoke(lifetime, "TfsDriver.Run", () => ReentrancyGuard.Current.Execute("TfsDriver.Run", () =>
      {
        ISolution solution = product.GetComponent<JetBrains.VsIntegration.ProjectModel.VSSolutionManager>().CurrentSolution;
        if (solution == null)
        {
          WhenOpened(dispatcher, lifetime, product);
          return;
        }
        try
        {
          Tell("solution {0} opened", solution.Name);
          string folder = solution.SolutionFilePath.Directory.FullPath;
          StoredQuery query = null;
          Workspace workspace = Option("TfsNoWorkspace") != null ? null : MakeServer(Option("TfsData"), folder, out query);
          Steps(dispatcher, lifetime, Jobs.Do(Option("TfsJob"), lifetime, product, solution, workspace, query));
        }
        catch (Exception e)
        {
          Tell("failed: {0}", e);
        }
      }));
    }

    /// <summary>
    /// The job's further steps, each on a later turn of the IDE's message loop, once what the step before queued behind
    /// the reentrancy guard has run.
    /// </summary>
    private static void Steps(JetDispatcher dispatcher, Lifetime lifetime, Action[] steps)
    {
      if (steps.Length == 0)
        return;
      dispatcher.BeginInvoke(lifetime, "TfsDriver.Step", () =>
      {
        // what the last step queued behind the guard runs first, one action a turn
        if (!ReentrancyGuard.Current.IsEmpty)
        {
          Steps(dispatcher, lifetime, steps);
          return;
        }
        ReentrancyGuard.Current.Execute("TfsDriver.Step", () =>
      {
        try
        {
          steps[0]();
          Steps(dispatcher, lifetime, steps.Skip(1).ToArray());
        }
        catch (Exception e)
        {
          Tell("failed: {0}", e);
        }
      });
      });
    }

    /// <summary>
    /// The server with team project Proj: $/Proj mapped to the solution's folder; a.cs, b.cs and d.cs checked in, then a.cs
    /// edited, c.cs added, b.cs deleted and d.cs renamed to e.cs; a task "Fix the build" and a stored query of the
    /// project's work items.
    /// </summary>
    private static Workspace MakeServer(string data, string local, out StoredQuery query)
    {
      var server = new TeamFoundationServer(new Uri(Path.Combine(data, "server")).AbsoluteUri);
      var vcs = (VersionControlServer) server.GetService(typeof(VersionControlServer));
      var workspace = vcs.CreateWorkspace("Work", null, "the solution's workspace", new[] {new WorkingFolder("$/Proj", local)});
      foreach (var name in new[] {"a.cs", "b.cs", "d.cs"})
      {
        File.WriteAllText(Path.Combine(local, name), "class " + name[0] + " {}\n");
        workspace.PendAdd(Path.Combine(local, name));
      }
      workspace.CheckIn(workspace.GetPendingChanges(), "baseline", null, null, null);
      workspace.PendEdit(Path.Combine(local, "a.cs"));
      File.WriteAllText(Path.Combine(local, "a.cs"), "class a { int x; }\n");
      File.WriteAllText(Path.Combine(local, "c.cs"), "class c {}\n");
      workspace.PendAdd(Path.Combine(local, "c.cs"));
      workspace.PendDelete(Path.Combine(local, "b.cs"));
      workspace.PendRename(Path.Combine(local, "d.cs"), Path.Combine(local, "e.cs"));
      var store = (WorkItemStore) server.GetService(typeof(WorkItemStore));
      Project project = store.Projects["Proj"];
      new WorkItem(project.WorkItemTypes["Task"]) {Title = "Fix the build"}.Save();
      query = new StoredQuery(QueryScope.Public, "Project items", "SELECT [System.Id] FROM WorkItems WHERE [System.TeamProject] = @project", "");
      project.StoredQueries.Add(query);
      return workspace;
    }

    public override int Close()
    {
      myLifetime.Terminate();
      return 0;
    }
  }
}
