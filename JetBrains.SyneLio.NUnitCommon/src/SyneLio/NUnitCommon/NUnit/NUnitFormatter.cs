using System;
using System.Xml.Serialization;

namespace JetBrains.SyneLio.NUnitCommon.NUnit
{
    public enum FormatterType
    {
        Plain,
        Xml,
        Synelio
    }

    /// <summary>
    /// How a test result is written: as a message in the build log or to a file named after the
    /// result in OutputDirectory.
    /// </summary>
    [Serializable]
    public class NUnitFormatter
    {
        [XmlAttribute("type")]
        public FormatterType Type
        {
            get { return myType; }
            set { myType = value; }
        }

        [XmlAttribute("use-file")]
        public bool UseFile
        {
            get { return myUseFile; }
            set { myUseFile = value; }
        }

        [XmlAttribute("extension")]
        public string Extension
        {
            get { return myExtension; }
            set { myExtension = value; }
        }

        [XmlElement("output-directory")]
        public string OutputDirectory
        {
            get { return myOutputDirectory; }
            set { myOutputDirectory = value; }
        }

        private FormatterType myType;
        private bool myUseFile;
        private string myExtension;
        private string myOutputDirectory;
    }
}
