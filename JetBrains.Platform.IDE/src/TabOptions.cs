/*
 * Three tab modes: a normal tab, a provisional tab, or the default.
 */
namespace JetBrains.IDE
{
  public enum TabOptions
  {
    NormalTab,
    ProvisionTab,
    Default
  }
}
