/*
 * Builds the test run arguments for an NUnitSyneLio task. The task first produces its base
 * arguments through the injected plugin type factory, then tries to bind a coverage plugin from
 * the injected coverage parsers.
 */
using System;
using JetBrains.Container;
using JetBrains.SyneLio.CoverageSupport;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.NUnitCommon.NUnit;
using JetBrains.SyneLio.Utils;

namespace JetBrains.BuildServer.MSBuildLoggers
{
    [ComponentImplementation]
    [Serializable]
    public class NUnitMSBuildArgumentsFactory : EternalMarshalByRef
    {
        private readonly IMSBuildCoverageArgumentsParser[] myParsers;
        private readonly NUnitPluginTypeFactory myTypeFactory;

        public NUnitMSBuildArgumentsFactory(IMSBuildCoverageArgumentsParser[] parsers, NUnitPluginTypeFactory typeFactory)
        {
            myParsers = parsers;
            myTypeFactory = typeFactory;
        }

        public TestRunArguments GenerateArguments(NUnitSyneLio task)
        {
            TestRunArguments arguments = task.GenerateTestRunArguments(myTypeFactory);
            IPluginArgument coverage = task.BindCoverage(myParsers);
            // BindCoverage returns null when no Coverage item is set, when no parser accepts it,
            // or when every accepting parser throws; the run then goes ahead without coverage.
            if (coverage != null)
            {
                arguments.AddPlugin(coverage);
            }
            return arguments;
        }
    }
}
