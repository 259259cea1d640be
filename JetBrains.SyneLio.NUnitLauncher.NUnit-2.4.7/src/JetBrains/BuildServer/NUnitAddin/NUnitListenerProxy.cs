using System;
using NUnit.Core;

namespace JetBrains.BuildServer.NUnitAddin
{
	/// <summary>
	/// Base class for listener proxies. Base class because listener proxy
	/// interfaces are different in different NUnit versions, so we need
	/// same implementation to support different NUnit versions.
	/// </summary>
	/// <remarks>
	/// Note: can't use EternalMarshalByRef as base class because class is used in
	/// .NET 1.1 NUnitLauncher code.
	/// </remarks>
	public abstract class NUnitListenerProxy : EventListener
	{
		/// <summary>
		/// Called before the listener is notified of the run start.
		/// </summary>
		protected abstract void BeforeRunStarted();
		/// <summary>
		/// Called after the listener is notified of the run end, and only by the overload taking a
		/// TestResult; the exception overload does not call it.
		/// </summary>
		protected abstract void AfterRunFinished();
		/// <summary>
		/// May be null, in which case every event is dropped.
		/// </summary>
		protected abstract EventListener Listener { get; }

		public void RunStarted(string name, int testCount)
		{
			BeforeRunStarted();
			if (Listener != null)
				Listener.RunStarted(name, testCount);
		}

		public void RunFinished(TestResult result)
		{
			// A null Listener drops every event but the before and after hooks still run.
			if (Listener != null)
				Listener.RunFinished(result);
			AfterRunFinished();
		}

		public void RunFinished(Exception exception)
		{
			if (Listener != null)
				Listener.RunFinished(exception);
		}

		public void TestStarted(TestName testName)
		{
			if (Listener != null)
				Listener.TestStarted(testName);
		}

		public void TestFinished(TestCaseResult result)
		{
			if (Listener != null)
				Listener.TestFinished(result);
		}

		public void SuiteStarted(TestName testName)
		{
			if (Listener != null)
				Listener.SuiteStarted(testName);
		}

		public void SuiteFinished(TestSuiteResult result)
		{
			if (Listener != null)
				Listener.SuiteFinished(result);
		}

		public void UnhandledException(Exception exception)
		{
			if (Listener != null)
				Listener.UnhandledException(exception);
		}

		public void TestOutput(TestOutput testOutput)
		{
			if (Listener != null)
				Listener.TestOutput(testOutput);
		}
	}
}
