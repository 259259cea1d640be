/*
 * Adapts NUnit's EventListener callbacks to NUnitEventListenerImpl. Most calls are forwarded
 * unchanged, except that TestName arguments become FullName strings. SuiteFinished checks where
 * the suite failed. A suite failing in SetUp or TearDown is first reported as a test of its own
 * name. Then SuiteFinished is called, so the fixture-level failure shows up as a test result.
 * SetCapturer and RecentTestMode return the implementation's disposables, so the caller ends those
 * modes by disposing them.
 */
using System;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.BuildServer.CommonLoggers.Util;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using NUnit.Core;
using log4net;

namespace JetBrains.SyneLio.NUnitLauncher
{
	[Serializable]
	[ComponentImplementation]
	public class NUnitEventListener :
		EventListener,
		INUnitEventListener
	{
		private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();
		private readonly NUnitEventListenerImpl myImpl;

		public NUnitEventListener(NUnitEventListenerImpl impl)
		{
			myImpl = impl;
		}

		public void RunStarted(string name, int testCount)
		{
			myImpl.RunStarted(name, testCount);
		}

		public void RunFinished(TestResult result)
		{
			myImpl.RunFinished(result);
		}

		public void RunFinished(Exception exception)
		{
			myImpl.RunFinished(exception);
		}
		public void UnhandledException(Exception exception)
		{
			myImpl.UnhandledException(exception);
		}

		public void TestOutput(TestOutput testOutput)
		{
			myImpl.TestOutput(testOutput);
		}

		public IDisposable SetCapturer(StandardOutputsCapturer capturer)
		{
			return myImpl.SetCapturer(capturer);
		}

		public IDisposable RecentTestMode(bool enabled)
		{
			return myImpl.RecentTestMode(enabled);
		}

		public void TestStarted(TestName testName)
		{
			myImpl.TestStarted(testName.FullName);
		}

		public void TestFinished(TestCaseResult result)
		{
			myImpl.TestFinished(result);
		}

		public void SuiteStarted(TestName testName)
		{
			myImpl.SuiteStarted(testName.FullName);
		}
		/// <summary>
		/// Example: a fixture whose SetUp throws produces TestStarted, TestFinished and
		/// SuiteFinished, all under the fixture's full name.
		/// </summary>
		public void SuiteFinished(TestSuiteResult result)
		{
			string name = result.Test.TestName.FullName;
			if (result.FailureSite == FailureSite.SetUp
				|| result.FailureSite == FailureSite.TearDown)
			{
				myImpl.TestStarted(name);
				myImpl.TestFinished(result);
			}
			myImpl.SuiteFinished(name, result);
		}
	}
}
