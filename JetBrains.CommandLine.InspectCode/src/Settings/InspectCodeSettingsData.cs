/*
 * Holds the options parsed from the command line. Option attributes map switches to properties,
 * and XmlSerializer attributes name the serialized elements. ParseCommandLine fills the
 * properties, takes the solution file from the single positional argument, and enforces the values
 * each mode requires.
 */
using System.Xml;
using System.Xml.Serialization;
using JetBrains.CommandLine.Common;
using JetBrains.CommandLine.Common.Options;
using JetBrains.Application;
using JetBrains.Util;
using System.Linq;
namespace JetBrains.CommandLine.InspectCode.Settings
{
  [XmlType("InspectCodeOptions")]
  public class InspectCodeSettingsData
  {
    /// <summary>
    /// Carries no Option attribute; ParseCommandLine sets it from the positional argument.
    /// </summary>
    [XmlElement("SolutionFile")]
    public string SolutionFile { get; set; }

    [Option(Key = "output", ShortKey = "o", Description = "Write inspections report to specified file (required)")]
    [XmlElement("OutputFile")]
    public string OutputFile { get; set; }

    [XmlElement("NoSolutionWideAnalysis")]
    [Option(Key = "no-swea", Description = "Disable solution-wide analysis", DefaultValue = false)]
    public bool NoSolutionWideAnalysis { get; set; }

    [XmlArray]
    [XmlArrayItem("IncludedProjects")]
    [Option(Key = "project", Description = "Analyze only projects selected by provided wildcards (default: analyze all solution)")]
    public string[] IncludedProjects { get; set; }

    [XmlElement("CustomSettingsProfile")]
    [Option(Key = "profile", ShortKey = "p", Description = "Path to the file to use custom settings from (default: Use R#'s solution shared settings if exists)")]
    public string CustomSettingsProfile { get; set; }

    [Option(Key = "no-buildin-settings", Description = "Supress solution shared settings profile usage", DefaultValue = false)]
    [XmlElement("SupressBuildInSettings")]
    public bool SupressBuildInSettings { get; set; }

    [Option(Key = "debug", ShortKey = "d", Description = "Show debugging messages", DefaultValue = false)]
    [XmlElement("Debug")]
    public bool Debug { get; set; }

    /// <summary>
    /// The mode switches from here on are XmlIgnore, so they are left out of the serialized
    /// options.
    /// </summary>
    [Option(Key = "help", ShortKey = "h", Description = "Show help and exit")]
    [XmlIgnore]
    public bool ShowHelp { get; set; }

    [XmlIgnore]
    [Option(Key = "version", ShortKey = "v", Description = "Show tool version and exit")]
    public bool ShowVersion { get; set; }



    [XmlIgnore, Option(Key = "dumpPlatforms", ShortKey = "dpl", Description = "Dump platforms description to file and exit")]
    public bool DumpPlatforms { get; set; }

    [Option(Key = "dumpProject", ShortKey = "dpm", Description = "Dump project model description to file and exit")]
    [XmlIgnore]
    public bool DumpProjectModel { get; set; }


    public InspectCodeSettingsData()
    {
      // Starts as an empty array, so readers need no null check when no project filter is given.
      IncludedProjects = EmptyArray<string>.Instance;
    }

    public string Serialize()
    {
      return OptionsUtils.Serialize(this);
    }

    public static InspectCodeSettingsData ParseCommandLine(ICommandLine cmd)
    {
      var data = OptionsUtils.BuildOptions<InspectCodeSettingsData>(cmd);

      // These modes exit before a solution file is needed, so the positional-argument checks are
      // skipped.
      if (data.ShowHelp || data.ShowVersion || data.DumpPlatforms)
        return data;


      var keylessParams = cmd.NonKeyedParameters;
      // Exactly one positional argument becomes the solution file, and two or more throw. With
      // none, the property keeps whatever BuildOptions left in it.
      if (keylessParams.CountIs(1))
        data.SolutionFile = keylessParams.Single();
      else if (keylessParams.HasMoreThan(1))
        throw new OptionException("Specify only one solution file");


      if (data.SolutionFile.IsEmpty())
        throw new OptionException("Solution file is not specified", "solution");
      // Dumping the project model needs a solution but no output file, so it returns before the
      // output check.
      if (data.DumpProjectModel)
        return data;
      if (data.OutputFile.IsEmpty())
        throw new OptionException("Output file is not specified", "output");

      return data;
    }
  }
}
