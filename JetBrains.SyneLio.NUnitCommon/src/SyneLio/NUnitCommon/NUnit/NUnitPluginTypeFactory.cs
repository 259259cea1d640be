/*
 * Makes an NUnit plug-in type whose plug-in name is exactly the version label it is given.
 */
using System;
using JetBrains.Container;

namespace JetBrains.SyneLio.NUnitCommon.NUnit
{
    /// <summary>
    /// Gives the plug-in type for an NUnit version label such as "NUnit-2.6.0".
    /// </summary>
    [ComponentImplementation]
    public class NUnitPluginTypeFactory
    {
        public NUnitPluginTypeBase GetPluginType(string version)
        {
            // Each call makes a new instance. The label is not checked, so a null label gives a
            // null plug-in name.
            return new NamedPluginType(version);
        }

        [Serializable]
        private class NamedPluginType : NUnitPluginTypeBase
        {
            private readonly string myPluginName;

            public NamedPluginType(string pluginName)
            {
                myPluginName = pluginName;
            }

            /// <summary>
            /// Replaces the base's name with the label passed in.
            /// </summary>
            public override string PluginName
            {
                get { return myPluginName; }
            }
        }
    }
}
