namespace JetBrains.SyneLio.NUnitLauncher
{
  public class NUnitPluginName
  {
    public static string NUnitName
    {
      get
      {
        // Fixed name that identifies this runner.
        return "NUnit-2.2.9-VSTS-9.0";
      }
    }
  }
}
