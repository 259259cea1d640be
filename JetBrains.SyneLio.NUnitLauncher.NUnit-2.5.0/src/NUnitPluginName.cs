/*
 * Provides the fixed name string of this NUnit launcher plugin.
 */
namespace JetBrains.SyneLio.NUnitLauncher
{
  public class NUnitPluginName
  {
    public static string NUnitName
    {
      get
      {
        return "NUnit-2.5.0";
      }
    }
  }
}
