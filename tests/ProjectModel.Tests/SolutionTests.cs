using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.impl;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Transaction;
using JetBrains.Util;
using Xunit;
using Xunit.Abstractions;

namespace ProjectModel.Tests
{
  /// <summary>
  /// A solution component of the tests: composed in the solution's container when a solution opens, it keeps the
  /// solution and the lifetime it was given.
  /// </summary>
  [SolutionComponent]
  public class TestSolutionComponent
  {
    public TestSolutionComponent(Lifetime lifetime, ISolution solution)
    {
      Lifetime = lifetime;
      Solution = solution;
    }

    public Lifetime Lifetime { get; private set; }
    public ISolution Solution { get; private set; }
  }

  /// <summary>
  /// A close handler of the tests: refuses the close while Refuse is set.
  /// </summary>
  [ShellComponent]
  public class TestCloseHandler : IQuerySolutionCloseHandler
  {
    public static bool Refuse;

    public bool QuerySolutionClose(ISolution solution)
    {
      return !Refuse;
    }
  }

  public class SolutionTests
  {
    private readonly ITestOutputHelper myOutput;

    public SolutionTests(ITestOutputHelper output)
    {
      myOutput = output;
    }

    private static FileSystemPath DataPath(string name)
    {
      return new FileSystemPath(Path.Combine(Path.GetDirectoryName(new Uri(typeof(SolutionTests).Assembly.CodeBase).LocalPath), "Data", name));
    }

    /// <summary>
    /// Runs F in the started test product with a solution manager. SolutionManagerImpl is composed only in the
    /// command-line and "SyneLio backend and remote" program kinds (its attribute), which the test configuration is
    /// not, so it is created here in the product's container with the components it asks for.
    /// </summary>
    private static T WithSolutionManager<T>(Func<SolutionManagerImpl, IShellLocks, T> F)
    {
      return TestProduct.InProduct(container =>
      {
        var definition = Lifetimes.Define(EternalLifetime.Instance, "SolutionManager");
        try
        {
          container.GetComponent<SwitchingFrameworkLocationHelper>().Helper = new MonoFrameworks();
          var manager = FactoryComponentContainer.CreateInstance<SolutionManagerImpl>(definition.Lifetime, container);
          return F(manager, container.GetComponent<IShellLocks>());
        }
        finally
        {
          definition.Terminate();
        }
      });
    }

    private static SolutionElement Open(SolutionManagerImpl manager, IShellLocks locks, string name)
    {
      using (locks.UsingWriteLock())
        return manager.OpenExistingSolution(DataPath(name));
    }

    private static void Close(SolutionManagerImpl manager, IShellLocks locks, ISolution solution)
    {
      using (locks.UsingWriteLock())
        manager.CloseSolution(solution);
    }

    private static string Describe(IProjectFolder folder, string indent)
    {
      var text = "";
      foreach (var item in folder.GetSubItems().OrderBy(item => item.Name))
      {
        var file = item as IProjectFile;
        if (file != null)
          text += indent + item.Name + " [" + file.GetProperties().BuildAction + "]\n";
        var subfolder = item as IProjectFolder;
        if (subfolder != null)
          text += indent + item.Name + "/\n" + Describe(subfolder, indent + "  ");
      }
      return text;
    }

    [Fact]
    public void OpenExistingSolutionListsProjectsFoldersFilesAndReferences()
    {
      var text = WithSolutionManager((manager, locks) =>
      {
        var solution = Open(manager, locks, "Two.sln");
        Assert.NotNull(solution);
        try
        {
          Assert.Same(solution, manager.CurrentSolution);
          var result = "";
          using (locks.UsingReadLock())
          {
            foreach (var project in solution.GetTopLevelProjects().Where(p => p.ProjectKind == ProjectKind.REGULAR_PROJECT).OrderBy(p => p.Name))
            {
              result += project.Name + " (" + project.DefaultLanguage + ", " + project.PlatformID + ")\n" + Describe(project, "  ");
              foreach (var reference in project.GetProjectReferences())
                result += "  -> project " + reference.Name + " = " + (reference.ResolveResult() == null ? "unresolved" : reference.ResolveResult().Name) + "\n";
              foreach (var reference in project.GetAssemblyReferences().OrderBy(r => r.Name))
              {
                var file = reference.ResolveResultAssemblyFile();
                result += "  -> assembly " + reference.ReferenceTarget.AssemblyName.Name + " = " + (file == null ? "unresolved" : file.Location.FullPath) + "\n";
              }
            }
          }
          return result;
        }
        finally
        {
          Close(manager, locks, solution);
        }
      });
      myOutput.WriteLine(text);
      Assert.Contains("App (CSHARP", text);
      Assert.Contains("Lib (CSHARP", text);
      Assert.Contains("  Greeter.cs [COMPILE]\n", text);
      Assert.Contains("  Util/\n    Text.cs [COMPILE]\n    Words.txt [EMBEDDED_RESOURCE]\n", text);
      Assert.Contains("  Readme.txt [NONE]\n", text);
      Assert.Contains("  Program.cs [COMPILE]\n", text);
      Assert.Contains("  -> project Lib = ", text);
      Assert.Contains("  -> assembly System.Xml = ", text);
      Assert.Contains("  -> assembly No.Such.Assembly = ", text);
    }

