using System;
using JetBrains.SyneLio.NUnitCommon.Arguments;

namespace JetBrains.SyneLio.NUnitCommon.NUnit
{
    /// <summary>
    /// Plug-in type whose settings are NUnitArguments; subclasses give the plug-in name.
    /// </summary>
    [Serializable]
    public abstract class NUnitPluginTypeBase : PluginType
    {
        protected override Type PluginClass
        {
            get { return typeof (NUnitArguments); }
        }

        /// <summary>
        /// Returns null when the arguments hold no entry of this plug-in.
        /// </summary>
        public new NUnitArguments Load(ITestRunArguments args)
        {
            var result = (NUnitArguments) base.Load(args);
            if (result != null)
                result.PluginNameInternal = PluginName;
            return result;
        }

        public PluginArgument Save(NUnitArguments args)
        {
            return base.Save(args);
        }

        /// <summary>
        /// Saves under another plug-in name, e.g. the runner a selector chose.
        /// </summary>
        public PluginArgument Save(NUnitArguments args, string pluginName)
        {
            var arg = Save(args);
            arg.PluginName = pluginName;
            return arg;
        }
    }
}
