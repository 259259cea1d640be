/*
 * Supplies the fixed plugin name string that identifies the NUnit integration.
 */
namespace JetBrains.SyneLio.NUnitLauncher
{
  public class NUnitPluginName
  {
    public static string NUnitName
    {
      get {return "NUnit-2.6.0";}
    }
  }
}