    /// <summary>
    /// References resolve once the solution is open: a project reference by the GUID the referenced project file
    /// declares gives that project; an assembly reference by name gives a file of that assembly found for the project's
    /// platform (here Mono's 4.x, see MonoFrameworks); a name no resolver knows stays unresolved.
    /// </summary>
    [Fact]
    public void ReferencesResolveToProjectAndAssemblyFiles()
    {
      var resolved = WithSolutionManager((manager, locks) =>
      {
        var solution = Open(manager, locks, "Two.sln");
        try
        {
          using (locks.UsingReadLock())
          {
            var app = solution.GetTopLevelProjects().Single(p => p.Name == "App");
            var lib = solution.GetTopLevelProjects().Single(p => p.Name == "Lib");
            var xml = lib.GetAssemblyReferences().Single(r => r.ReferenceTarget.AssemblyName.Name == "System.Xml").ResolveResultAssemblyFile();
            var missing = app.GetAssemblyReferences().Single(r => r.ReferenceTarget.AssemblyName.Name == "No.Such.Assembly");
            return new object[]
            {
              ReferenceEquals(app.GetProjectReferences().Single().ResolveResult(), lib),
              xml == null ? null : xml.Location.Name,
              xml != null && xml.Location.ExistsFile,
              missing.IsResolved()
            };
          }
        }
        finally
        {
          Close(manager, locks, solution);
        }
      });
      Assert.Equal(new object[] { true, "System.Xml.dll", true, false }, resolved);
    }
    [Fact]
    public void SolutionComponentsAreCreatedInTheSolutionContainerAndEndWithTheSolution()
    {
      var states = WithSolutionManager((manager, locks) =>
      {
        var solution = Open(manager, locks, "Two.sln");
        var component = solution.GetComponent<TestSolutionComponent>();
        var container = SolutionInstance.GetContainer(solution);
        var before = new[] { ReferenceEquals(component.Solution, solution), ReferenceEquals(container.GetComponent<TestSolutionComponent>(), component), component.Lifetime.IsTerminated };
        Close(manager, locks, solution);
        return before.Concat(new[] { component.Lifetime.IsTerminated, manager.CurrentSolution == null }).ToArray();
      });
      Assert.Equal(new[] { true, true, false, true, true }, states);
    }

    /// <summary>
    /// Closing the solution announces its REMOVED change while its components still live, so a component listening for
    /// changes under its own lifetime hears it.
    /// </summary>
    [Fact]
    public void ASolutionComponentHearsTheSolutionRemovedOnClose()
    {
      var heard = WithSolutionManager((manager, locks) =>
      {
        var solution = Open(manager, locks, "Two.sln");
        var component = solution.GetComponent<TestSolutionComponent>();
        var removed = false;
        solution.GetComponent<ChangeManager>().Changed2.Advise(component.Lifetime, args =>
        {
          var change = args.ChangeMap.GetChange<ProjectModelChange>(solution);
          if (change != null && change.IsRemoved)
            removed = true;
        });
        Close(manager, locks, solution);
        return removed;
      });
      Assert.True(heard);
    }

    /// <summary>
    /// A close handler that refuses keeps the solution: CloseSolution answers false, the solution stays current and its
    /// components live on.
    /// </summary>
    [Fact]
    public void RefusedCloseKeepsTheSolutionOpen()
    {
      var states = WithSolutionManager((manager, locks) =>
      {
        var solution = Open(manager, locks, "Two.sln");
        var component = solution.GetComponent<TestSolutionComponent>();
        bool closed;
        TestCloseHandler.Refuse = true;
        try
        {
          using (locks.UsingWriteLock())
            closed = manager.CloseSolution(solution);
        }
        finally
        {
          TestCloseHandler.Refuse = false;
        }
        var after = new[] { closed, ReferenceEquals(manager.CurrentSolution, solution), component.Lifetime.IsTerminated };
        if (manager.CurrentSolution != null)
          Close(manager, locks, solution);
        return after;
      });
      Assert.Equal(new[] { false, true, false }, states);
    }

    /// <summary>
    /// The command-line tools open a new, empty solution at a fresh .sln path under the write lock to get a container for
    /// their solution components: ISolutionManager.OpenNewSolution, as dupFinder calls it.
    /// </summary>
    [Fact]
    public void NewSolutionAtFreshPathGivesSolutionComponents()
    {
      var path = new FileSystemPath(Path.GetTempFileName() + ".sln");
      var result = WithSolutionManager((manager, locks) =>
      {
        ISolution solution;
        using (locks.UsingWriteLock())
          solution = ((ISolutionManager) manager).OpenNewSolution(path);
        try
        {
          var component = solution.GetComponent<TestSolutionComponent>();
          return new object[] { ReferenceEquals(component.Solution, solution), solution.SolutionFilePath.FullPath, solution.GetTopLevelProjects().Count(p => p.ProjectKind == ProjectKind.REGULAR_PROJECT), path.ExistsFile };
        }
        finally
        {
          Close(manager, locks, solution);
        }
      });
      Assert.Equal(new object[] { true, path.FullPath, 0, false }, result);
    }

