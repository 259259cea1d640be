/*
 * Writes the host Visual Studio version and registry root suffix to the log twice: once when the
 * component's lifetime starts and again when it ends. As a result, both the start and the end of a
 * session in the log show which environment was running.
 */
#region Using Directives

using JetBrains.Application;
using JetBrains.Application.Env;
using JetBrains.DataFlow;
using JetBrains.Util;

#endregion

namespace JetBrains.VsIntegration.Application
{
  [EnvironmentComponent(Sharing.Common)]
  internal sealed class AddVsVersionToLogs
  {
    public AddVsVersionToLogs(Lifetime lifetime, IVsEnvironmentInformation vsEnvironmentInformation)
    {
      lifetime.AddBracket(
        () => Logger.LogMessage(LoggingLevel.NORMAL, "Running under VS version {0}, registry root {1}.", vsEnvironmentInformation.VsVersion4, vsEnvironmentInformation.VsRootSuffix),
        () => Logger.LogMessage(LoggingLevel.NORMAL, "Running under VS version {0}, registry root {1}.", vsEnvironmentInformation.VsVersion4, vsEnvironmentInformation.VsRootSuffix));
    }
  }
}
