/*
 * Base for a plugin's typed settings stored inside TestRunArguments. Save serializes a settings
 * object into a PluginArgument tagged with PluginName, which the caller still has to add to the
 * arguments. Load looks the plugin up by that name and deserializes its XML back into PluginClass,
 * returning null when the plugin is absent.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace JetBrains.SyneLio.NUnitCommon.Arguments
{
    [Serializable]
    public abstract class PluginType
    {
        protected abstract Type PluginClass
        {
            get;
        }

        [XmlIgnore]
        public abstract String PluginName
        {
            get;
        }

        protected PluginArgument Save(Object settings)
        {
            return new PluginArgument
                        {
                            Arguments = XmlSerializerFactory.SaveXmlObject(settings),
                            PluginName = PluginName
                        };
        }


        public Object Load(ITestRunArguments args)
        {
            var plugin = FindPlugin(args);
            return plugin != null ? Load(plugin.Arguments) : null;
        }

        private IPluginArgument FindPlugin(ITestRunArguments args)
        {
            return args.GetPlugin(PluginName);
        }

        public bool ContainsPlugin(ITestRunArguments args)
        {
            return FindPlugin(args) != null;
        }

        public void RemovePlugin(TestRunArguments args)
        {
            args.RemovePlugin(PluginName);
        }
        
        /// <summary>
        /// Overridable so a subclass can read the XML its own way.
        /// </summary>
        protected virtual Object Load(XmlElement element)
        {
            return XmlSerializerFactory.LoadXmlObject(PluginClass, element);
        }
    }
}
