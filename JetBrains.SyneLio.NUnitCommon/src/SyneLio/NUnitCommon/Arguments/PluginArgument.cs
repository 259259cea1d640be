/*
 * One plugin's entry in a test run: a name and an arbitrary XML element of arguments, serialized
 * as the name and allreadyLoaded attributes plus an args child. Copies are made by an XML round
 * trip through XmlSerializerFactory, and names compare without regard to letter case.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace JetBrains.SyneLio.NUnitCommon.Arguments
{
    [Serializable][XmlRoot("plug-in")]
    public class PluginArgument : IPluginArgument
    {
        [XmlAttribute("name")]
        public String PluginName
        {
            get { return myPluginName; }
            set { myPluginName = value; }
        }
        
        [XmlElement("args")]
        public XmlElement Arguments
        {
            get { return myArguments; }
            set { myArguments = value; }
        }

        [XmlAttribute("allreadyLoaded")]
        public bool AllreadyLoaded
        {
            get
            {
                return myAllreadyLoaded;
            }
            set
            {
                myAllreadyLoaded = value;
            }
        }

        public PluginArgument Clone()
        {
            return (PluginArgument) XmlSerializerFactory.Clone(this);
        }

        public bool EqualName(String name)
        {
            // Both sides are lowered first, so "NUnit" matches "nunit"; a null name on either side
            // throws.
            return PluginName.ToLower().Equals(name.ToLower());
        }

        #region Private data members
        private string myPluginName;
        private XmlElement myArguments;
        private bool myAllreadyLoaded;

        #endregion
    }
}
