/*
 * Tests the duplicate finder command line. DupFinderRun writes two source files that share one
 * method body into a fresh directory, then runs the tool over them or starts it as a process. The
 * tests check the XML report, the exit code and the console text. Option parsing is tested
 * directly through DupFinderOptions.ParseCommandLine on a HostCommandLine. ORDERS and INVOICES
 * place the same TOTAL method at different line offsets, so fragment line ranges and cost
 * thresholds can be asserted exactly.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using JetBrains.Application;
using JetBrains.CommandLine.Common.Options;
using JetBrains.CommandLine.DupFinder;
using Xunit;
using Xunit.Abstractions;

namespace CommandLine.Tests
{
  public class DupFinderTests
  {
    /// <summary>
    /// Receives the report or console text that several tests write, so a failing run can be read
    /// in the test log.
    /// </summary>
    private readonly ITestOutputHelper myOutput;

    public DupFinderTests(ITestOutputHelper output)
    {
      myOutput = output;
    }

    // 83 compared tokens with its head.
    private const string TOTAL = @"    public int Total(int[] prices, int discount, int limit)
    {
      int sum = 0;
      int count = 0;
      foreach (var price in prices)
      {
        if (price > limit)
          sum += price - discount;
        else
          sum += price;
        count++;
      }
      if (count == 0)
        return 0;
      var average = sum / count;
      return average < limit ? sum : sum - discount;
    }
";

    private const string ORDERS = @"namespace Shop
{
  public class Orders
  {
    public string Name()
    {
      return ""orders"";
    }

" + TOTAL + @"  }
}
";

    private const string INVOICES = @"namespace Shop.Reports
{
  public class Invoices
  {
" + TOTAL + @"
    public int Count(int[] items)
    {
      return items.Length;
    }
  }
}
";

    /// <summary>
    /// Flattens each Duplicate element into "Cost: File Start-End, File Start-End", with paths made
    /// relative to the test directory and the fragments in the report's order, so one string
    /// compares a whole duplicate.
    /// </summary>
    private static string[] Fragments(XDocument report, string directory)
    {
      return report.Root.Element("Duplicates").Elements("Duplicate").Select(duplicate => (string) duplicate.Attribute("Cost") + ": " +
        string.Join(", ", duplicate.Elements("Fragment").Select(fragment =>
          DupFinderRun.Relative(directory, (string) fragment.Attribute("File")) + " " + (string) fragment.Attribute("StartLine") + "-" + (string) fragment.Attribute("EndLine")))).ToArray();
    }

    [Fact]
    public void DuplicatedMethodIsReportedAtBothPlacesWithLinesAndText()
    {
      var directory = DupFinderRun.Directory("Orders.cs", ORDERS, "Invoices.cs", INVOICES);
      // "/show-text" asks for a Text element in each fragment, checked below.
      var result = DupFinderRun.Run(directory, "/show-text", "*.cs");
      myOutput.WriteLine(File.ReadAllText(result.ReportFile));

      Assert.Equal(0, result.Code);
      // One duplicate of cost 83, the token count noted on TOTAL, found at both copies.
      Assert.Equal(new[] { "83: Invoices.cs 5-21, Orders.cs 10-26" }, Fragments(result.Report, directory));
      var texts = result.Report.Descendants("Fragment").Select(fragment => (string) fragment.Element("Text")).ToArray();
      // The report text runs from "public" to the closing brace, so it matches TOTAL without its
      // surrounding whitespace; CRLF endings are turned into LF before comparing.
      Assert.Equal(new[] { TOTAL.Trim(), TOTAL.Trim() }, texts.Select(text => text.Replace("\r\n", "\n")).ToArray());
    }

    [Fact]
    public void PatternsMatchingNoFileEndTheRunWithoutReport()
    {
      var directory = DupFinderRun.Directory("Orders.cs", ORDERS);
      // No file in the directory matches "*.vb", so the run has nothing to search.
      var result = DupFinderRun.Run(directory, "*.vb");

      Assert.Equal(1, result.Code);
      Assert.Contains("Empty input file set. Terminating", result.Errors);
      Assert.False(File.Exists(result.ReportFile));
    }

    /// <summary>
    /// Started plainly (not under the build server or a test), the start gate keeps the product from starting.
    /// </summary>
    [Fact]
    public void PlainStartIsRefusedByTheStartGate()
    {
      var directory = DupFinderRun.Directory("Orders.cs", ORDERS, "Invoices.cs", INVOICES);
      string output;
      // An output file is named, so its absence below shows that the refused start wrote nothing.
      var code = DupFinderRun.Start(directory, out output, "-o=report.xml", "*.cs");
      myOutput.WriteLine(output);

      Assert.Equal(1, code);
      Assert.Contains("Failed to start Example Duplicates Finder for .NET. Likely because of violation of the license agreement.", output);
      Assert.False(File.Exists(Path.Combine(directory, "report.xml")));
    }

    [Fact]
    public void HelpListsTheOptions()
    {
      string output;
      var code = DupFinderRun.Start(Path.GetTempPath(), out output, "/help");
      myOutput.WriteLine(output);

      Assert.Equal(0, code);
      Assert.Contains("Usage: dupFinder [OPTIONS]+ list-of-include-patterns", output);
      Assert.Contains("/discard-cost=VALUE", output);
      Assert.Contains("Size of smallest considered fragment (default: 70)", output);
      Assert.Contains("/output=VALUE, /o=VALUE", output);
    }

    [Fact]
    public void BadOptionIsReportedWithExitCodeOne()
    {
      string output;
      // The bad value alone makes the exit code 1, even though an output file and patterns are
      // given.
      var code = DupFinderRun.Start(Path.GetTempPath(), out output, "/discard-cost=many", "-o=report.xml", "*.cs");

      Assert.Equal(1, code);
      Assert.Contains("dupFinder: Option 'discard-cost' takes a number, not 'many'", output);
      Assert.Contains("Try `dupFinder /help' for more information.", output);
    }

    [Fact]
    public void OptionsAreReadFromLongShortAndDoubleDashKeysAndPatternsFromTheRest()
    {
      // Keys may start with "--", "/" or "-" and take a value after "=" or ":"; a bare flag means
      // true. "-e" and "/exclude" add to one list in order. A multi-line pattern argument is split
      // on "\n" and "\r\n", and the repeated "*.cs" is kept once.
      var options = DupFinderOptions.ParseCommandLine(new HostCommandLine(new[]
      {
        "--output=r.xml", "/discard-cost:30", "-e=a.cs", "/exclude=b.cs", "/discard-literals", "/show-text=false", "*.cs\nsrc/**/*.cs\r\n*.cs", "x.sln"
      }));

      Assert.Equal("r.xml", options.OutputFile);
      Assert.Equal(30, options.DiscardCost);
      Assert.Equal(new[] { "a.cs", "b.cs" }, options.ExcludeFiles);
      Assert.True(options.DiscardLiterals);
      Assert.False(options.ShowText);
      Assert.False(options.DiscardTypes);
      Assert.Equal(new[] { "*.cs", "src/**/*.cs", "x.sln" }, options.IncludeFiles);
    }

    [Theory]
    [InlineData("Output file is not specified", new[] { "*.cs" })]
    [InlineData("Include files are not specified", new[] { "-o=r.xml" })]
    [InlineData("Unknown option 'outptu'", new[] { "/outptu=r.xml", "*.cs" })]
    [InlineData("Option 'output' needs a value", new[] { "/output", "*.cs" })]
    [InlineData("Option 'debug' takes true or false, not 'yes'", new[] { "/debug=yes", "-o=r.xml", "*.cs" })]
    public void BadCommandLinesAreRefused(string message, string[] args)
    {
      // The rows cover a missing output, missing patterns, a misspelled key, a value-taking key
      // without a value, and a boolean key with a non-boolean value.
      var exception = Assert.Throws<OptionException>(() => DupFinderOptions.ParseCommandLine(new HostCommandLine(args)));
      Assert.Equal(message, exception.Message);
    }

    [Fact]
    public void HelpNeedsNoOutputOrPatterns()
    {
      Assert.True(DupFinderOptions.ParseCommandLine(new HostCommandLine(new[] { "-h" })).ShowHelp);
    }

    /// <summary>
    /// Include patterns and a solution (its projects' compiled files, listed and by wildcard; a listed file that is not
    /// there is left out), exclude patterns applied to both; each file once, in path order.
    /// </summary>
    [Fact]
    public void PatternsAndSolutionsGiveTheFilesSearched()
    {
      const string project = @"<Project xmlns=""http://schemas.microsoft.com/developer/msbuild/2003"">
  <ItemGroup>
    <Compile Include=""Code.cs"" />
    <Compile Include=""Gone.cs"" />
    <Compile Include=""Gen/*.cs"" />
  </ItemGroup>
</Project>";
      const string solution = @"Microsoft Visual Studio Solution File, Format Version 11.00
Project(""{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}"") = ""Lib"", ""Lib/Lib.csproj"", ""{6F1E0C3A-1B7D-4C52-9A11-2B1D4A5E7C01}""
EndProject
";
      // Lib/Other.cs is on disk but belongs to no project and sits below the top level, so nothing
      // selects it.
      var directory = DupFinderRun.Directory("App.sln", solution, "Lib/Lib.csproj", project, "Lib/Code.cs", "class Code {}", "Lib/Gen/G1.cs", "class G1 {}",
        "Lib/Gen/G2.cs", "class G2 {}", "Lib/Other.cs", "class NotInProject {}", "Other.cs", "class Other {}", "Skip.cs", "class Skip {}");
      // Traced: the solution yields Lib/Code.cs, Lib/Gen/G1.cs and Lib/Gen/G2.cs; "*.cs" yields
      // Other.cs and Skip.cs; "Lib/Code.cs" repeats one of them; the two excludes drop Skip.cs and
      // G2.cs, leaving the three files asserted below.
      var result = DupFinderRun.Run(directory, "-e=Skip.cs", "-e=**/G2.cs", "App.sln", "*.cs", "Lib/Code.cs");

      Assert.Equal(0, result.Code);
      Assert.Equal(new[] { "Lib/Code.cs", "Lib/Gen/G1.cs", "Other.cs" }, result.Files(directory));
    }

    [Theory]
    [InlineData(83, 1)]
    [InlineData(84, 0)]
    public void DuplicatesCostingLessThanTheDiscardCostAreNotReported(int discardCost, int duplicates)
    {
      var directory = DupFinderRun.Directory("Orders.cs", ORDERS, "Invoices.cs", INVOICES);
      // At 83 the duplicate of cost 83 is kept and at 84 it is dropped, so a cost equal to the
      // discard cost still counts.
      var result = DupFinderRun.Run(directory, "/discard-cost=" + discardCost, "*.cs");

      Assert.Equal(duplicates, result.Report.Descendants("Duplicate").Count());
    }

    /// <summary>
    /// A copy with other local names and literals is the same code only when the options discard them.
    /// </summary>
    [Theory]
    [InlineData(new string[0], 0)]
    [InlineData(new[] { "/discard-local-vars" }, 0)]
    [InlineData(new[] { "/discard-local-vars", "/discard-literals" }, 1)]
    public void LocalNamesAndLiteralsCountAsTheOptionsSay(string[] flags, int duplicates)
    {
      // In the Invoices copy only, renames the locals sum, count and average and turns each
      // standalone 0 into 7; the Count method keeps its name because the match is case sensitive.
      var changed = Regex.Replace(Regex.Replace(INVOICES, @"\b(sum|count|average)\b", "renamed$1"), @"\b0\b", "7");
      var directory = DupFinderRun.Directory("Orders.cs", ORDERS, "Invoices.cs", changed);
      // Without both flags the copies still differ, first by names and then by literals, so only
      // the last row finds the duplicate.
      var result = DupFinderRun.Run(directory, flags.Concat(new[] { "*.cs" }).ToArray());

      Assert.Equal(duplicates, result.Report.Descendants("Duplicate").Count());
    }
  }
}
