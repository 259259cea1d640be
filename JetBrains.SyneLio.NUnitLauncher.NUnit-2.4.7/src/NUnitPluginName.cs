/*
 * Supplies the fixed NUnit plugin name string "NUnit-2.4.7".
 */
namespace JetBrains.SyneLio.NUnitLauncher
{
	public class NUnitPluginName
	{
		public static string NUnitName
		{
			get { return "NUnit-2.4.7"; }
		}
	}
}
