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
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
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
    /// "SyneLio backend and remote" program kind (its attribute), which the test configuration is not, so it is
    /// created here in the product's container with the components it asks for.
    /// </summary>
    private static T WithSolutionManager<T>(Func<SolutionManagerImpl, IShellLocks, T> F)
    {
      return TestProduct.InProduct(container =>
      {
        var definition = Lifetimes.Define(EternalLifetime.Instance, "SolutionManager");
        try
        {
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
    }
  }
}
