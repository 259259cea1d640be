/*
 * Contract for a launcher parser: Parse returns null when the arguments are not in its form.
 */
using JetBrains.Annotations;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.NUnitCommon.Arguments;

namespace JetBrains.BuildServer.NAntLoggers.CommandLine
{
	public interface ICommandLineParser: IPriority
	{
		[CanBeNull]
		ITestRunArguments Parse(string[] args);

		string Usage(string exe);
	}
}
