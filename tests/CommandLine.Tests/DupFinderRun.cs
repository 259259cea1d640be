using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Env;
using JetBrains.CommandLine.Common;
using JetBrains.CommandLine.DupFinder;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.Threading;
using JetBrains.Util;

namespace CommandLine.Tests
{
  /// <summary>
  /// Runs dupFinder the ways the tests need: behind its start gate, in this process (the host's environment started with
  /// the program's options, a new solution opened, DupFinderProgram taken from the solution's container and run, as
  /// DupFinderMain.Run does), and as the program started plainly (a process under Mono).
  /// </summary>
  public static class DupFinderRun
  {
    public static readonly string Root = FindRoot();

    public sealed class Result
    {
      public int Code;
      public string Errors;
      public string ReportFile;

      public XDocument Report
      {
        get { return XDocument.Load(ReportFile); }
      }

      /// <summary>
      /// The searched files, relative to the directory searched.
      /// </summary>
      public string[] Files(string directory)
      {
        return Report.Root.Element("Files").Elements("File").Select(file => Relative(directory, (string) file.Attribute("Path"))).ToArray();
      }
    }

    public static string Relative(string directory, string path)
    {
      return path.Substring(Path.GetFullPath(directory).TrimEnd('/', '\\').Length + 1).Replace('\\', '/');
    }

    /// <summary>
    /// A fresh directory holding the given files (name, text pairs; names with '/' make subdirectories).
    /// </summary>
    public static string Directory(params string[] namesAndTexts)
    {
      var directory = Path.Combine(Path.GetTempPath(), "dupFinderTests-" + Guid.NewGuid().ToString("N"));
      for (var i = 0; i < namesAndTexts.Length; i += 2)
      {
        var file = Path.Combine(directory, namesAndTexts[i]);
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, namesAndTexts[i + 1]);
      }
      System.IO.Directory.CreateDirectory(directory);
      return directory;
    }

    /// <summary>
    /// Runs the program's analysis on the command line args in the given directory; the report goes to report.xml there.
    /// </summary>
    public static Result Run(string directory, params string[] args)
    {
      var result = new Result { ReportFile = Path.Combine(directory, "report.xml") };
      var cmdline = new HostCommandLine(new[] { "/output=" + result.ReportFile }.Concat(args).ToArray());
      var options = DupFinderOptions.ParseCommandLine(cmdline);

      var errors = new StringWriter();
      var oldErrors = Console.Error;
      var oldDirectory = Environment.CurrentDirectory;
      var definition = Lifetimes.Define(EternalLifetime.Instance, "DupFinderTests");
      try
      {
        Console.SetError(errors);
        Environment.CurrentDirectory = directory;
        DupFinderHost host = null;
        ReentrancyGuard.Current.Execute("InitHost", () => host = new DupFinderHost(definition.Lifetime, ConfiguraionUtils.GetConfigurationName(), cmdline, options));
        var shell = host.Environment.Container.GetComponent<RunningProducts>().ProductContainersComposed.Single().Value;
        ReentrancyGuard.Current.Execute("Run", () =>
        {
          var solutionManager = shell.GetComponent<ISolutionManager>();
          var locks = shell.GetComponent<IShellLocks>();
          ISolution solution;
          using (locks.UsingWriteLock())
            solution = solutionManager.OpenNewSolution(new FileSystemPath(Path.GetTempFileName() + ".sln"));
          try
          {
            // DupFinderProgram is internal to the program.
            var programType = typeof(DupFinderOptions).Assembly.GetType("JetBrains.CommandLine.DupFinder.DupFinderProgram", true);
            var getComponent = typeof(SolutionEx).GetMethods().Single(m => m.Name == "GetComponent" && m.GetParameters()[0].ParameterType == typeof(ISolution));
            var program = getComponent.MakeGenericMethod(programType).Invoke(null, new object[] { solution });
            result.Code = (int) programType.GetMethod("Run").Invoke(program, null);
          }
          finally
          {
            using (locks.UsingWriteLock())
              solutionManager.CloseSolution(solution);
          }
        });
      }
      finally
      {
        ReentrancyGuard.Current.Execute("Shutdown", definition.Terminate);
        Environment.CurrentDirectory = oldDirectory;
        Console.SetError(oldErrors);
      }
      result.Errors = errors.ToString();
      return result;
    }

    /// <summary>
    /// Starts bin/JetBrains.CommandLine.DupFinder.exe under Mono in the given directory; output and errors together.
    /// </summary>
    public static int Start(string directory, out string output, params string[] args)
    {
      var exe = Path.Combine(Root, "bin", "JetBrains.CommandLine.DupFinder.exe");
      var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")));
      info.UseShellExecute = false;
      info.RedirectStandardOutput = true;
      info.RedirectStandardError = true;
      info.WorkingDirectory = directory;
      // a home and settings folder of this run only
      var home = System.IO.Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
      info.EnvironmentVariables["HOME"] = home;
      info.EnvironmentVariables["XDG_CONFIG_HOME"] = home;
      var text = new StringBuilder();
      using (var process = new Process { StartInfo = info })
      {
        process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (text) text.AppendLine(e.Data); };
        process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (text) text.AppendLine(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        if (!process.WaitForExit(120000))
          process.Kill();
        process.WaitForExit();
        output = text.ToString();
        System.IO.Directory.Delete(home, true);
        return process.ExitCode;
      }
    }

    private static string FindRoot()
    {
      var directory = Path.GetDirectoryName(new Uri(typeof(DupFinderRun).Assembly.CodeBase).LocalPath);
      while (directory != null && !File.Exists(Path.Combine(directory, "Program.sln")))
        directory = Path.GetDirectoryName(directory);
      return directory;
    }
  }
}
