/*
 * Holds the duplicate-finder settings, which can be filled from the command line through
 * ParseCommandLine or from XML through the Xml attributes, and written out again by Serialize.
 * ParseCommandLine first fills the keyed options. It then takes the positional arguments as
 * include patterns. Finally it checks that an output file and at least one pattern are present,
 * unless help or version was requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using JetBrains.Application;
using JetBrains.CommandLine.Common.Options;
using JetBrains.Util;

namespace JetBrains.CommandLine.DupFinder
{
  [XmlType("DupFinderOptions")]
  public class DupFinderOptions
  {
    /// <summary>
    /// Default minimum fragment size, used both by the constructor and as the advertised default of
    /// the discard-cost option, so the two values stay equal.
    /// </summary>
    const int DISCARD_COST_DEFAULT = 70;

    /// <summary>
    /// Starts every list as an empty array instead of null, so IsEmpty checks and loops over the
    /// arrays work when no option or XML element sets them.
    /// </summary>
    public DupFinderOptions()
    {
      ExcludeFiles = EmptyArray<string>.Instance;
      ExcludeCodeRegionsByNameSubstring = EmptyArray<string>.Instance;
      ExcludeFilesByStartingCommentSubstring = EmptyArray<string>.Instance;
      IncludeFiles = EmptyArray<string>.Instance;
      DiscardCost = DISCARD_COST_DEFAULT;
    }

    [XmlElement("Debug")]
    [Option(Key = "debug", ShortKey = "d", Description = "Show debugging messages")]
    public bool Debug { get; set; }

    [XmlElement("DiscardCost")]
    [Option(Key = "discard-cost", Description = "Size of smallest considered fragment", DefaultValue = DISCARD_COST_DEFAULT)]
    public int DiscardCost { get; set; }

    [XmlElement("DiscardFieldsName")]
    [Option(Key = "discard-fields", Description = "Discard fields name", DefaultValue = false)]
    public bool DiscardFieldsName { get; set; }

    [XmlElement("DiscardLiterals")]
    [Option(Key = "discard-literals", Description = "Discard literals", DefaultValue = false)]
    public bool DiscardLiterals { get; set; }

    [XmlElement("DiscardLocalVariablesName")]
    [Option(Key = "discard-local-vars", Description = "Discard local variables name", DefaultValue = false)]
    public bool DiscardLocalVariablesName { get; set; }

    [XmlElement("DiscardTypes")]
    [Option(Key = "discard-types", Description = "Discard type names", DefaultValue = false)]
    public bool DiscardTypes { get; set; }

    [XmlElement("IdlePriority")]
    [Option(Key = "idle-priority", Description = "Set process priority to idle")]
    public bool IdlePriority { get; set; }

    [XmlArray, XmlArrayItem("Pattern")]
    [Option(Key = "exclude", ShortKey = "e", Description = "Exclude files by pattern")]
    public string[] ExcludeFiles { get; set; }

    [Option(Key = "exclude-by-comment", Description = "Exclude files by starting comment (like \"generated\")")]
    [XmlArray, XmlArrayItem("Substring")]
    public string[] ExcludeFilesByStartingCommentSubstring { get; set; }

    [Option(Key = "exclude-code-regions", Description = "Exclude code regions by region name substring (\"generated code\" excludes form designer code)")]
    [XmlArray, XmlArrayItem("Substring")]
    public string[] ExcludeCodeRegionsByNameSubstring { get; set; }

    /// <summary>
    /// Has no Option attribute, so from the command line it is filled only from the positional
    /// arguments in ParseCommandLine, while XML can still set it directly.
    /// </summary>
    [XmlArray, XmlArrayItem("Pattern")]
    public string[] IncludeFiles { get; set; }

    [XmlElement("NormalizeTypes")]
    [Option(Key = "normalize-types", Description = "Normalize type names to the last subtype", DefaultValue = false)]
    public bool NormalizeTypes { get; set; }

    [XmlElement("OutputFile")]
    [Option(Key = "output", ShortKey = "o", Description = "Write duplicates report to specified file (required)")]
    public string OutputFile { get; set; }

    [Option(Key = "show-stats", Description = "Show resources usage statistics (CPU and memory)")]
    [XmlElement("ShowStats")]
    public bool ShowStats { get; set; }

    [XmlElement("ShowText")]
    [Option(Key = "show-text", Description = "Show duplicates text in report")]
    public bool ShowText { get; set; }

    /// <summary>
    /// Help and version are run-time requests only and are kept out of the XML form; either one
    /// turns off the required-argument checks in ParseCommandLine.
    /// </summary>
    [XmlIgnore]
    [Option(Key = "help", ShortKey = "h", Description = "Show help and exit")]
    public bool ShowHelp { get; set; }

    [XmlIgnore]
    [Option(Key = "version", ShortKey = "v", Description = "Show tool version")]
    public bool ShowVersion { get; set; }

    public string Serialize()
    {
      return OptionsUtils.Serialize(this);
    }

    /// <summary>
    /// Builds options from the keyed arguments, then treats each positional argument as one or more
    /// include patterns, and throws OptionException when the output file or the pattern list is
    /// missing. For example, positional arguments "a.cs\r\nb.cs" and "a.cs" give IncludeFiles
    /// [a.cs, b.cs].
    /// </summary>
    public static DupFinderOptions ParseCommandLine(ICommandLine cmdLine)
    {
      var options = OptionsUtils.BuildOptions<DupFinderOptions>(cmdLine);
      if (!options.ShowHelp && !options.ShowVersion)
      {
        var patterns = cmdLine.NonKeyedParameters;
        // Positional patterns replace any existing IncludeFiles value. One argument may hold
        // several patterns separated by line breaks, and Distinct drops repeats across arguments.
        if (!patterns.IsEmpty())
          options.IncludeFiles = patterns.SelectMany(SplitStringToLines).Distinct().ToArray();

        if (string.IsNullOrEmpty(options.OutputFile))
          throw new OptionException("Output file is not specified", "output");

        // Checked after the positional patterns are merged in, so with no positional arguments
        // this fails whenever IncludeFiles is still the constructor's empty array.
        if (options.IncludeFiles.IsEmpty())
          throw new OptionException("Include files are not specified", "include");
      }
      return options;
    }

    /// <summary>
    /// Splits on both CR and LF and drops empty pieces, so a Windows line end, which leaves an
    /// empty piece between CR and LF, adds no blank pattern.
    /// </summary>
    static IEnumerable<string> SplitStringToLines(string text)
    {
      return text.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
    }
  }
}
