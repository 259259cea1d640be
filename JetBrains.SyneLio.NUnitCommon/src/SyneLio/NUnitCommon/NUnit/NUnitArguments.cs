using System;
using System.Xml.Serialization;

namespace JetBrains.SyneLio.NUnitCommon.NUnit
{
    /// <summary>
    /// Settings of an NUnit plug-in, stored as XML inside the plug-in entry of the test run
    /// arguments.
    /// </summary>
    [Serializable][XmlRoot("nunit")]
    public class NUnitArguments
    {
        [XmlArray("tests"), XmlArrayItem("test")]
        public NUnitTestArguments[] Tests
        {
            get { return myTests; }
            set { myTests = value; }
        }

        [XmlArray("addins"), XmlArrayItem("addin")]
        public string[] Addins
        {
            get { return myAddins; }
            set { myAddins = value; }
        }

        [XmlArray("formatters"), XmlArrayItem("formatter")]
        public NUnitFormatter[] Formatters
        {
            get { return myFormatters; }
            set { myFormatters = value; }
        }

        [XmlAttribute("run-process-per-assembly")]
        public bool RunProcessPerAssembly
        {
            get { return myRunProcessPerAssembly; }
            set { myRunProcessPerAssembly = value; }
        }

        /// <summary>
        /// Name of the plug-in entry these settings were loaded from; not written to the XML.
        /// </summary>
        [XmlIgnore]
        public string PluginNameInternal
        {
            get { return myPluginNameInternal; }
            set { myPluginNameInternal = value; }
        }

        public NUnitArguments Clone()
        {
            var clone = (NUnitArguments) XmlSerializerFactory.Clone(this);
            clone.PluginNameInternal = PluginNameInternal;
            return clone;
        }

        private NUnitTestArguments[] myTests;
        private string[] myAddins = new string[0];
        private NUnitFormatter[] myFormatters;
        private bool myRunProcessPerAssembly;
        private string myPluginNameInternal;
    }
}
