using System;
using System.IO;
using System.Linq;

namespace JetBrains.CommandLine.Common
{
  /// <summary>
  /// Where a command-line tool runs, and the environment configuration it starts in.
  /// </summary>
  public static class ConfiguraionUtils
  {
    /// <summary>
    /// The environment variable through which the build agent hands a build step its build parameters file.
    /// </summary>
    public const string BUILD_PROPERTIES_VARIABLE = "SYNELIO_BUILD_PROPERTIES_FILE";

    /// <summary>
    /// The environment configuration of the tools: a name starting with "CommandLine" makes the platform compose the
    /// components made for command-line programs.
    /// </summary>
    public const string CONFIGURATION_NAME = "CommandLine";

    /// <summary>
    /// Test frameworks whose presence in the process means that the tool runs inside a test.
    /// </summary>
    private static readonly string[] ourTestFrameworkAssemblies = { "nunit.framework", "xunit.core", "Microsoft.VisualStudio.QualityTools.UnitTestFramework" };

    /// <summary>
    /// True when the tool runs as a build step of the build server: the agent names the step's build parameters file in
    /// SYNELIO_BUILD_PROPERTIES_FILE, and the file is there.
    /// </summary>
    public static bool IsRunningUnderSyneLio
    {
      get
      {
        var file = Environment.GetEnvironmentVariable(BUILD_PROPERTIES_VARIABLE);
        return !string.IsNullOrEmpty(file) && File.Exists(file);
      }
    }

    /// <summary>
    /// True when the tool runs inside a functional test: a test framework is loaded into this process.
    /// </summary>
    public static bool IsRunningUnderFuncTest
    {
      get
      {
        return AppDomain.CurrentDomain.GetAssemblies()
          .Any(assembly => ourTestFrameworkAssemblies.Contains(assembly.GetName().Name, StringComparer.OrdinalIgnoreCase));
      }
    }

    public static string GetConfigurationName()
    {
      return CONFIGURATION_NAME;
    }
  }
}
