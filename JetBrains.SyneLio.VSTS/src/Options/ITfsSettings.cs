/*
 * Declares a settings contract with one read-write flag for turning support on or off.
 */
namespace JetBrains.SyneLio.VSTS.Options
{
  public interface ITfsSettings
  {
    bool SupportEnabled { get; set; }
  }
}
