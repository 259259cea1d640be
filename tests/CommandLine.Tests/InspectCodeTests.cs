using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Env;
using JetBrains.CommandLine.Common;
using JetBrains.CommandLine.Common.Options;
using JetBrains.CommandLine.InspectCode;
using JetBrains.CommandLine.InspectCode.Settings;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;
using Xunit;
using Xunit.Abstractions;

namespace CommandLine.Tests
{
  /// <summary>
  /// inspectCode on a solution written for the tests: Core (Text.cs with a repeated using, a TODO comment, an empty catch
  /// and a type nobody uses; Broken.cs with an unclosed brace; the generated Text.Designer.cs) and App (Program.cs, whose
  /// Main uses Core's Text).
  /// </summary>
  public class InspectCodeTests
  {
    private const string SLN = @"Microsoft Visual Studio Solution File, Format Version 11.00
# Visual Studio 2010
Project(""{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}"") = ""Core"", ""Core/Core.csproj"", ""{3C2B7A10-5E4D-4F61-8A21-7D0B9E6C1A01}""
EndProject
Project(""{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}"") = ""App"", ""App/App.csproj"", ""{3C2B7A10-5E4D-4F61-8A21-7D0B9E6C1A02}""
EndProject
Global
	GlobalSection(SolutionConfigurationPlatforms) = preSolution
		Debug|Any CPU = Debug|Any CPU
	EndGlobalSection
EndGlobal
";

    private const string CSPROJ = @"<?xml version=""1.0"" encoding=""utf-8""?>
<Project ToolsVersion=""4.0"" DefaultTargets=""Build"" xmlns=""http://schemas.microsoft.com/developer/msbuild/2003"">
  <PropertyGroup>
    <ProjectGuid>{0}</ProjectGuid>
    <OutputType>Library</OutputType>
    <AssemblyName>{1}</AssemblyName>
  </PropertyGroup>
  <ItemGroup>
{2}  </ItemGroup>
  <Import Project=""$(MSBuildToolsPath)\Microsoft.CSharp.targets"" />
</Project>
";

    private const string TEXT = @"using System;
using System.Text;
using System;

namespace Core
{
  public class Text
  {
    public static string Join(string a, string b)
    {
      // TODO: handle null parts
      try
      {
        return a + b;
      }
      catch (Exception)
      {
      }
      return ""catch (Exception) { } // TODO in a string is text"";
    }
  }

  public class Orphan
  {
  }
}
";

