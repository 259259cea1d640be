/*
 * Implements the runner provider on top of the NUnit core. Before a run, include and exclude
 * categories are turned into a filter, and an ordering strategy can be combined with it. Trace and
 * logging settings are read from agent configuration parameters. Addins are collected from the
 * arguments, plus an extension placed next to this assembly, and resolved to full paths. A
 * RemoteAddinsLoader created inside the tests domain then registers them and reports errors back
 * as strings. Results from several runs can be merged under one proxy result.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using JetBrains.Annotations;
using JetBrains.BuildServer.CommonLoggers;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon.NUnit;
using JetBrains.SyneLio.Utils;
using log4net;
using NUnit.Core;
using NUnit.Core.Filters;
using NUnit.Core.Extensibility;
using NUnit.Util;
using AssemblyHelper = JetBrains.SyneLio.Utils.AssemblyHelper;
using AssemblyResolver = JetBrains.SyneLio.Utils.AssemblyResolver;

namespace JetBrains.SyneLio.NUnitLauncher
{
  [ComponentImplementation]
  public class NUnitRunner : INUnitRunnerProvider
  {
    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();
    /// <summary>
    /// Supplies the addin paths loaded into the tests domain by SetUpDomain.
    /// </summary>
    private readonly NUnitArguments myNUnitArguments;
    /// <summary>
    /// Source of the configuration parameters read in Run.
    /// </summary>
    private readonly IAgentUtil myAgent;

    public NUnitRunner(IAgentUtil agent, NUnitArguments nunit)
    {
      myNUnitArguments = nunit;
      myAgent = agent;
    }

    /// <summary>
    /// Returns null when there are no categories, or when every entry is empty or yields an empty
    /// filter. A single usable filter is returned directly, and several are wrapped in an OrFilter.
    /// Example: ["A", "", " B "] gives OrFilter(A, B), while [""] gives null.
    /// </summary>
    private static ITestFilter CreateFilter(string[] categories)
    {
      bool hasCategories = categories != null && categories.Length > 0;
      if (!hasCategories)
      {
        return null;
      }

      OrFilter categoryFilter = new OrFilter();
      foreach (string category in categories)
      {
        if(StringUtil.IsNullOrEmpty(category))
          continue;
        TestFilter innerFilter = new CategoryExpression(category.Trim()).Filter;
        if (innerFilter == null || innerFilter.IsEmpty)
          continue;
        categoryFilter.Add(innerFilter);
      }
      // BugFix: NUnit needs at least one TestFilter to return tests, an empty OrFilter will simply filter out all tests
      return categoryFilter.Filters.Length == 0 ? null : (categoryFilter.Filters.Length == 1 ? categoryFilter.Filters[0] : categoryFilter);
    }

    /// <summary>
    /// The package is named after the file name and holds one assembly path, resolved against the
    /// current directory. A failed load throws WarningException.
    /// </summary>
    public void LoadTest(string testAssembly, string testName, TestRunner runner)
    {
      var package = new TestPackage(Path.GetFileName(testAssembly), new[] { Path.GetFullPath(testAssembly) });
      if (!runner.Load(package))
        throw new WarningException("Failed to load test assembly " + testAssembly);
    }

    public TestResult Run(TestRunner runner, EventListener logger, NUnitTestArguments args, ITestOrderingStrategy info)
    {
      // Category and explicit-attribute filtering is built first, and the strategy filter is then
      // ANDed onto it.
      var filter = SetUpFilter(args);
      // Only an NUnitEventListener is told to skip the first suite; other listeners are passed
      // through unchanged.
      var eventListener = logger as NUnitEventListener;
      if (eventListener != null)
	      eventListener.SetSkipFirstSuite(); 

      // A null or empty strategy leaves the category filter as it is; otherwise a test must
      // satisfy both filters.
      if (info != null && !info.IsEmpty)
      {
        var testStrategyFilter = new StrategyFilter(info);
        filter = new AndFilter(testStrategyFilter, filter);
      }

      // Trace defaults to off and the logging threshold defaults to Warn when the parameters are
      // absent.
      var trace = ParseOption("synelio.dotNet.nunit.trace", false);
      var threshold = ParseLoggingThreshold("synelio.dotNet.nunit.loggingThreshold", LoggingThreshold.Warn);

      return runner.Run(logger, filter, trace, threshold);
    }

    /// <summary>
    /// A missing parameter yields the default. Any present value other than "true" (after trimming,
    /// ignoring case) yields false, even when the default is true.
    /// </summary>
    private bool ParseOption(string name, bool defaultValue)
    {
      var parameter = myAgent.GetConfigParameter(name);
      if (parameter == null) return defaultValue;
      parameter = parameter.Trim();
      return parameter.ToLower() == "true";
    }

    /// <summary>
    /// Compares the trimmed value against each enum name ignoring case, so " warn " selects Warn.
    /// An unknown name falls back to the default.
    /// </summary>
    private LoggingThreshold ParseLoggingThreshold(string name, LoggingThreshold defaultValue)
    {
      var parameter = myAgent.GetConfigParameter(name);
      if (parameter == null) return defaultValue;
      parameter = parameter.Trim().ToLower();
      foreach (LoggingThreshold threshold in Enum.GetValues(typeof (LoggingThreshold)))
        if (string.Equals(Enum.GetName(typeof (LoggingThreshold), threshold), parameter, StringComparison.OrdinalIgnoreCase))
          return threshold;
      return defaultValue;
    }

    /// <summary>
    /// Zero or one result, or a null first result, is returned unchanged. Otherwise a new result is
    /// built around the first result's test, taken as TestInfo. Each run's child results are added
    /// to it, and a run that is null or has no children is added itself. Example: three runs with
    /// two children each give one result with six children.
    /// </summary>
    public TestResult[] MergeResults(TestResult[] results)
    {
      if (results.Length <= 1) return results;
      TestResult result = results[0];
      if (result == null) return results;
      // creating proxy result for test to avoid loading NUnit assembly in main domain
      var testInfo = result.Test as TestInfo;
      var mergedResult = new TestResult(testInfo);
      foreach (var runResult in results)
      {
        if (runResult != null && runResult.Results != null)
          foreach (TestResult testResult in runResult.Results)
            mergedResult.AddResult(testResult);
        else
          mergedResult.AddResult(runResult);
      }
      return new[] {mergedResult};
    }

    /// <summary>
    /// Returns the same reference; nothing is copied.
    /// </summary>
    public TestResult CopyToLocalDomain(TestResult fromTestsDomain)
    {
      return fromTestsDomain;
    }

    /// <summary>
    /// Never returns null. With no include categories, ExplicitAttributeFilter is used. Excludes
    /// are applied as AND NOT. Example: no includes and exclude ["Slow"] gives
    /// And(ExplicitAttributeFilter, Not(Slow)).
    /// </summary>
    [NotNull]
    private static ITestFilter SetUpFilter(NUnitTestArguments testElement)
    {
      ITestFilter includesFilter = CreateFilter(testElement.IncludeCategories);
      ITestFilter excludesFilter = CreateFilter(testElement.ExcludeCategories);
      if (includesFilter == null)
        { // disable explicit logic for individual runs or category filter
          includesFilter = new ExplicitAttributeFilter();
        }
      if (excludesFilter != null)
        return new AndFilter(includesFilter, new NotFilter(excludesFilter));
      return includesFilter;
    }

    public Type TestRunnerType
    {
      get { return typeof (MyRemoteTestRunner); }
    }

    public void SetUpDomain(AppDomain domain)
    {
      LoadAddins(domain, GetAddinsPaths(myNUnitArguments.Addins));
    }

    /// <summary>
    /// Creates the loader inside the target domain from this assembly's code base and calls it
    /// through the unwrapped handle. All reported errors are joined into one BuildException.
    /// </summary>
    private void LoadAddins(AppDomain domain, string[] addins)
    {
      LOG.DebugFormat("Loading NUnit addins: {0}", string.Join(", ", addins));
      var handle = domain.CreateInstanceFrom(typeof (RemoteAddinsLoader).Assembly.CodeBase,
                                                          typeof (RemoteAddinsLoader).FullName);
      if (handle == null)
        throw new BuildException("Failed to create " + typeof (RemoteAddinsLoader).FullName + " class in tests app domain");
      var remoteAddinsLoader = (RemoteAddinsLoader)handle.Unwrap();
      string[] loadResult = remoteAddinsLoader.LoadAddins(addins);
      if (loadResult.Length > 0)
      {
        var text = new StringBuilder("Errors found while loading addins:\n");
        foreach (string error in loadResult)
        {
          text.Append(error);
          text.Append(Environment.NewLine);
        }
        throw new BuildException(text.ToString());
      }
    }

    /// <summary>
    /// Adds nunit.core.extensions.dll from this assembly's directory when that file exists, then
    /// resolves every entry to a full path.
    /// </summary>
    private static string[] GetAddinsPaths(string[] addins)
    {
      var addinsList = new ArrayList(addins);
      string explicitExtension = Path.Combine(AssemblyHelper.GetAssemblyDirectory(typeof (NUnitRunner)), "nunit.core.extensions.dll");
      if (File.Exists(explicitExtension))
      {
        LOG.DebugFormat("Added explicit extension from {0}", explicitExtension);
        addinsList.Add(explicitExtension);
      }
      return GetAddinsFullPath(addinsList);
    }

    /// <summary>
    /// Each entry is combined with the current directory, so rooted paths stay as given. The first
    /// missing file is logged and throws BuildException.
    /// </summary>
    private static string[] GetAddinsFullPath(IEnumerable addins)
    {
      var result = new ArrayList();
      foreach (string addin in addins)
      {
        string fullPath = Path.Combine(Directory.GetCurrentDirectory(), addin);
        if (!File.Exists(fullPath))
        {
          LOG.ErrorFormat("Can't find {0}", fullPath);
          throw new BuildException("Can't find NUnit addin " + fullPath);
        }
        LOG.DebugFormat("NUnit addin {0} -> {1}", addin, fullPath);
        result.Add(fullPath);
      }
      return (string[])result.ToArray(typeof (string));
    }
  }

  /// <summary>
  /// Runs inside the tests domain and returns error messages instead of throwing, so failures cross
  /// the domain boundary as plain strings.
  /// </summary>
  [Serializable]
  public class RemoteAddinsLoader : EternalMarshalByRef
  {
    public string[] LoadAddins(string[] addins)
    {
      var errors = new ArrayList();

      var addinRegistry = GetAddinRegistry();
      // Without a registry, nothing can be registered, so this single error is returned.
      if (addinRegistry == null) return new[] { "Can't create NUnit AddinRegistry" };
      
      // Every addin directory is given to the resolver before any addin assembly is loaded.
      var resolver = new AssemblyResolver();
      foreach (string addin in addins)
        resolver.AddPaths(Path.GetDirectoryName(addin));
      
      foreach (string addinAssembly in addins)
      {
        Assembly assembly;
        try
        {
          // A load failure is recorded and the loop moves on to the next addin.
          assembly = Assembly.LoadFrom(addinAssembly);
        }
        catch (Exception e)
        {
          errors.Add(string.Format("Can't load extension {0}: {1}", addinAssembly, e));
          continue;
        }
        try
        {
          // types decorated with NUnitAddin
          var count = 0;
          // Only exported types carrying exactly one non-inherited NUnitAddinAttribute are
          // registered.
          foreach (Type type in assembly.GetExportedTypes())
            if (type.GetCustomAttributes(typeof(NUnitAddinAttribute), false).Length == 1)
            {
              var addin = new Addin(type);
              addinRegistry.Register(addin);
              count++;
            }
          // An assembly with no addin types counts as an error, and the message includes the NUnit
          // version in use.
          if (count == 0)
          {
            errors.Add(string.Format("No addins (types decorated with NUnitAddinAttribute) found in {0}." +
                                     "Possible causes: wrong assembly path or assembly linked with different NUnit version (current NUnit version {1}).", addinAssembly, typeof(NUnitAddinAttribute).Assembly.GetName().Version));
            continue;
          }
        }
        catch (Exception e)
        {
          errors.Add(string.Format("Exception thrown while loading extension {0}: {1}", addinAssembly, e));
        }
      }
      return (string[]) errors.ToArray(typeof (string));
    }

    /// <summary>
    /// If the host has no registry, a new AddinRegistry service is added and stored in domain data
    /// under "AddinRegistry". The host registry is then read again, which may still be null.
    /// </summary>
    private static IAddinRegistry GetAddinRegistry()
    {
      if (CoreExtensions.Host.AddinRegistry == null)
      { // nunit service not registered: do it
        ServiceManager.Services.AddService(new AddinRegistry());
        AppDomain.CurrentDomain.SetData("AddinRegistry", Services.AddinRegistry);
      }
      return CoreExtensions.Host.AddinRegistry;
    }
  }

  /// <summary>
  /// Only fixtures are checked against the strategy by their full name. Every other node passes, so
  /// suites and methods are kept or dropped only through their fixture. Match and Pass give the
  /// same answer.
  /// </summary>
  [Serializable]
  public class StrategyFilter : ITestFilter
  {
    private readonly ITestOrderingStrategy myStrategy;

    public StrategyFilter(ITestOrderingStrategy strategy)
    {
      myStrategy = strategy;
    }

    public bool IsEmpty
    {
      get { return myStrategy.IsEmpty; }
    }

    public bool Match(ITest test)
    {
      return MatchName(test);
    }

    public bool Pass(ITest test)
    {
      return MatchName(test);
    }

    private bool MatchName(ITest test)
    {
      if (test is TestFixture)
        return myStrategy.RunClass(test.TestName.FullName);
      return true;
    }
  }
}
