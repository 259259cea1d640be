using System;
using System.Collections;
using System.IO;
using System.Text;
using JetBrains.Container;
using log4net;

namespace JetBrains.BuildServer.CommonLoggers.Impl
{
  /// <summary>
  /// Parameters the agent hands to a build step: three properties files named by environment
  /// variables (build parameters, configuration parameters, runner parameters), read once.
  /// A build parameter "env.NAME" is the environment variable NAME. The checkout and working
  /// directories are the build parameters <see cref="CHECKOUT_DIR"/> and <see cref="WORKING_DIR"/>,
  /// the current directory at construction when unset (a host such as MSBuild moves the current
  /// directory to each project's folder while building it).
  /// </summary>
  [ComponentImplementation]
  public class AgentParameters : IAgentUtil
  {
    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();

    public const string BUILD_PROPERTIES_VARIABLE = "SYNELIO_BUILD_PROPERTIES_FILE";
    public const string CONFIG_PROPERTIES_VARIABLE = "SYNELIO_CONFIGURATION_PROPERTIES_FILE";
    public const string RUNNER_PROPERTIES_VARIABLE = "SYNELIO_RUNNER_PROPERTIES_FILE";
    public const string CHECKOUT_DIR = "synelio.build.checkoutDir";
    public const string WORKING_DIR = "synelio.build.workingDir";

    private readonly IDictionary myBuild;
    private readonly IDictionary myConfig;
    private readonly IDictionary myRunner;
    private readonly string myCurrentDirectory = Environment.CurrentDirectory;

    public AgentParameters()
    {
      myBuild = Load(BUILD_PROPERTIES_VARIABLE);
      myConfig = Load(CONFIG_PROPERTIES_VARIABLE);
      myRunner = Load(RUNNER_PROPERTIES_VARIABLE);
    }

    public string GetBuildParameter(string key)
    {
      if (key.StartsWith("env."))
        return Environment.GetEnvironmentVariable(key.Substring("env.".Length));
      return (string) myBuild[key];
    }

    public string GetConfigParameter(string key)
    {
      return (string) myConfig[key];
    }

    public string GetRunnerParameter(string key)
    {
      return (string) myRunner[key];
    }

    public string CheckoutDirectory
    {
      get { return GetBuildParameter(CHECKOUT_DIR) ?? myCurrentDirectory; }
    }

    public string WorkingDirectory
    {
      get { return GetBuildParameter(WORKING_DIR) ?? myCurrentDirectory; }
    }

    private static IDictionary Load(string variable)
    {
      var file = Environment.GetEnvironmentVariable(variable);
      if (file == null || file.Length == 0)
        return new Hashtable();
      try
      {
        using (var reader = new StreamReader(file, Encoding.UTF8))
          return ParseProperties(reader);
      }
      catch (Exception e)
      {
        LOG.Warn("Failed to read " + file + " named by " + variable + ". " + e.Message, e);
        return new Hashtable();
      }
    }

    /// <summary>
    /// Properties file lines: "key=value" or "key:value" (blanks around the separator ignored);
    /// lines starting with # or ! are comments; a line ending in an odd number of backslashes
    /// continues on the next line; \t \n \r \f \uXXXX and a backslash before any other character
    /// stand for that character. A later line overrides an earlier one with the same key.
    /// </summary>
    public static IDictionary ParseProperties(TextReader reader)
    {
      var result = new Hashtable();
      string line;
      while ((line = reader.ReadLine()) != null)
      {
        var logical = line.TrimStart();
        if (logical.Length == 0 || logical[0] == '#' || logical[0] == '!')
          continue;
        while (EndsWithContinuation(logical))
        {
          var next = reader.ReadLine();
          logical = logical.Substring(0, logical.Length - 1) + (next == null ? "" : next.TrimStart());
          if (next == null) break;
        }

        int separator = -1;
        for (int i = 0; i < logical.Length; i++)
        {
          if (logical[i] == '\\') { i++; continue; }
          if (logical[i] == '=' || logical[i] == ':') { separator = i; break; }
        }
        var key = separator < 0 ? logical : logical.Substring(0, separator);
        var value = separator < 0 ? "" : logical.Substring(separator + 1);
        result[Unescape(key.Trim())] = Unescape(value.TrimStart());
      }
      return result;
    }

    private static bool EndsWithContinuation(string line)
    {
      int backslashes = 0;
      for (int i = line.Length - 1; i >= 0 && line[i] == '\\'; i--)
        backslashes++;
      return backslashes % 2 == 1;
    }

    private static string Unescape(string text)
    {
      var sb = new StringBuilder(text.Length);
      for (int i = 0; i < text.Length; i++)
      {
        char c = text[i];
        if (c != '\\' || i + 1 == text.Length)
        {
          sb.Append(c);
          continue;
        }
        c = text[++i];
        switch (c)
        {
          case 't': sb.Append('\t'); break;
          case 'n': sb.Append('\n'); break;
          case 'r': sb.Append('\r'); break;
          case 'f': sb.Append('\f'); break;
          case 'u':
            if (i + 4 < text.Length)
            {
              sb.Append((char) Convert.ToInt32(text.Substring(i + 1, 4), 16));
              i += 4;
            }
            else
              sb.Append(c);
            break;
          default: sb.Append(c); break;
        }
      }
      return sb.ToString();
    }
  }
}
