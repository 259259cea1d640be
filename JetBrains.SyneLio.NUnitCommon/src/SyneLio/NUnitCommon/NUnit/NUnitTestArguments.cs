/*
 * Holds one group of test assemblies and its filters, with XML element and attribute names fixed
 * by the attributes so it nests inside NUnitArguments' "tests" list. It is copied by an XML round
 * trip.
 */
using System;
using System.Xml.Serialization;

namespace JetBrains.SyneLio.NUnitCommon.NUnit
{
    /// <summary>
    /// One group of test assemblies run with the same categories and halt rule.
    /// </summary>
    [Serializable]
    public class NUnitTestArguments
    {
        /// <summary>
        /// Written as an "assemblies" element holding one "assembly" element per path.
        /// </summary>
        [XmlArray("assemblies"), XmlArrayItem("assembly")]
        public string[] TestAssemblies
        {
            get { return myTestAssemblies; }
            set { myTestAssemblies = value; }
        }

        /// <summary>
        /// Null or empty means no category filter.
        /// </summary>
        [XmlArray("include-categories"), XmlArrayItem("category")]
        public string[] IncludeCategories
        {
            get { return myIncludeCategories; }
            set { myIncludeCategories = value; }
        }

        /// <summary>
        /// Has no default, so it stays null unless set. The parser sets it only when an exclude
        /// option is given.
        /// </summary>
        [XmlArray("exclude-categories"), XmlArrayItem("category")]
        public string[] ExcludeCategories
        {
            get { return myExcludeCategories; }
            set { myExcludeCategories = value; }
        }

        /// <summary>
        /// Defaults to false, as bool fields do.
        /// </summary>
        [XmlAttribute("halt-on-failure")]
        public bool HaltOnFailure
        {
            get { return myHaltOnFailure; }
            set { myHaltOnFailure = value; }
        }

        /// <summary>
        /// Null means the assembly path plus ".config".
        /// </summary>
        [XmlElement("app-config")]
        public string AppConfigFile
        {
            get { return myAppConfigFile; }
            set { myAppConfigFile = value; }
        }

        [XmlElement("test-name")]
        public string TestName
        {
            get { return myTestName; }
            set { myTestName = value; }
        }

        /// <summary>
        /// Copies through XmlSerializerFactory. No field is marked XmlIgnore here, so unlike
        /// NUnitArguments.Clone nothing is set again afterwards.
        /// </summary>
        public NUnitTestArguments Clone()
        {
            return (NUnitTestArguments) XmlSerializerFactory.Clone(this);
        }

        /// <summary>
        /// Starts as an empty array, so a new group has no assemblies rather than null. The other
        /// arrays start null.
        /// </summary>
        private string[] myTestAssemblies = new string[0];
        private string[] myIncludeCategories;
        private string[] myExcludeCategories;
        private bool myHaltOnFailure;
        private string myAppConfigFile;
        private string myTestName;
    }
}
