using JetBrains.SyneLio.JetIntegration;
using JetBrains.SyneLio.RsFacade;
using JetBrains.SyneLio.TestsSupport;

namespace JetBrains.SyneLio.RsIntegration
{
  /// <summary>
  /// The per-solution integration with the other IDE product: its plug-in state for the options page, the tests
  /// support it forwards, and the log facade its plug-in calls back.
  /// </summary>
  public interface IRsIntegrationManager : IJetPluginManager, ITestsSupportProvider, ISyneLioFacade
  {
  }
}
