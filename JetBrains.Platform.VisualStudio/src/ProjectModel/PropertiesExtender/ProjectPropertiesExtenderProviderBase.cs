/*
 * Supplies Visual Studio with property extenders for projects known to the solution model.
 * CanExtend and GetExtender both turn the extendee object, a VSLangProj ProjectProperties or a
 * WebSiteProperties, into an opened IProject through FindProject while holding the shell read
 * lock. GetExtender caches the created extender in the project's data, so one extender is reused
 * per project and provider. Subclasses supply CreateExtender and may narrow IsSuitableProject.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using EnvDTE;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.ProjectModel;
using JetBrains.Util;
using JetBrains.Util.dataStructures;
using JetBrains.VsIntegration.Interop;
using VsWebSite;
using Guid = System.Guid;

namespace JetBrains.VsIntegration.ProjectModel.PropertiesExtender
{
  /// <summary>
  /// Provides extenders for user-defined properties (http://msdn.microsoft.com/en-gb/library/envdte.iextenderprovider.aspx)
  /// </summary>
  [ComVisible(true)]
  public abstract class ProjectPropertiesExtenderProviderBase : IExtenderProvider
  {
    /// <summary>
    /// Per-provider key under which the extender is stored in the project's data.
    /// </summary>
    private readonly Key<object> myExtenderKey;

    protected ProjectPropertiesExtenderProviderBase()
    {
      myExtenderKey = new Key<object>(GetType().Name);
    }

    /// <summary>
    /// Provides an extender object.
    /// Extender is extended by Visual Studio and is shown in Properties Browser
    /// </summary>
    [CanBeNull]
    public object GetExtender(string categoryID, string extenderName, object extendeeObject, IExtenderSite extenderSite, int cookie)
    {
      object extender = null;

      // Without the platform instance no components can be resolved, so nothing is extended.
      if (!PlatformObsoleteStatics.HasInstance)
        return null;

      // The lambda runs under the read lock; its result leaves through the captured extender
      // variable.
      VSExtenderUtils.ExecuteReadLock(PlatformObsoleteStatics.Instance.GetComponent<IShellLocks>(), "VSCSharpProjectPropertiesExtenderProvider.GetExtender", () =>
        {
          IProject project = FindProject(extendeeObject);
          if (project == null || !IsSuitableProject(project))
            return;

          // A cached extender is returned as is, so CreateExtender runs only when none is stored
          // for this project.
          extender = project.GetData(myExtenderKey);
          if (extender != null)
            return;

          extender = CreateExtender(extenderSite, cookie, project);

          // protects object from GC when GC is triggered, but VS is still holding RCW 
          Marshal.GetIUnknownForObject(extender);

          project.PutData(myExtenderKey, extender);
        });

      return extender;
    }

    protected abstract ProjectPropertiesExtenderBase CreateExtender(IExtenderSite extenderSite, int cookie, IProject project);

    /// <summary>
    /// Default accepts every project found.
    /// </summary>
    protected virtual bool IsSuitableProject(IProject project)
    {
      return true;
    }

    /// <summary>
    /// Determines if this object can be extended
    /// </summary>
    public bool CanExtend(string categoryID, string extenderName, object extendeeObject)
    {
      if (!PlatformObsoleteStatics.HasInstance)
        return false;

      var plarform = PlatformObsoleteStatics.Instance;
      // Only CanExtend consults this switch; when it is off, CanExtend returns false before taking
      // the lock.
      if (!plarform.GetComponent<PropertiesExtenderProviderManager>().ExtendersAllowed.Value)
        return false;

      var canExtend = false;
      VSExtenderUtils.ExecuteReadLock(plarform.GetComponent<IShellLocks>(), "VSCSharpProjectPropertiesExtenderProvider.CanExtend", () =>
        {
          IProject project = FindProject(extendeeObject);
          canExtend = project != null && IsSuitableProject(project);
        });
      
      return canExtend;
    }

    /// <summary>
    /// Finds a <see cref="IProject"/> based on the properties instance obtained via VS shell
    /// </summary>
    public static IProject FindProject(object extendeeObject)
    {
      if (!PlatformObsoleteStatics.HasInstance)
        return null;

      var solution = PlatformObsoleteStatics.Instance.GetComponent<VSSolutionManager>().CurrentSolution;
      if (solution == null)
        return null;

      // Only project properties and web site properties are recognized; any other extendee yields
      // null.
      var projectProperties = extendeeObject as VSLangProj.ProjectProperties;
      if (projectProperties != null)
      {
        var relativeLocation = projectProperties.FileName;
        if (string.IsNullOrEmpty(relativeLocation))
          return null;

        var projectDir = FileSystemPath.TryParse(projectProperties.FullPath);
        if (projectDir.IsEmpty)
          return null;

        // FileName is combined with the FullPath directory, e.g. C:\Src\App\ and App.csproj give
        // C:\Src\App\App.csproj.
        var projectLocation = projectDir.Combine(relativeLocation);
        var items = solution.FindProjectItemsByLocation(projectLocation);
        foreach (var avsFile in items.OfType<IProjectFile>())
        {
          IProject project = avsFile.GetProject();
          // The item must be its project's own project file and the project must be opened, which
          // excludes other items found at the same location.
          if (project != null && project.ProjectFile == avsFile && project.IsOpened)
            return project;
        }

        return null;
      }

      var webSiteProperties = extendeeObject as WebSiteProperties;
      if (webSiteProperties != null)
      {
        var siteDir = FileSystemPath.TryParse(webSiteProperties.FullPath);
        if (siteDir.IsNullOrEmpty())
          return null;

        var items = solution.FindProjectItemsByLocation(siteDir);
        // Web sites are matched by directory; the first web-site-kind project there is taken, and
        // only if it is opened.
        var project = items.OfType<IProject>().FirstOrDefault(p => p.ProjectKind == ProjectKind.WEB_SITE);

        return project != null && project.IsOpened ? project : null;
      }

      return null;
    }
  }
}
