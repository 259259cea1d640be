using System.Reflection;

namespace JetBrains.SyneLio.NUnitCommon.NUnit
{
    public class NUnitVSTSUtil
    {
        private const string VSTS_FRAMEWORK =
            "Microsoft.VisualStudio.QualityTools.UnitTestFramework, Version=8.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";

        /// <summary>
        /// True when the Visual Studio unit test framework can be loaded on this machine.
        /// </summary>
        public static bool PresentVSTS
        {
            get
            {
                try
                {
                    return Assembly.Load(VSTS_FRAMEWORK) != null;
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
