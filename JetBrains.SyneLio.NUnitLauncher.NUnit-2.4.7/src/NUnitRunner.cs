/*
 * Implements the version-specific NUnit 2.4 steps the launcher needs. It loads addins into the
 * test AppDomain through a RemoteAddinsLoader created there. It loads one assembly per package and
 * runs it under a category filter. That filter is combined with the ordering strategy's fixture
 * filter when the strategy is not empty. Separate run results can be merged into one suite.
 * Results are returned without copying between domains. Addin paths resolve against the current
 * directory, and a nunit.core.extensions.dll beside this assembly is added automatically when
 * present.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.NUnitCommon.NUnit;
using JetBrains.SyneLio.Utils;
using log4net;
using NUnit.Core;
using NUnit.Core.Extensibility;
using NUnit.Core.Filters;
using NUnit.Util;
using ITestFilter = NUnit.Core.ITestFilter;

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

		public void LoadTest(string testAssembly, string testName, TestRunner runner)
		{
		    // The package is named after the assembly's file name and holds only that one
		    // assembly, so testName is not used.
		    var testPackage = new TestPackage(Path.GetFileName(testAssembly), new[] {testAssembly});
			if (!runner.Load(testPackage))
			{
				throw new WarningException("Failed to load test assembly " + testAssembly);
			}
		}

		public TestResult Run(TestRunner runner, EventListener logger, NUnitTestArguments args, ITestOrderingStrategy info)
		{
			ITestFilter filter = SetUpFilter(args);
			if (info != null && !info.IsEmpty)
			{
				ITestFilter strategyFilter = new StrategyFilter(info);
				// The strategy filter is ANDed with the category filter, so a test must pass both.
				filter = new AndFilter(strategyFilter, filter);
			}

			return runner.Run(logger, filter);
		}

		/// <summary>
		/// Fewer than two results, or a first result that is not a suite, are returned unchanged.
		/// Otherwise children of each suite are flattened into one new suite named after the first,
		/// and non-suite results are added as they are. Example: three suites with two children
		/// each become one suite with six children.
		/// </summary>
		public NUnit.Core.TestResult[] MergeResults(NUnit.Core.TestResult[] results)
		{
			if (results.Length <= 1)
				return results;

			TestSuiteResult testSuiteResult = results[0] as TestSuiteResult;
			if (testSuiteResult == null)
				return results;

			TestInfo testInfo = testSuiteResult.Test as TestInfo;
			TestSuiteResult newRes = testInfo != null
			                       	? new TestSuiteResult(testInfo, testSuiteResult.Name)
			                       	: new TestSuiteResult(testSuiteResult.Name);
			
			foreach (TestResult result in results)
			{
				TestSuiteResult testSuite = result as TestSuiteResult;
				if (testSuite != null)
				{
					foreach (TestResult res in testSuite.Results)
						newRes.AddResult(res);
				}
				else
					newRes.AddResult(result);
			}
			return new NUnit.Core.TestResult[] {newRes};
		}

		public NUnit.Core.TestResult CopyToLocalDomain(NUnit.Core.TestResult fromTestsDomain)
		{
			// Returns the same object without copying.
			return fromTestsDomain;
		}
		
		/// <summary>
		/// Example: include ["Fast"] and exclude ["Slow"] give And(Fast, Not(Slow)). With no
		/// include categories, ExplicitAttributeFilter is used instead, so the result is never
		/// null.
		/// </summary>
		[NotNull]
		private static ITestFilter SetUpFilter(NUnitTestArguments testElement)
		{
			ITestFilter inclFilter = NUnitCategoryFilterFactory.CreateFilter(testElement.IncludeCategories);
			ITestFilter exclFilter = NUnitCategoryFilterFactory.CreateFilter(testElement.ExcludeCategories);

			if (inclFilter == null)
			{
				inclFilter = new ExplicitAttributeFilter();
			}

			if (exclFilter != null)
			{
				return new AndFilter(inclFilter, new NotFilter(exclFilter));
			}
			return inclFilter;
		}

		public Type TestRunnerType
		{
			get
			{
				return typeof (MyRemoteTestRunner);
			}
		}

		public void SetUpDomain(AppDomain domain)
		{
			LoadAddins(domain, GetAddinsPaths(myNUnitArguments.Addins));
		}

		private void LoadAddins(AppDomain domain, string[] addins)
		{
			LOG.DebugFormat("Loading NUnit addins: {0}", string.Join(", ", addins));
			// The loader is created inside the test domain from this assembly's CodeBase, and the
			// call below runs there through the unwrapped handle.
			System.Runtime.Remoting.ObjectHandle handle =
				domain.CreateInstanceFrom(typeof (RemoteAddinsLoader).Assembly.CodeBase, typeof (RemoteAddinsLoader).FullName);
			if (handle == null)
				throw new BuildException("Failed to create " + typeof (RemoteAddinsLoader).FullName + " class in tests app domain");
			RemoteAddinsLoader loader = (RemoteAddinsLoader) handle.Unwrap();

			String[] errors = loader.LoadAddins(addins);
			// Every loader error is gathered into one BuildException, so any failed addin stops
			// setup.
			if (errors.Length > 0)
			{
				StringBuilder msg = new StringBuilder("Errors found while loading addins:\n");
				foreach (String error in errors)
				{
					msg.Append(error);
					msg.Append(Environment.NewLine);
				}
				throw new BuildException(msg.ToString());
			}
		}

		private static string[] GetAddinsPaths(string[] addins)
		{
			ArrayList addinsArray = new ArrayList(addins);
			String nunitExtensionPath = Path.Combine(AssemblyHelper.GetAssemblyDirectory(typeof (NUnitRunner)), "nunit.core.extensions.dll");
			if (File.Exists(nunitExtensionPath))
			{
				LOG.DebugFormat("Added explicit extension from {0}", nunitExtensionPath);
				addinsArray.Add(nunitExtensionPath);
			}
			return GetAddinsFullPath(addinsArray);
		}

		private static string[] GetAddinsFullPath(IEnumerable addins)
		{
			ArrayList result = new ArrayList();
			foreach (string str in addins)
			{
				// Path.Combine keeps a rooted path unchanged, so absolute addin paths pass
				// through. Relative ones resolve against the current directory, not this
				// assembly's folder.
				string fullAddinPath = Path.Combine(Directory.GetCurrentDirectory(), str);
				if (!File.Exists(fullAddinPath))
				{
					LOG.ErrorFormat("Can't find {0}", fullAddinPath);
					// The first missing addin aborts the whole list.
					throw new BuildException("Can't find NUnit addin " + fullAddinPath);
				}
				LOG.DebugFormat("NUnit addin {0} -> {1}", str, fullAddinPath);
				result.Add(fullAddinPath);
			}
			return (string[]) result.ToArray(typeof (string));
		}
	}
}
