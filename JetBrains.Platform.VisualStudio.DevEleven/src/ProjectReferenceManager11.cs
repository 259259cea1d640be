/*
 * Keeps the references of a Visual Studio project in step with the project model, extending the
 * earlier reference manager with SDK references and hierarchy event tracking. The factory builds
 * this manager only when the DTE project exposes a VSProject, and otherwise defers to its base.
 * For WinJS and Metro-style projects, the constructor finds the References folder in the hierarchy
 * and subscribes to hierarchy events for the given lifetime. Additions, deletions and property
 * changes touching that folder then fire ReferencesChanged. SDK reference descriptors are built
 * here, and all other descriptors are built by the base class.
 */
using System;
using System.Collections.Generic;
using EnvDTE;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Caches;
using JetBrains.ProjectModel.Properties;
using JetBrains.ProjectModel.Properties.VB;
using JetBrains.ProjectModel.References.Impl;
using JetBrains.ProjectModel.Update;
using JetBrains.ProjectModel.Update.SdkReferences;
using JetBrains.Util;
using JetBrains.VsIntegration.DevTen.ProjectModel;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using JetBrains.VsIntegration.ProjectModel;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using VSLangProj;
using IProject = JetBrains.ProjectModel.IProject;
using VSProject = VSLangProj.VSProject;

namespace JetBrains.VsIntegration.DevEleven
{
  public class ProjectReferenceManager11 : ProjectReferenceManager10, IVsHierarchyEvents
  {
    /// <summary>
    /// The Reference3.RefType value that CreateReferenceDescriptor treats as an SDK reference.
    /// </summary>
    private const uint SdkReferenceType = 4;

    private readonly SdkReferenceFactory mySDKReferenceFactory;
    private readonly VsHierarchyItem myRoot;
    /// <summary>
    /// Cookie returned by AdviseHierarchyEvents. Zero means not subscribed, which lets Dispose
    /// unsubscribe at most once.
    /// </summary>
    private uint myCookie;
    /// <summary>
    /// Hierarchy item of the References folder. It is set only for projects that pass
    /// IsHierarchyEventsApplicable, and the added, deleted and property-changed handlers compare
    /// against it.
    /// </summary>
    private VsHierarchyItem myReferencesFolderHierarchyItem;

    public ProjectReferenceManager11(Lifetime lifetime, VSProjectInfo vsProjectInfo, VSProject vsPrj, ProjectModelSynchronizer projectModelSynchronizer,
      ProjectReferenceFactory projectReferenceFactory, IShellLocks locks, UnloadedProjectSupportManager unloadedProjectSupportManager,
      SdkReferenceFactory sdkReferenceFactory, ProjectFileDataCache projectFileDataCache, ProjectReferencesProvider referencesProvider)
      : base(lifetime, vsProjectInfo, vsPrj, projectModelSynchronizer, projectReferenceFactory, locks, unloadedProjectSupportManager,
      projectFileDataCache, referencesProvider)
    {
      // Other project kinds get no root, folder or subscription, so myRoot and the folder item
      // stay null for them.
      if (IsHierarchyEventsApplicable(vsProjectInfo.Project))
      {
       myRoot = new VsHierarchyItem(vsProjectInfo.VsHierarchy, VSITEMID.VSITEMID_ROOT);

        // The folder is located before subscribing, so the handlers have an item to compare with
        // as soon as events arrive.
        GetReferencesFolder(vsProjectInfo);

        // AdviseHierarchyEvents runs when the bracket opens and Dispose runs when the lifetime
        // ends, which ties the subscription to the lifetime.
        lifetime.AddBracket(AdviseHierarchyEvents, Dispose);
      }
      mySDKReferenceFactory = sdkReferenceFactory;
    }

    private void GetReferencesFolder(VSProjectInfo vsProjectInfo)
    {
      // In WinJS projects the folder is taken to be the first visible child of the root.
      if (vsProjectInfo.Project.IsWinJSProjectKind())
      {
        myReferencesFolderHierarchyItem = myRoot.GetFirstVisibleChild();
      }
      else 
      {
        // For VB projects, all children of the root are scanned by name and the first one called
        // References is used. If none matches, the loop ends and control falls through to the
        // positional rule below.
        if (vsProjectInfo.Project.ProjectProperties is VBProjectProperties)
        {
          for (VsHierarchyItem currentItem = myRoot.GetFirstChild(); !currentItem.IsNullItem; currentItem = currentItem.GetNextSibling())
          {
            var name = currentItem.GetName();
            if (name == "References")
            {
              myReferencesFolderHierarchyItem = currentItem;
              return;
            }
          }
        }
        // The default rule picks the second visible child of the root. For example, with visible
        // children A, B and C, it picks B.
        myReferencesFolderHierarchyItem = myRoot.GetFirstVisibleChild().GetNextVisibleSibling();
      }
    }

