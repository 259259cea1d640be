/*
 * XML-serializable holder for a platform type and version, written as the platform-type and
 * platform-version attributes. TestRunArguments inherits it, so these attributes appear on the
 * args root element of every serialized test run.
 */
using System;
using System.Xml.Serialization;
using JetBrains.SyneLio.Utils.Runtime;

namespace JetBrains.SyneLio.NUnitCommon.Arguments
{
    [Serializable]
    [XmlRoot("platform-info")]
    public class PlatfromTypeInfo : IPlatfromTypeInfo
    {
        private PlatformType myPlatform;
        private PlatformVersion myVersion;

        [XmlAttribute("platform-type")]
        public PlatformType PlatformType
        {
            get
            {
                return myPlatform;
            }
            set
            {
                myPlatform = value;
            }
        }

        [XmlAttribute("platform-version")]
        public PlatformVersion PlatformVersion
        {
            get
            {
                return myVersion;
            }
            set
            {
                myVersion = value;
            }
        }
    }
}