    private const string BROKEN = @"namespace Core
{
  public class Broken
  {
    public void Run()
    {
    }
}
";

    private const string DESIGNER = @"namespace Core
{
  // TODO: generated code is not inspected
  internal class Generated
  {
  }
}
";

    private const string PROGRAM = @"namespace App
{
  public static class Program
  {
    public static int Main(string[] args)
    {
      /* Core's Text joins the parts */
      string joined = Core.Text.Join(""a"", ""b"");
      return joined.Length;
    }
  }
}
";

    private static readonly string[] ourFileIssues =
    {
      "Core/Text.cs:3 RedundantUsingDirective", "Core/Text.cs:11 TodoComment", "Core/Text.cs:16 EmptyCatchClause",
    };

    private static readonly string[] ourSolutionIssues =
    {
      "Core/Broken.cs:2 UnbalancedBraces", "Core/Broken.cs:3 UnusedType.Global", "Core/Text.cs:23 UnusedType.Global",
    };

    private readonly ITestOutputHelper myOutput;

    public InspectCodeTests(ITestOutputHelper output)
    {
      myOutput = output;
    }

    private sealed class Result
    {
      public int Code;
      public string Output;
      public string ReportFile;

      public XDocument Report
      {
        get { return XDocument.Load(ReportFile); }
      }

      /// <summary>
      /// The reported issues as "Project/File:Line TypeId", in the report's order.
      /// </summary>
      public string[] Issues
      {
        get
        {
          return Report.Root.Element("Issues").Elements("Project")
            .SelectMany(project => project.Elements("Issue").Select(issue => string.Format("{0}/{1}:{2} {3}", project.Attribute("Name").Value,
              issue.Attribute("File").Value, issue.Attribute("Line").Value, issue.Attribute("TypeId").Value)))
            .ToArray();
        }
      }
    }

    /// <summary>
    /// A fresh directory with the test solution Inspect.sln.
    /// </summary>
    private static string WriteSolution()
    {
      var directory = Path.Combine(Path.GetTempPath(), "inspectCodeTests-" + Guid.NewGuid().ToString("N"));
      Write(directory, "Inspect.sln", SLN);
      Write(directory, "Core/Core.csproj", string.Format(CSPROJ, "{3C2B7A10-5E4D-4F61-8A21-7D0B9E6C1A01}", "Core",
        "    <Compile Include=\"Text.cs\" />\n    <Compile Include=\"Broken.cs\" />\n    <Compile Include=\"Text.Designer.cs\" />\n"));
      Write(directory, "Core/Text.cs", TEXT);
      Write(directory, "Core/Broken.cs", BROKEN);
      Write(directory, "Core/Text.Designer.cs", DESIGNER);
      Write(directory, "App/App.csproj", string.Format(CSPROJ, "{3C2B7A10-5E4D-4F61-8A21-7D0B9E6C1A02}", "App",
        "    <Compile Include=\"Program.cs\" />\n"));
      Write(directory, "App/Program.cs", PROGRAM);
      return directory;
    }

    private static void Write(string directory, string name, string text)
    {
      var file = Path.Combine(directory, name);
      Directory.CreateDirectory(Path.GetDirectoryName(file));
      File.WriteAllText(file, text);
    }

    /// <summary>
    /// Behind the start gate (a test runs it), in this process, as the program runs: the host's environment started with
    /// the command line and its options, the product's InspectCode run (it opens the solution and runs the solution's
    /// InspectCodeRunner). The report goes to report.xml in the directory; the solution is named relative to it (on this
    /// system a leading '/' makes an argument an option).
    /// </summary>
    private static Result Inspect(string directory, params string[] args)
    {
      var result = new Result {ReportFile = Path.Combine(directory, "report.xml")};
      var cmdline = new HostCommandLine(new[] {"/output=" + result.ReportFile}.Concat(args).ToArray());
      var settings = InspectCodeSettingsData.ParseCommandLine(cmdline);

      var output = new StringWriter();
      var oldOut = Console.Out;
      var oldErrors = Console.Error;
      var oldDirectory = Environment.CurrentDirectory;
      var definition = Lifetimes.Define(EternalLifetime.Instance, "InspectCodeTests");
      try
      {
        Console.SetOut(output);
        Console.SetError(output);
        Environment.CurrentDirectory = directory;
        InspectCodeHost host = null;
        ReentrancyGuard.Current.Execute("InitHost", () => host = new InspectCodeHost(definition.Lifetime, ConfiguraionUtils.GetConfigurationName(), cmdline, settings));
        var container = host.Environment.Container.GetComponent<RunningProducts>().ProductContainersComposed.Single().Value;
        // As the program, outside the reentrancy guard: InspectCode runs its own guarded steps.
        result.Code = container.GetComponent<InspectCode>().Run();
      }
      finally
      {
        ReentrancyGuard.Current.Execute("Shutdown", definition.Terminate);
        Environment.CurrentDirectory = oldDirectory;
        Console.SetOut(oldOut);
        Console.SetError(oldErrors);
      }
      result.Output = output.ToString();
      return result;
    }

    /// <summary>
    /// Starts bin/JetBrains.CommandLine.InspectCode.exe under Mono in the given directory; output and errors together.
    /// </summary>
    private static int Start(string directory, out string output, params string[] args)
    {
      var root = Path.GetDirectoryName(new Uri(typeof(InspectCodeTests).Assembly.CodeBase).LocalPath);
      while (root != null && !File.Exists(Path.Combine(root, "Program.sln")))
        root = Path.GetDirectoryName(root);
      var info = new ProcessStartInfo("mono", "\"" + Path.Combine(root, "bin", "JetBrains.CommandLine.InspectCode.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")));
      info.UseShellExecute = false;
      info.RedirectStandardOutput = true;
      info.RedirectStandardError = true;
      info.WorkingDirectory = directory;
      // a home and settings folder of this run only
      var home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
      info.EnvironmentVariables["HOME"] = home;
      info.EnvironmentVariables["XDG_CONFIG_HOME"] = home;
      var text = new StringBuilder();
      using (var process = new Process {StartInfo = info})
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
        Directory.Delete(home, true);
        return process.ExitCode;
      }
    }

