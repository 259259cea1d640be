/*
 * Tells the exception reporting layer whether to store exceptions: only when the Visual Studio
 * root suffix is null or empty, so an instance running under any non-empty root suffix stores
 * none.
 */
using JetBrains.Application;
using JetBrains.Application.ExceptionReport;
using JetBrains.VsIntegration.Application;

namespace JetBrains.VsIntegration
{
  [ShellComponent]
  public class VsExceptionStorageBehavior : IExceptionStorageBehavior
  {
    private const bool StoreInExperimentalHive = false;
    private readonly IVsEnvironmentInformation myVSEnvironmentInformation;

    public VsExceptionStorageBehavior(IVsEnvironmentInformation vsEnvironmentInformation)
    {
      myVSEnvironmentInformation = vsEnvironmentInformation;
    }

    public bool StoreExceptions
    {
      get
      {
        if (!string.IsNullOrEmpty(myVSEnvironmentInformation.VsRootSuffix))
          return false;

        return true;
      }
    }
  }
}