    /// <summary>
    /// A project file the .sln names but that is not on disk: no importer takes it, the solution logs "Could not convert
    /// project" for it and opens with the other projects.
    /// </summary>
    [Fact]
    public void MissingProjectFileIsLoggedAndTheRestOpens()
    {
      var log = new StringWriter();
      string[] projects;
      using (Logger.AppendListener(new TextWriterLogEventListener(log)))
        projects = WithSolutionManager((manager, locks) =>
        {
          var solution = Open(manager, locks, "Missing.sln");
          try
          {
            return solution.GetTopLevelProjects().Where(p => p.ProjectKind == ProjectKind.REGULAR_PROJECT).Select(p => p.Name).ToArray();
          }
          finally
          {
            Close(manager, locks, solution);
          }
        });
      Assert.Equal(new[] { "Lib" }, projects);
      Assert.Contains("Could not convert project " + DataPath("Gone/Gone.csproj").FullPath, log.ToString());
    }

    /// <summary>
    /// A file added to an open project inside a project model batch (the Transaction namespace's batch change cookie) is
    /// announced to the change manager's listeners as an ADDED change of the solution only when the batch ends.
    /// </summary>
    [Fact]
    public void FileAddedInBatchIsAnnouncedWhenTheBatchEnds()
    {
      var seen = WithSolutionManager((manager, locks) =>
      {
        var solution = Open(manager, locks, "Two.sln");
        var added = new List<string>();
        var definition = Lifetimes.Define(EternalLifetime.Instance, "ChangeListener");
        var file = DataPath("Lib/Util/Words.cs");
        try
        {
          var changeManager = solution.GetComponent<ChangeManager>();
          changeManager.Changed2.Advise(definition.Lifetime, args =>
          {
            var change = args.ChangeMap.GetChange<ProjectModelChange>(solution);
            if (change != null)
              change.Accept(new AddedFiles(added));
          });
          var lib = solution.GetTopLevelProjects().Single(p => p.Name == "Lib");
          var util = (ProjectFolderImpl) lib.GetSubItem("Util");
          File.WriteAllText(file.FullPath, "namespace Lib.Util { static class Words { } }");
          int inBatch;
          using (locks.UsingWriteLock())
          {
            using (new ProjectModelBatchChangeCookie(solution, SimpleTaskExecutor.Instance))
            {
              util.DoCreateFile(file);
              inBatch = added.Count;
            }
          }
          return inBatch + ":" + string.Join(",", added) + ":" + Describe(util, "");
        }
        catch (Exception e)
        {
          return e.ToString();
        }
        finally
        {
          definition.Terminate();
          Close(manager, locks, solution);
          File.Delete(file.FullPath);
        }
      });
      Assert.Equal("0:Words.cs:Text.cs [COMPILE]\nWords.cs [UNKNOWN]\nWords.txt [EMBEDDED_RESOURCE]\n", seen);
    }

    /// <summary>
    /// A DependentUpon path set without notification links the dependent file to the project file already at that path,
    /// and clearing the path the same way drops the link.
    /// </summary>
    [Fact]
    public void DependsUponPathSetWithoutNotificationLinksAndUnlinksTheMainFile()
    {
      var mainFiles = WithSolutionManager((manager, locks) =>
      {
        var solution = Open(manager, locks, "Two.sln");
        try
        {
          using (locks.UsingWriteLock())
          {
            var greeter = (IProjectFile) solution.GetTopLevelProjects().Single(p => p.Name == "Lib").GetSubItem("Greeter.cs");
            var dependencies = (IFileDependencies) Activator.CreateInstance(typeof(IFileDependencies).Assembly.GetType("JetBrains.ProjectModel.Impl.FileDependencies"));
            var setDependsUpon = dependencies.GetType().GetMethod("SetDependsUponItemForItem");
            setDependsUpon.Invoke(dependencies, new object[] { greeter, "Readme.txt", false });
            var linked = dependencies.GetMainFile(greeter);
            setDependsUpon.Invoke(dependencies, new object[] { greeter, null, false });
            var unlinked = dependencies.GetMainFile(greeter);
            return new[] { linked == null ? null : linked.Name, unlinked == null ? null : unlinked.Name };
          }
        }
        finally
        {
          Close(manager, locks, solution);
        }
      });
      Assert.Equal(new[] { "Readme.txt", null }, mainFiles);
    }

    private class AddedFiles : RecursiveProjectModelChangeDeltaVisitor
    {
      private readonly List<string> myNames;

      public AddedFiles(List<string> names)
      {
        myNames = names;
      }

      public override void VisitItemDelta(ProjectItemChange change)
      {
        base.VisitItemDelta(change);
        if (change.IsAdded && change.ProjectItem is IProjectFile)
          myNames.Add(change.ProjectItem.Name);
      }
    }
  }
}
