using System;
using System.IO;
using System.Text;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.Utils;
using log4net;

namespace JetBrains.SyneLio.NUnitCommon
{
    public abstract class XmlTestArguments
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof (XmlTestArguments));

        public ITestRunArguments Parse(String[] args)
        {
            // Returns null, not an error, for anything other than the pattern; arguments after the
            // second are ignored.
            if(args.Length < 2) return null; // pattern @@ file-name
            String prefix = args[0];
            if (prefix != "@@") return null;

            String file = args[1];
            LOG.DebugFormat("File with log {0}", file);
            try
            {
                file = Path.GetFullPath(file);
            }
            catch(Exception e)
            {
                LOG.Error(e.Message, e);
                // A null path is shown as <null> in the exception message.
                if (file == null) file = "<null>";
                throw new CommandLineParseException("Failed to open file '" + file + "'", e);
            }
            if (!File.Exists(file))
            {
                LOG.Error("File was not found " + file);
                throw new CommandLineParseException("File '" + file + "' does not exists");
            }
            try
            {
                return FromFile(file);
            }
            catch (Exception e)
            {
                LOG.Error("Failed to load from file " + file, e);
                // At debug level the raw file is logged too, to show what failed to parse.
                if (LOG.IsDebugEnabled)
                {
                    try
                    {
                        using (TextReader reader = File.OpenText(file))
                        {
                            LOG.Debug(reader.ReadToEnd());
                        }
                    }
                    catch (Exception ee)
                    {
                        LOG.Debug(e.Message, ee);
                    }
                }

                throw new CommandLineParseException("Failed to parse xml properties file '" + file + "'", e);
            }

        }

        public string Usage(string exe)
        {
            return String.Format("{0} @@ <xml-arguments-file>", exe);
        }

        public static String[] CommandLineArgs(ITestRunArguments args, String tmpFile)
        {
            // The file is overwritten, written as UTF-8, and closed before its path is returned.
            using (TextWriter sw = new StreamWriter(tmpFile, false, Encoding.UTF8))
                XmlSerializerFactory.GetSerializer(args.GetType()).Serialize(sw, args);

            // Parse accepts this pair unchanged.
            return new [] {"@@", Path.GetFullPath(tmpFile)};
        }
        public static String CommandLine(ITestRunArguments args, String tmpFile)
        {
            return CommandLineHelper.Join(CommandLineArgs(args, tmpFile));
        }

        protected abstract ITestRunArguments FromFile(String file);
    }
}
