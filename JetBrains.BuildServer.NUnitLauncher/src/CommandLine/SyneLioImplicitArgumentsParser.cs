/*
 * Handles only the single argument "#SyneLioImplicit". It first binds build properties onto itself
 * to learn the selected test runner name. It then asks each configuration parser for a parameters
 * object for that name, binds properties onto that object, and returns the first non-null
 * arguments the object creates. If no runner name is set, it reports an error and returns null.
 * Any exception raised while handling a parser, or the case where no parser yields arguments, ends
 * in FatalCommandLineParseException, which makes the launcher stop trying parsers.
 */
using System;
using JetBrains.BuildServer.CommonLoggers.Binder;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.BuildServer.NAntLoggers.CommandLine.Implicit;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.Utils;
using log4net;

namespace JetBrains.BuildServer.NAntLoggers.CommandLine
{
    /// <summary>
    /// Reads the run settings from build server properties when the single argument is
    /// "#SyneLioImplicit".
    /// </summary>
    [ComponentImplementation]
    public class SyneLioImplicitArgumentsParser : ICommandLineParser
    {
        private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();
        private readonly SyneLioPropertiesBinder myBinder;
        private readonly ISyneLioImplicitConfigrationParser[] myParsers;
        private readonly IBuildRunnerErrorMessage myMessage;
        private string myNUnitPluginName;

        public SyneLioImplicitArgumentsParser(SyneLioPropertiesBinder binder, ISyneLioImplicitConfigrationParser[] parsers, IBuildRunnerErrorMessage message)
        {
            myBinder = binder;
            myMessage = message;
            myParsers = parsers;
        }

        /// <summary>
        /// The attribute maps the system property "dotNetTestRunner.Type" into this property, but
        /// only when BindProperties(this) runs.
        /// </summary>
        [PropertyBind(PropertyType.System, "dotNetTestRunner.Type")]
        public string NUnitPluginName
        {
            get { return myNUnitPluginName; }
            set { myNUnitPluginName = value; }
        }


        public int Priority
        {
            // 1001 is the highest priority among the parsers shown; the XML parser has 1000 and
            // the positional parser has 0.
            get { return 1001; }
        }

        public ITestRunArguments Parse(string[] args)
        {
            // Any other argument list returns null so that other parsers can be tried.
            if (args.Length != 1 || args[0] != "#SyneLioImplicit")
                return null;
            // This must run before NUnitPluginName is read, because the binding is what sets that
            // value.
            myBinder.BindProperties(this);
            if (StringUtil.IsNullOrEmpty(NUnitPluginName))
            {
                LOG.Info("There was no .NET Test runner selected in SyneLio options.");
                // The error is reported to the build runner, yet the method returns null instead
                // of throwing, so the launcher still tries its remaining parsers.
                myMessage.RunnerErrorMessage(DateTime.Now, "There was no .NET Test runner selected in SyneLio options.", null);
                return null;
            }
            foreach (var parser in myParsers)
            {
                try
                {
                    // A null parameters object means this parser does not handle the runner name,
                    // and the next parser is tried.
                    var parameters = parser.CreateParametersObject(NUnitPluginName);
                    if (parameters == null ) continue;
                    // This second binding fills the parameters object's own bound properties
                    // before CreateArguments reads them.
                    myBinder.BindProperties(parameters);
                    ITestRunArguments arguments = parameters.CreateArguments();
                    if (arguments != null)
                    {                        
                        LOG.InfoFormat("Implicitly parsed parameters: \r\n {0}", XmlSerializerFactory.ToString(arguments));
                        return arguments;
                    }
                } catch (CommandLineParseException cEx)
                {
                    // The parse error is reported and then rethrown as fatal with the same
                    // message, so the launcher does not fall back to other parsers.
                    LOG.Info(cEx.Message, cEx);
                    myMessage.RunnerErrorMessage(DateTime.Now, cEx.Message, "");
                    throw new FatalCommandLineParseException(cEx.Message);
                }
                catch (Exception ex)
                {
                    // Any other failure is reported with a prefixed message and the formatted
                    // exception as details. The fatal exception carries only the original message.
                    var text = "Failed to parse SyneLio implicit arguments. " + ex.Message;
                    LOG.Info(text, ex);
                    myMessage.RunnerErrorMessage(DateTime.Now, text, ExceptionFormatter.FormatExceptionWithMessage(ex));
                    throw new FatalCommandLineParseException(ex.Message);
                }
            }
            // Reached when no parser produced arguments, including when myParsers is empty; this is
            // also fatal.
            LOG.Info("Failed to parse parameters from SyneLio, please check it was running under SyneLio");
            throw new FatalCommandLineParseException("Failed to parse parameters from SyneLio, please check it was running under SyneLio");
        }

        public string Usage(string exe)
        {
            // The usage text states only the marker argument, because every setting comes from
            // build properties.
            return string.Format("{0} #SyneLioImplicit\r\nArguments will be recieved implicitly", exe);
        }
    }
}
