/*
 * Reads the positional command line: a framework version, a platform type, a '|'-separated list of
 * plugin names, and then arguments for the plugins. Each injected plugin parser is offered each
 * plugin name. Every parser that accepts a name gets the arguments after the third one, and any
 * result it returns is added to the run arguments. Usage prints this positional syntax, followed
 * by each plugin parser's caption and usage text. Its priority of 0 is the lowest among the
 * parsers shown here.
 */
using System;
using System.Text;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.Utils;
using JetBrains.SyneLio.Utils.Runtime;
using log4net;

namespace JetBrains.BuildServer.NAntLoggers.CommandLine
{
	[ComponentImplementation]
	public class CommandLineArgumentsParser : ICommandLineParser
	{
		private static readonly ILog LOG = LogManager.GetLogger(typeof (CommandLineArgumentsParser));
	    private readonly IPluginCommandLineParser[] myPlugableParsers;

		public CommandLineArgumentsParser(IPluginManager pluginManager, IPluginCommandLineParser[] plugableParsers)
		{
		    myPlugableParsers = plugableParsers;
		}

	    public ITestRunArguments Parse(string[] args)
		{
            // With fewer than three arguments this positional form cannot apply, so it returns
            // null and the launcher goes on to its other parsers.
            if (args.Length < 3)
                return null;

			PlatformVersion framework = ParseUtil.ParseEnvironment(args[0]);
			PlatformType platform = ParseUtil.ParsePlatform(args[1]);
		    // For example, "A|B" yields the two plugin names "A" and "B".
		    string[] plugins = args[2].Split('|');

			if (LOG.IsDebugEnabled)
				LOG.DebugFormat("Parsed commandline: {0} {1} {2}", framework, platform, String.Join(";", plugins));
		    
            
                // The three halt flags are fixed defaults and are never read from the command
                // line.
                TestRunArguments testRunArguments = new TestRunArguments
    	        	 {
    		             PlatformType = platform,
    	        	     PlatformVersion = framework,
    	        	     HaltOnError = true,
    	        	     HaltOnFailureAtEnd = true,
    	        	     HaltOnFirstFailure = false
    	        	 };
                // Every parser is offered every name. One parser can therefore contribute several
                // plugin arguments, and a name accepted by two parsers yields two entries.
                foreach (IPluginCommandLineParser parser in myPlugableParsers)
                {
                    foreach (string pluginName in plugins)
                    {
                        if (!parser.Available(pluginName)) continue;

                        // With five arguments, pluginArgs holds args[3] and args[4]. With exactly
                        // three arguments it is empty.
                        string[] pluginArgs = new String[args.Length - 3];
                        Array.Copy(args, 3, pluginArgs, 0, args.Length - 3);
                        
                        IPluginArgument argument = parser.Parse(pluginName, pluginArgs);
                        // A parser may accept a name and still return null, in which case nothing
                        // is added.
                        if (argument != null) 
                            testRunArguments.AddPlugin(argument);
                    }
                }
			    // The arguments are returned even when no plugin matched.
			    return testRunArguments;
		}

		public int Priority
		{
			get { return 0; }
		}

		public string Usage(string exe)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(exe);
			sb.Append(" {v1.1|v2.0|mono-1.0|mono-2.0|ANY} {MSIL|x86|x64} Plugin{|Plugin...} ");
			sb.Append(Environment.NewLine);
			sb.Append(Environment.NewLine);
		    foreach (IPluginCommandLineParser parser in myPlugableParsers)
		    {
                sb.Append("Plugin ").Append(parser.PluginCaption).Append(":").Append(Environment.NewLine);
		        sb.Append(parser.Usage);
				sb.Append(Environment.NewLine);
		    }		    
			sb.Append(Environment.NewLine);			
			return sb.ToString();
		}
	}
}
