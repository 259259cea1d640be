/*
 * Runner provider for NUnit. It loads addins into the test domain, loads one test assembly into a
 * runner, builds a category filter that may be combined with an ordering strategy, and runs the
 * tests. Addin paths come from the arguments plus an optional nunit.core.extensions.dll beside
 * this assembly; each must exist as a file. Loading happens inside the test domain through a
 * RemoteAddinsLoader, whose list of errors becomes a BuildException. MergeResults folds several
 * results under one root, and CopyToLocalDomain returns its input unchanged.
 */
using System;
using System.IO;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon.NUnit;
using log4net;
using NUnit.Core;
using NUnit.Core.Filters;
using NUnit.Util;

namespace JetBrains.SyneLio.NUnitLauncher
{
    [ComponentImplementation]
    public class NUnitRunner : INUnitRunnerProvider
    {
        private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();
        private readonly NUnitArguments myNUnitArguments;

        public NUnitRunner(NUnitArguments nunit)
        {
            myNUnitArguments = nunit;
        }

        /// <summary>
        /// A null or empty array gives null. Null or empty entries are skipped, as are entries
        /// whose parsed filter is null or empty. A single surviving filter is returned alone, and
        /// several are ORed. For example, ["Fast", null, "Db"] gives an OrFilter of Fast and Db.
        /// </summary>
        private static ITestFilter CreateFilter(string[] categories)
        {
          if (categories == null || categories.Length <= 0)
            return null;
          OrFilter orFilter = new OrFilter();
          foreach (string category in categories)
          {
            if (string.IsNullOrEmpty(category))
              continue;
            TestFilter filter = new CategoryExpression(category.Trim()).Filter;
            if (filter == null || filter.IsEmpty)
              continue;
            orFilter.Add(filter);
          }
          if (orFilter.Filters.Length == 0)
            return null;
          return (orFilter.Filters.Length == 1) ? orFilter.Filters[0] : orFilter;
        }

    public void LoadTest(string testAssembly, string testName, TestRunner runner)
    {
      // The package is named after the assembly's file name and holds only that assembly.
      TestPackage package = new TestPackage(Path.GetFileName(testAssembly),
                                            new string[1] {testAssembly});
      if (!runner.Load(package))
        throw new WarningException("Failed to load test assembly " + testAssembly);
    }

    public TestResult Run(TestRunner runner, EventListener logger, NUnitTestArguments args,
                          ITestOrderingStrategy info)
    {
      ITestFilter filter = SetUpFilter(args);
      (logger as NUnitEventListener)?.SetSkipFirstSuite();
      // The strategy applies only when it is non-empty. The final filter is then strategy AND the
      // category filter.
      if (info != null && !info.IsEmpty)
        filter = (ITestFilter) new AndFilter(new ITestFilter[2]
        {
          (ITestFilter) new StrategyFilter(info),
          filter
        });
      return runner.Run(logger, filter);
    }

    /// <summary>
    /// Zero or one result, or a null first result, is returned unchanged. Otherwise the results are
    /// folded under a new root built from the first result's test. The children of each result are
    /// added, and a result without a child list is added itself. For example, results with 3 and 2
    /// children give one root with 5 children.
    /// </summary>
    public TestResult[] MergeResults(TestResult[] results)
    {
      if (results.Length <= 1)
        return results;
      TestResult testResult = results[0];
      if (testResult == null)
        return results;
      TestResult other = new TestResult(testResult.Test as TestInfo);
      foreach (TestResult a in results)
      {
        if (a != null && a.Results != null)
        {
          foreach (TestResult child in a.Results)
            other.AddResult(child);
        }
        else
          other.AddResult(a);
      }
      return new TestResult[1] {other};
    }

    public TestResult CopyToLocalDomain(TestResult fromTestsDomain)
    {
      return fromTestsDomain;
    }

    [NotNull]
    private static ITestFilter SetUpFilter(NUnitTestArguments testElement)
    {
      // Never returns null. With no usable include categories, the filter falls back to
      // ExplicitAttributeFilter. With excludes, the result is include AND NOT exclude.
      ITestFilter include = CreateFilter(testElement.IncludeCategories);
      ITestFilter exclude = CreateFilter(testElement.ExcludeCategories);
      if (include == null)
        include = (ITestFilter) new ExplicitAttributeFilter();

      if (exclude == null)
        return include;
      return (ITestFilter) new AndFilter(new ITestFilter[2]
      {
        include,
        (ITestFilter) new NotFilter(exclude)
      });
    }

    public Type TestRunnerType
    {
      get { return typeof (MyRemoteTestRunner); }
    }

    public void SetUpDomain(AppDomain domain)
    {
      LoadAddins(domain, GetAddinsPaths(myNUnitArguments.Addins));
    }

    private void LoadAddins(AppDomain domain, string[] addins)
    {
        LOG.DebugFormat("Loading NUnit addins: {0}", string.Join(", ", addins));
        // Creates the loader inside the test domain from this assembly's code base, so the addin
        // registration happens in that domain.
        System.Runtime.Remoting.ObjectHandle handle = domain.CreateInstanceFrom(typeof(RemoteAddinsLoader).Assembly.CodeBase, typeof(RemoteAddinsLoader).FullName);
        if (handle == null)
            throw new BuildException("Failed to create " + typeof(RemoteAddinsLoader).FullName +
                                     " class in tests app domain");
        RemoteAddinsLoader loader = (RemoteAddinsLoader) handle.Unwrap();
        string[] errors = loader.LoadAddins(addins);
        // All errors are gathered into one exception message, one per line.
        if (errors.Length > 0)
        {
            StringBuilder sb = new StringBuilder("Errors found while loading addins:\n");
            foreach (string error in errors)
            {
                sb.Append(error);
                sb.Append(Environment.NewLine);
            }
            throw new BuildException(sb.ToString());
        }
    }

    private static string[] GetAddinsPaths(string[] addins)
    {
        // The list copies the caller's array, so adding the extension leaves the array unchanged.
        System.Collections.ArrayList addinsList =
            new System.Collections.ArrayList((System.Collections.ICollection) addins);
        string extensionName = Path.Combine(JetBrains.SyneLio.Utils.AssemblyHelper.GetAssemblyDirectory(typeof(NUnitRunner)),
                                            "nunit.core.extensions.dll");

        if (File.Exists(extensionName))
        {
            LOG.DebugFormat("Added explicit extension from {0}", extensionName);
            addinsList.Add(extensionName);
        }
        return GetAddinsFullPath(addinsList);
    }

    private static string[] GetAddinsFullPath(System.Collections.IEnumerable addins)
    {
        System.Collections.ArrayList result = new System.Collections.ArrayList();
        foreach (string rPath in addins)
        {
            // Path.Combine returns rPath unchanged when it is absolute; otherwise the path is
            // resolved against the current directory. The first missing file stops the whole load.
            string fullPath = Path.Combine(Environment.CurrentDirectory, rPath);
            if (!File.Exists(fullPath))
            {
                LOG.ErrorFormat("Can't find {0}", fullPath);
                throw new BuildException("Can't find NUnit addin " + fullPath);
            }
            LOG.DebugFormat("NUnit addin {0} -> {1}", rPath, fullPath);
            result.Add(fullPath);
        }
        // The order of the input is kept, so the bundled extension comes last.
        return (string[]) result.ToArray(typeof (string));
    }
  }
}