    /// <summary>
    /// The whole solution inspected with solution-wide analysis: each file's own issues and those that need the solution
    /// (the unclosed brace, the types no file uses); nothing from the generated file or from text inside literals and
    /// comments.
    /// </summary>
    [Fact]
    public void InspectsTheSolutionAndReportsTheIssuesFoundInItsFiles()
    {
      var result = Inspect(WriteSolution(), "Inspect.sln");
      myOutput.WriteLine(result.Output);

      Assert.Equal(0, result.Code);
      Assert.Equal(ourFileIssues.Concat(ourSolutionIssues).OrderBy(issue => issue), result.Issues.OrderBy(issue => issue));
      var scope = result.Report.Root.Element("Information").Element("InspectionScope").Elements("Element").Single();
      Assert.Equal("Solution", scope.Attribute("Kind").Value);
      Assert.Equal("Inspect", scope.Value);
    }

    [Fact]
    public void WithoutSolutionWideAnalysisOnlyEachFilesOwnIssuesAreReported()
    {
      var result = Inspect(WriteSolution(), "/no-swea", "Inspect.sln");

      Assert.Equal(0, result.Code);
      Assert.Equal(ourFileIssues.OrderBy(issue => issue), result.Issues.OrderBy(issue => issue));
    }

    /// <summary>
    /// A settings profile given with /profile is only read: the analysis scope the run sets (file scope, with /no-swea)
    /// neither goes into it nor takes the profile's own scope out of the file.
    /// </summary>
    [Fact]
    public void TheCustomSettingsProfileIsLeftAsItWas()
    {
      const string PROFILE = "<wpf:ResourceDictionary xml:space=\"preserve\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" "
        + "xmlns:s=\"clr-namespace:System;assembly=mscorlib\" xmlns:ss=\"urn:shemas-jetbrains-com:settings-storage-xaml\" "
        + "xmlns:wpf=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">\n"
        + "\t<s:String x:Key=\"/Default/Environment/Highlighting/AnalysisEnabled/@EntryValue\">SOLUTION</s:String>\n</wpf:ResourceDictionary>";
      var directory = WriteSolution();
      Write(directory, "Custom.DotSettings", PROFILE);
      var result = Inspect(directory, "/no-swea", "/profile=Custom.DotSettings", "Inspect.sln");
      myOutput.WriteLine(result.Output);

      Assert.Equal(0, result.Code);
      Assert.Contains("Custom settings layer is mounted", result.Output);
      Assert.Equal(ourFileIssues.OrderBy(issue => issue), result.Issues.OrderBy(issue => issue));
      Assert.Equal(PROFILE, File.ReadAllText(Path.Combine(directory, "Custom.DotSettings")));
    }

