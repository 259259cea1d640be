/*
 * Loads test run arguments from an XML file by deserializing its document element into
 * TestRunArguments with the serializer that XmlSerializerFactory supplies for that type.
 */
using System;
using System.Xml;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.Utils;
using log4net;

namespace JetBrains.BuildServer.NAntLoggers.CommandLine
{
    [ComponentImplementation]
    public class TestRunArgumentsFactory
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof (TestRunArgumentsFactory));

        public ITestRunArguments FromFile(string file)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // A null XmlResolver stops the document from resolving external resources, such as
                // a referenced DTD, while it loads.
                doc.XmlResolver = null;
                doc.Load(file);
                using (XmlNodeReader reader = new XmlNodeReader(doc.DocumentElement))
                    return (TestRunArguments) XmlSerializerFactory.GetSerializer(typeof (TestRunArguments)).Deserialize(reader);
            }
            catch (Exception e)
            {
                LOG.Error(e.Message, e);
                // Any failure is logged and wrapped as a CommandLineParseException naming the
                // file, whether the file is missing, the XML is malformed or deserialization
                // fails.
                throw new CommandLineParseException("File '" + file + "' is not a readable xml.", e);
            }
        }
    }
}
