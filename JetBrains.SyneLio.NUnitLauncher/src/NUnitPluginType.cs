/*
 * Fixes the name reported by PluginName to NUnitPluginName.NUnitName. The name is read once in the
 * constructor and logged at info level; the remaining behaviour is inherited from
 * NUnitPluginTypeBase.
 */
#region

using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon.NUnit;
using log4net;

#endregion

namespace JetBrains.SyneLio.NUnitLauncher
{
    [ComponentImplementation]
    public class NUnitPluginType : NUnitPluginTypeBase
    {
        private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();

        private readonly string myPluginName;

        public NUnitPluginType()
        {
            myPluginName = NUnitPluginName.NUnitName;
            LOG.InfoFormat("NUnit plugin name: {0}", myPluginName);
        }

        public override string PluginName
        {
            get { return myPluginName; }
        }
    }
}
