/*
 * Contract for turning a run's TestResult into outputs chosen by a formatter list.
 */
using JetBrains.SyneLio.NUnitCommon.NUnit;
using NUnit.Core;

namespace JetBrains.SyneLio.NUnitLauncher
{
	public interface IFormatter
	{
		void FormatResult(NUnitTestArguments testElement, TestResult result, NUnitFormatter[] formatters);
	}
}
