/*
 * Parses command-line switches for the "mstest" plugin into MSTestRunParameters and saves them as
 * a plugin argument. Parse checks the plugin name, then requires both /mstestlocation and
 * /testcontainer to carry values; otherwise it returns null. Each value is the text after the
 * first colon of the first argument that starts with the switch name.
 */
using System;
using System.Text;
using JetBrains.Annotations;
using JetBrains.BuildServer.NAntLoggers.CommandLine;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon.Arguments;

namespace JetBrains.SyneLio.MSTestSupport
{
  [ComponentImplementation]
  public class MSTestArgumentsParser : IPluginCommandLineParser
  {
    private readonly MSTestPluginType myPluginType;

    public MSTestArgumentsParser(MSTestPluginType pluginType)
    {
      myPluginType = pluginType;
    }

    #region Implementation of IRunnerArgumentsParser

    public bool Available(string plugin)
    {
      // Case-insensitive, so "MSTest" and "mstest" both match. A null plugin throws
      // NullReferenceException.
      return plugin.ToLower() == "mstest";
    }

    public IPluginArgument Parse(string plugin, string[] args)
    {
      if (!Available(plugin))
        throw new MSTestException("Argument plugin '{0}' is invalid. Should be '{1}'", plugin, "mstest");

      if (!Matches(args))
        return null;

      var mstestArgs = new MSTestRunParameters();

      mstestArgs.MSTestLocation = GetArgumentValue(args, MSTEST_LOCATION);
      mstestArgs.AssemblyLocation = GetArgumentValue(args, TEST_CONTAINER);
      // A missing /runconfig becomes an empty string. The two values above are non-null here
      // because Matches passed.
      mstestArgs.RunConfigurationFilename = GetArgumentValue(args, RUN_CONFIG) ?? string.Empty;
      // Presence of "/isolated" alone sets isolation, with or without a value after a colon.
      mstestArgs.IsolateRun = Array.Exists(args, value => value.StartsWith(ISOLATED));

      return myPluginType.Save(mstestArgs);
    }

    #region Implementation of IPluginCommandLineParser

    public string PluginCaption
    {
      get { return "mstest"; }
    }

    public string Usage
    {
      get
      {
        StringBuilder builder = new StringBuilder();
        builder.AppendFormat("  {0}:[ directory name ] {1}:[ file name ] [{2}] {3}:[ file name ]", MSTEST_LOCATION,
                             TEST_CONTAINER, ISOLATED, RUN_CONFIG);
        builder.AppendLine();
        return builder.ToString();
      }
    }

    #endregion

    #endregion

    /// <summary>
    /// An empty array fails at once. A switch with no colon, such as a bare "/mstestlocation",
    /// counts as absent.
    /// </summary>
    private static bool Matches(string[] args)
    {
      return args.Length != 0
             && GetArgumentValue(args, MSTEST_LOCATION) != null
             && GetArgumentValue(args, TEST_CONTAINER) != null;
    }

    /// <summary>
    /// Matches by prefix and returns the first hit, so later repeats are ignored. Only the first
    /// colon splits, so "/testcontainer:C:\t\a.dll" gives "C:\t\a.dll". An argument without a colon
    /// is skipped. "/runconfig:" returns "" rather than null.
    /// </summary>
    [CanBeNull]
    private static string GetArgumentValue(string[] args, string arg)
    {
      foreach (string value in args)
      {
        if (value.StartsWith(arg) && value.Contains(":"))
          return value.Substring(value.IndexOf(':') + 1);
      }
      return null;
    }

    private const string MSTEST_LOCATION = "/mstestlocation";
    private const string TEST_CONTAINER = "/testcontainer";
    private const string ISOLATED = "/isolated";
    private const string RUN_CONFIG = "/runconfig";
  }
}