    /// <summary>
    /// A project wildcard matches anywhere in a project's name ("p*" matches App): only the projects it matches are
    /// inspected.
    /// </summary>
    [Fact]
    public void ProjectWildcardNarrowsTheScopeToTheProjectsItMatches()
    {
      var result = Inspect(WriteSolution(), "/project=p*", "Inspect.sln");
      myOutput.WriteLine(result.Output);

      Assert.Equal(0, result.Code);
      var scope = result.Report.Root.Element("Information").Element("InspectionScope").Elements("Element").Single();
      Assert.Equal("Project", scope.Attribute("Kind").Value);
      Assert.Equal("App", scope.Value);
      Assert.Empty(result.Issues);
    }

    /// <summary>
    /// A project named exactly that the solution lacks is only warned about; with nothing else in scope the run fails.
    /// </summary>
    [Fact]
    public void UnknownProjectLeavesNothingToInspect()
    {
      var result = Inspect(WriteSolution(), "/project=Web", "Inspect.sln");

      Assert.Equal(1, result.Code);
      Assert.Contains("Can't find project by name Web", result.Output);
      Assert.Contains("No items to inspect were found.", result.Output);
      Assert.False(File.Exists(result.ReportFile));
    }

    [Fact]
    public void MissingSolutionFileFailsTheRunBeforeAnySolutionOpens()
    {
      var directory = WriteSolution();
      var result = Inspect(directory, "Other.sln");

      Assert.Equal(1, result.Code);
      Assert.Contains("Can't find target solution file on path " + Path.Combine(directory, "Other.sln"), result.Output);
      Assert.DoesNotContain("Opening solution", result.Output);
    }

    [Theory]
    [InlineData("Solution file is not specified", new[] {"/o=report.xml"})]
    [InlineData("Specify only one solution file", new[] {"/o=report.xml", "A.sln", "B.sln"})]
    [InlineData("Output file is not specified", new[] {"A.sln"})]
    public void CommandLinesWithoutOneSolutionOrAnOutputAreRefused(string message, string[] args)
    {
      var exception = Assert.Throws<OptionException>(() => InspectCodeSettingsData.ParseCommandLine(new HostCommandLine(args)));
      Assert.Equal(message, exception.Message);
    }

    [Fact]
    public void HelpVersionAndDumpsNeedNoOutput()
    {
      Assert.True(InspectCodeSettingsData.ParseCommandLine(new HostCommandLine(new[] {"/help"})).ShowHelp);
      Assert.True(InspectCodeSettingsData.ParseCommandLine(new HostCommandLine(new[] {"-v"})).ShowVersion);
      var dump = InspectCodeSettingsData.ParseCommandLine(new HostCommandLine(new[] {"/dpm", "A.sln"}));
      Assert.True(dump.DumpProjectModel);
      Assert.Equal("A.sln", dump.SolutionFile);
    }

    /// <summary>
    /// Started plainly (not under the build server or a test), the start gate keeps the product from starting.
    /// </summary>
    [Fact]
    public void PlainStartIsRefusedByTheStartGate()
    {
      var directory = WriteSolution();
      string output;
      var code = Start(directory, out output, "/o=report.xml", "Inspect.sln");
      myOutput.WriteLine(output);

      Assert.Equal(1, code);
      Assert.Contains("Failed to start JetBrains InspectCode for .NET. Likely because of violation of the license agreement.", output);
      Assert.False(File.Exists(Path.Combine(directory, "report.xml")));
    }

    [Fact]
    public void HelpListsTheOptions()
    {
      string output;
      var code = Start(Path.GetTempPath(), out output, "/help");

      Assert.Equal(0, code);
      Assert.Contains("Usage: InspectCode [options] SolutionFile", output);
      Assert.Contains("/output=VALUE, /o=VALUE", output);
      Assert.Contains("/no-swea", output);
    }

    [Fact]
    public void BadOptionIsReportedWithExitCodeOne()
    {
      string output;
      var code = Start(Path.GetTempPath(), out output, "/swea", "Inspect.sln");

      Assert.Equal(1, code);
      Assert.Contains("InspectCode: Unknown option 'swea'", output);
      Assert.Contains("Try `InspectCode /help' for more information.", output);
    }
  }
}