    private bool IsHierarchyEventsApplicable(IProject project)
    {
      if (project.IsWinJSProjectKind())
        return true;

      if (project.IsMetroStyleProject())
        return true;

      return false;
    }

    private void AdviseHierarchyEvents()
    {
      myRoot.Hierarchy.AdviseHierarchyEvents(this, out myCookie);
    }

    private void Dispose()
    {
      if (myCookie == 0)
        return;
      myRoot.Hierarchy.UnadviseHierarchyEvents(myCookie);
      myCookie = 0;
    }

    public override IProjectReferenceDescriptor CreateReferenceDescriptor(Reference reference, ProjectModelSynchronizer projectModelSynchronizer,
      List<string> resolvedReferences)
    {
      // A Reference3 whose RefType equals SdkReferenceType becomes an SDK descriptor built from
      // its name and path. An exception while reading these properties is logged and yields null
      // rather than a base descriptor. Every other reference goes to the base implementation.
      var test = reference as VSLangProj80.Reference3;
      try
      {
        if (test != null && test.RefType == SdkReferenceType)
          return new ProjectToSdkReferenceDescriptor(mySDKReferenceFactory, reference.Name, reference.Path);
      }
      catch (Exception e)
      {
        Logger.LogMessage("Exception while getting reference info from VS:");
        Logger.LogExceptionSilently(e);
        return null;
      }
      return base.CreateReferenceDescriptor(reference, projectModelSynchronizer, resolvedReferences);
    }

    public int OnItemAdded(uint itemidParent, uint itemidSiblingPrev, uint itemidAdded)
    {
      // Reacts only to items added directly under the References folder. The firing is routed
      // through ExecuteIfExpectingChangeOrQueue under a fixed operation name.
      if (myReferencesFolderHierarchyItem.ItemId == ((VSITEMID) itemidParent)) 
        ExecuteIfExpectingChangeOrQueue("ProjectReferenceManager.OnReferenceEvent", () => ReferencesChanged.Fire());

      return VSConstants.S_OK;
    }

    /// <summary>
    /// Appends, invalidations and icon changes are ignored; returning S_OK just acknowledges them.
    /// </summary>
    public int OnItemsAppended(uint itemidParent)
    {
      return VSConstants.S_OK;
    }

    public int OnItemDeleted(uint itemid)
    {
      // The deleted item is wrapped so that its parent can be compared with the References folder.
      var hierarchyItem = new VsHierarchyItem(myRoot.Hierarchy, (VSITEMID) itemid);
      if (hierarchyItem.GetParent().Equals(myReferencesFolderHierarchyItem))
        ExecuteIfExpectingChangeOrQueue("ProjectReferenceManager.OnReferenceEvent", () => ReferencesChanged.Fire());

      return VSConstants.S_OK;
    }

    public int OnPropertyChanged(uint itemid, int propid, uint flags)
    {
      // Here the changed item must be the References folder itself, not one of its children.
      var vsHierarchyItem = new VsHierarchyItem(myRoot.Hierarchy, (VSITEMID) itemid);
      if (vsHierarchyItem.Equals(myReferencesFolderHierarchyItem))
        ExecuteIfExpectingChangeOrQueue("ProjectReferenceManager.OnReferenceEvent", () => ReferencesChanged.Fire());
      return VSConstants.S_OK;
    }

    public int OnInvalidateItems(uint itemidParent)
    {
      return VSConstants.S_OK;
    }

    public int OnInvalidateIcon(IntPtr hicon)
    {
      return VSConstants.S_OK;
    }
  }

  [VsProjectReferenceManagerFactory]
  public class ProjectReferenceManagerFactory11 : ProjectReferenceManagerFactory10
  {
    public override IVsProjectReferenceManager Create(Lifetime lifetime, VSProjectInfo vsProjectInfo, Project vsProject, ProjectModelSynchronizer projectModelSynchronizer,
      ProjectReferenceFactory projectReferenceFactory, ChangeManager changeManager, IShellLocks locks, UnloadedProjectSupportManager unloadedProjectSupportManager,
      SdkReferenceFactory sdkReferenceFactory, ProjectFileDataCache projectFileDataCache, ProjectReferencesProvider referencesProvider)
    {
      VSProject vsPrj = null;
      // The DTE project's Object is read with exceptions ignored. A failed read, or anything that
      // is not a VSProject, leaves vsPrj null and sends creation to the base factory.
      Logger.CatchIgnore(() => vsPrj = vsProject.Object as VSProject);

      if (vsPrj == null)
        return base.Create(lifetime, vsProjectInfo, vsProject, projectModelSynchronizer, projectReferenceFactory, changeManager,
            locks, unloadedProjectSupportManager, sdkReferenceFactory, projectFileDataCache, referencesProvider);

      return new ProjectReferenceManager11(lifetime, vsProjectInfo, vsPrj, projectModelSynchronizer, projectReferenceFactory, locks,
        unloadedProjectSupportManager, sdkReferenceFactory, projectFileDataCache, referencesProvider);
    }
  }
}
