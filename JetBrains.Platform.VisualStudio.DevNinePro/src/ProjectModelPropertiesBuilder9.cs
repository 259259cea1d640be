/*
 * Fills project file property data for a Visual Studio hierarchy item, using web-site file
 * properties when the item's browse object exposes them and the base builder otherwise. For
 * dependent web files it records the parent's file name; for member items it copies the custom
 * tool settings.
 */
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Properties;
using JetBrains.Util;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using JetBrains.VsIntegration.ProjectModel;
using Microsoft.VisualStudio.Shell.Interop;
using VsWebSite90;

namespace JetBrains.VsIntegration.DevNine.ProjectModel
{
  [SolutionInstanceComponent]
  public class ProjectModelPropertiesBuilder9: ProjectModelPropertiesBuilder
  {
    protected override void ProcessProperties(VsHierarchyItem hitem, IProjectFilePropertiesData projectFileProperties)
    {
      object res = hitem.GetProperty<object>(VSHPROPID.VSHPROPID_BrowseObject);
      // Any other browse object, including null, gets the base handling instead.
      if (res is WebFileProperties2  webFileProperties)
      {
        ProcessWebFileProperties(hitem, webFileProperties, projectFileProperties);
      }
      else
        base.ProcessProperties(hitem, projectFileProperties);
    }

    static void ProcessWebFileProperties(VsHierarchyItem hitem, WebFileProperties2 webFileProperties,
      IProjectFilePropertiesData projectFileProperties)
    {
      try
      {
        if (webFileProperties.IsDependentFile)
        {
          VsHierarchyItem parent = hitem.GetParent();
          if (!parent.IsNullItem)
          {
            // A hierarchy that isn't an IVsProject throws here, and the catch below leaves
            // DependsUponItemName unset.
            var vsProject = (IVsProject)hitem.Hierarchy;
            string parentFullPath;
            vsProject.GetMkDocument((uint)parent.ItemId, out parentFullPath);
            // Only the file name is stored, e.g. C:\site\Default.aspx gives Default.aspx.
            if (parentFullPath != null)
              projectFileProperties.DependsUponItemName = new FileSystemPath(parentFullPath).Name;
          }
        }
        // Items that aren't project members keep no custom tool values.
        if (!hitem.IsNonMemberItem())
        {
          projectFileProperties.CustomTool = webFileProperties.CustomTool;
          projectFileProperties.IsCustomToolOutput = webFileProperties.IsCustomToolOutput;
          projectFileProperties.CustomToolNamespace = webFileProperties.CustomToolNamespace;
          projectFileProperties.CustomToolOutput = webFileProperties.CustomToolOutput;
        }
      }
      catch (System.Exception ex)
      {
        // Failures are logged without rethrowing, so values assigned before the failure stay set.
        Logger.LogExceptionSilently(ex);
      }

    }
  }
}
