/*
 * Turns this plug-in's positional command line into NUnitArguments with exactly one test group and
 * stores it through the plug-in type. Options are recognised by prefix. Everything else becomes an
 * assembly path, in the order given.
 */
using System;
using System.Collections;
using System.Text;
using JetBrains.BuildServer.NAntLoggers.CommandLine;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.NUnitCommon.NUnit;

namespace JetBrains.SyneLio.NUnitLauncher
{
  /// <summary>
  /// Positional arguments of this plug-in: test assembly files and the options below; any other
  /// argument is taken as an assembly file, so absolute paths starting with '/' stay files.
  /// </summary>
  [ComponentImplementation]
  public class NUnitArgumentsParser : IPluginCommandLineParser
  {
    /// <summary>
    /// Prefixes are matched case-sensitively. When an option is given twice, the later one replaces
    /// the earlier.
    /// </summary>
    private const string INCLUDE = "/category-include:";
    private const string EXCLUDE = "/category-exclude:";
    private const string ADDIN = "/addin:";
    private const string PROCESS_PER_ASSEMBLY = "/run-process-per-assembly";

    private readonly NUnitPluginType myPluginType;

    public NUnitArgumentsParser(NUnitPluginType pluginType)
    {
      myPluginType = pluginType;
    }

    public bool Available(string plugin)
    {
      // The plug-in name is matched ignoring case, so "nunit" and "NUnit" are the same.
      return myPluginType.PluginName.Equals(plugin, StringComparison.OrdinalIgnoreCase);
    }

    public IPluginArgument Parse(string plugin, string[] args)
    {
      // Returns null for another plug-in's arguments, so a caller can try several parsers.
      if (!Available(plugin)) return null;
      var assemblies = new ArrayList();
      var test = new NUnitTestArguments();
      var nunit = new NUnitArguments();
      foreach (string arg in args)
      {
        // For example, "/category-include:A;B" sets IncludeCategories to {A, B}.
        if (arg.StartsWith(INCLUDE))
          test.IncludeCategories = Split(arg.Substring(INCLUDE.Length));
        else if (arg.StartsWith(EXCLUDE))
          test.ExcludeCategories = Split(arg.Substring(EXCLUDE.Length));
        else if (arg.StartsWith(ADDIN))
          nunit.Addins = Split(arg.Substring(ADDIN.Length));
        else if (arg == PROCESS_PER_ASSEMBLY)
          nunit.RunProcessPerAssembly = true;
        else
          assemblies.Add(arg);
      }
      test.TestAssemblies = (string[]) assemblies.ToArray(typeof (string));
      // All assemblies go into this single group, sharing one set of categories.
      nunit.Tests = new[] {test};
      return myPluginType.Save(nunit);
    }

    /// <summary>
    /// "A;B,C" gives A, B, C; empty parts are dropped.
    /// </summary>
    private static string[] Split(string list)
    {
      // For example, "A;,B" gives {A, B}, and an empty list gives an empty array.
      return list.Split(new[] {';', ','}, StringSplitOptions.RemoveEmptyEntries);
    }

    public string PluginCaption
    {
      get { return myPluginType.PluginName; }
    }

    public string Usage
    {
      get
      {
        var sb = new StringBuilder();
        // Doubled braces are literal braces in AppendFormat, so this prints "{ assembly...}"
        // around the filled-in option prefixes.
        sb.AppendFormat("  assembly{{ assembly...}} [{0}cat{{;cat...}}] [{1}cat{{;cat...}}] [{2}file{{;file...}}] [{3}]",
                        INCLUDE, EXCLUDE, ADDIN, PROCESS_PER_ASSEMBLY);
        sb.Append(Environment.NewLine);
        return sb.ToString();
      }
    }
  }
}
