/*
 * Exposes the parsing and usage logic of the XmlTestArguments base class through
 * ICommandLineParser, and loads files through TestRunArgumentsFactory.
 */
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.Container;

namespace JetBrains.BuildServer.NAntLoggers.CommandLine
{
    [ComponentImplementation]
    public class XmlTestArgumentsParser : XmlTestArguments, ICommandLineParser
    {
        private readonly TestRunArgumentsFactory myFactory;

        public XmlTestArgumentsParser(TestRunArgumentsFactory factory)
        {
            myFactory = factory;
        }

        /// <summary>
        /// This overrides the base class's file loader, so read errors surface as the factory's
        /// CommandLineParseException.
        /// </summary>
        protected override ITestRunArguments FromFile(string file)
        {
            return myFactory.FromFile(file);
        }

        public int Priority
        {
            // A priority of 1000 ranks below the implicit parser (1001) and above the positional
            // parser (0).
            get { return 1000; }
        }

        /// <summary>
        /// The explicit interface members forward to the base class's Parse and Usage.
        /// </summary>
        ITestRunArguments ICommandLineParser.Parse(string[] args)
        {
            return Parse(args);
        }

        string ICommandLineParser.Usage(string exe)
        {
            return Usage(exe);
        }
    }
}
