/*
 * While the solution is alive, tells the Visual Studio file-change service to ignore the
 * solution's cache folder, and tells it to stop ignoring it when the lifetime ends. Both calls go
 * through Logger.Catch, so a failure is logged rather than thrown.
 */
namespace Microsoft.Internal.VisualStudio.Shell.Interop
{
  using EnvDTE;
  using JetBrains.DataFlow;
  using JetBrains.ProjectModel;
  using JetBrains.ProjectModel.Caches;
  using Microsoft.VisualStudio;
  using Microsoft.VisualStudio.Shell;
  using Microsoft.VisualStudio.Shell.Interop;

  [SolutionComponent]
  public class VsFileChangeIgnoreReSharperCacheFolder
  {
    private readonly IVsFileChangeExPrivate myService;

    public VsFileChangeIgnoreReSharperCacheFolder(
      IVsFileChangeExPrivate service,
      Lifetime lifetime,
      ISolution solution,
      ISolutionCachesConfiguration configuration)
    {
      myService = service;
      var cacheFolder = configuration.GetSolutionCacheFolder(solution).FullPath;
      JetBrains.Util.Logger.Catch(() => myService.IgnoreDir(cacheFolder, true));
      // Undoes the ignore with the same captured path, so the folder unregistered matches the one
      // registered.
      lifetime.AddAction(delegate { JetBrains.Util.Logger.Catch(() => myService.IgnoreDir(cacheFolder, false)); });
    }
  }
}
