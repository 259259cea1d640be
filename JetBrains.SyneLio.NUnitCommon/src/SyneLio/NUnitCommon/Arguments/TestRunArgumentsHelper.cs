/*
 * Renders test run arguments as an XML string using the serializer for their runtime type.
 */
using System;

namespace JetBrains.SyneLio.NUnitCommon.Arguments
{
    public class TestRunArgumentsHelper
    {
        public static String ToString(ITestRunArguments args)
        {
            return XmlSerializerFactory.ToString(args);
        }

    }
}
