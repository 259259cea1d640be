using System;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.NUnitCommon.NUnit;
using NUnit.Core;

namespace JetBrains.SyneLio.NUnitLauncher
{
	/// <summary>
	/// Provides strong-typing for NUnit stuff to allow different
	/// NUnit versions to use same code in tests addin.
	/// </summary>
	public interface INUnitRunnerProvider
	{
		/// <summary>
		/// Actual runner type to use for test execution.
		/// </summary>
		Type TestRunnerType { get; }

		/// <summary>
		/// Loads addins using specified <see cref="AppDomain"/>.
		/// </summary>
		/// <param name="domain"></param>
		void SetUpDomain(AppDomain domain);

		/// <summary>
		/// Loads assembly for test execution.
		/// </summary>
		/// <param name="testAssembly">Assembly path.</param>
		/// <param name="testName">Test name to load (for NUnit 2.4).</param>
		/// <param name="runner">Runner that will run tests.</param>
		void LoadTest(string testAssembly, string testName, TestRunner runner);

		/// <summary>
		/// Runs tests using provided runner.
		/// </summary>
		/// <param name="runner">Test runner.</param>
		/// <param name="logger">Event logger that should receive test events.</param>
		/// <param name="testElement">NUnit tests specific details.</param>
		/// <param name="info">Test ordering strategy.</param>
		/// <returns>Tests results.</returns>
		TestResult Run(TestRunner runner, EventListener logger, NUnitTestArguments testElement, ITestOrderingStrategy info);

		/// <summary>
		/// Merges results (for NUnit 2.4).
		/// </summary>
		/// <param name="results"></param>
		/// <returns>Merged results.</returns>
		TestResult[] MergeResults(TestResult[] results);

		/// <summary>
		/// Copies result from tests app domain to local domain.
		/// </summary>
		/// <remarks>Required because results contain only mbr objects.</remarks>
		/// <param name="fromTestsDomain">Result object from tests app domain.</param>
		/// <returns>Result object from local domain.</returns>
		TestResult CopyToLocalDomain(TestResult fromTestsDomain);
	}
}
