/*
 * Reads Visual Studio hierarchy data through VsHierarchyItem, which pairs an IVsHierarchy with a
 * VSITEMID. Most of the IVsHierarchy extensions build the root item through GetRootItem (item id
 * VSITEMID_ROOT) and read one property from it, such as the type GUID, parent hierarchy,
 * side-effect flag or automation object. Several helpers turn exceptions or unusable paths into
 * null, Guid.Empty or FileSystemPath.Empty instead of letting them escape.
 * FindHierarchyItemByCanonicalName pairs ParseCanonicalName with a scan over sibling items to
 * return an item of the requested kind.
 */
using System;
using System.Linq;
using Microsoft.VisualStudio.Shell.Interop;
using JetBrains.Annotations;
using JetBrains.Interop.WinApi;
using JetBrains.ProjectModel;
using JetBrains.Util;
using JetBrains.VsIntegration.ActionManagement;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using VsConstants = Microsoft.VisualStudio.VSConstants;

namespace JetBrains.VsIntegration.ProjectModel
{
  public static class VsHierarchyEx
  {
    [CanBeNull]
    public static FileSystemPath TryGetFileSystemPath([NotNull] this VsHierarchyItem hitem)
    {
      // Returns null both when the item reports no path and when FileSystemPath rejects the
      // string.
      if (hitem == null) throw new ArgumentNullException("hitem");
      var path = hitem.GetPath();
      if (path == null)
        return null;

      try
      {
        return new FileSystemPath(path);
      }
      catch
      {
        return null;
      }
    }

    public static Guid GetGuidPropertySafe([NotNull] this VsHierarchyItem hitem, VSHPROPID propid)
    {
      if (hitem == null) throw new ArgumentNullException("hitem");
      Guid retval;
      try
      {
        // Any exception from the COM call is logged and turned into Guid.Empty, so callers compare
        // GUIDs without needing a try block.
        hitem.Hierarchy.GetGuidProperty((uint) hitem.ItemId, (int) propid, out retval);
      }
      catch (Exception e)
      {
        Logger.LogExceptionSilently(e);
        retval = Guid.Empty;
      }
      return retval;
    }

    public static bool IsMiscFilesHierarchy([NotNull] this IVsHierarchy hierarchy, VsLocalizer localizer)
    {
      if (hierarchy == null) throw new ArgumentNullException("hierarchy");
      // Reads the type GUID of the root item. The regular misc-files project is recognised by its
      // CLSID; otherwise a virtual folder counts only if its root name equals the localized
      // "Miscellaneous Files".
      var rootItem = hierarchy.GetRootItem();
      var typeGuid = rootItem.GetGuidPropertySafe(VSHPROPID.VSHPROPID_TypeGuid);
      if (typeGuid == VsConstants.CLSID_MiscellaneousFilesProject)
        return true;

      // when exporting, we can get MiscFiles as regular SUBPROJECT with a specific name but wrong GUID type
      if (typeGuid == ItemTypesGuid.VirtualFolder)
      {
        string miscFilesProjectName = localizer.LocalizeString("Miscellaneous Files");
        return rootItem.GetName() == miscFilesProjectName;
      }

      return false;
    }

    public static bool IsTopLevelHierarchy(this IVsHierarchy pHierarchy) // true for projects and misc files, false for subprojcets
    {
      // A hierarchy counts as top level when its root has no parent hierarchy or its parent is the
      // solution itself; a project nested inside another hierarchy fails both tests.
      var parentHierarchy = pHierarchy.GetRootItem().GetProperty<IVsHierarchy>(VSHPROPID.VSHPROPID_ParentHierarchy);
      return parentHierarchy == null || parentHierarchy is IVsSolution;
    }

    public static bool IsSolutionHierarchy([NotNull] this IVsHierarchy hierarchy)
    {
      if (hierarchy == null) throw new ArgumentNullException("hierarchy");
      return hierarchy is IVsSolution;
    }

    [NotNull]
    public static VsHierarchyItem GetRootItem([NotNull] this IVsHierarchy hierarchy)
    {
      if (hierarchy == null) throw new ArgumentNullException("hierarchy");
      return VsHierarchyItem.CreateRoot(hierarchy);
    }

    /// <summary>
    /// Workaround for Visual Quick Launch, 
    /// see http://blogs.msdn.com/b/vsx/archive/2012/07/11/hasenumerationsideeffects-property.aspx
    /// </summary>
    /// <returns><c>true</c> if hierarchy has side effects - avoid enumerating its items!</returns>
    public static bool IsHierarchyWithSideEffects([NotNull] this IVsHierarchy hierarchy)
    {
      if (hierarchy == null) throw new ArgumentNullException("hierarchy");
      return hierarchy.GetRootItem().GetProperty<bool>(VSHPROPID.VSHPROPID_HasEnumerationSideEffects);
    }

    [NotNull]
    public static FileSystemPath GetProjectFilePath([NotNull] this IVsHierarchy hierarchy)
    {
      if (hierarchy == null) throw new ArgumentNullException("hierarchy");
      // Hierarchies that are not IVsProject have no project document, so they fall through to
      // FileSystemPath.Empty.
      var vsProject = hierarchy as IVsProject;
      
      if (vsProject != null)
      {
        string projectPath;
        // Asks for the document of the root item, which for a project is its project file.
        vsProject.GetMkDocument((uint) VSITEMID.VSITEMID_ROOT, out projectPath);
        if (projectPath == null)
        {
          // With no document path, the root name is tried as a path; if the name is null or
          // unparsable, the result stays FileSystemPath.Empty.
          var path = FileSystemPath.Empty;
          var name = hierarchy.GetRootItem().GetName();
          if (name != null)
          {
            try
            {
              path = new FileSystemPath(name);
            }
            catch (Exception ex)
            {
              Logger.DropException(ex);
            }
          }
          return path;
        }
        return new FileSystemPath(projectPath);
      }

      return FileSystemPath.Empty;
    }

    [CanBeNull]
    public static string GetProjectTypeGuidsString([CanBeNull] IVsHierarchy hierarchy)
    {
      // A null hierarchy or one without aggregation support gives null rather than an empty
      // string.
      var aggregatableProject = hierarchy as IVsAggregatableProject;
      if (aggregatableProject == null) return null;

      string projectTypeGuids;
      aggregatableProject.GetAggregateProjectTypeGuids(out projectTypeGuids);
      return projectTypeGuids;
    }

    public static bool IsPartOfSolution(this IVsHierarchy vsHierarchy, IVsSolution vsSolution, VsLocalizer localizer)
    {
      if (vsHierarchy.IsMiscFilesHierarchy(localizer))
        return true;

      // EPF_ALLPROJECTS enumerates every project, so the empty type GUID does not filter anything.
      Guid guidProjType = Guid.Empty;
      IEnumHierarchies hierarchies;
      HResultHelpers.Assert(vsSolution.GetProjectEnum((uint) __VSENUMPROJFLAGS.EPF_ALLPROJECTS, ref guidProjType, out hierarchies), "Failed to enum the projects.");
      // Each enumerated hierarchy is compared by reference against the given one.
      return VSProjectUtil.Enumerate(hierarchies).Any(hiero => hiero == vsHierarchy);
    }

    [CanBeNull]
    public static EnvDTE.Project GetExtProject([NotNull] this IVsHierarchy hierarchy)
    {
      return hierarchy.GetRootItem().GetProperty<EnvDTE.Project>(VSHPROPID.VSHPROPID_ExtObject);
    }

    /// <summary>
    /// Returns an item in the hierarchy by given canonical name (see http://msdn.microsoft.com/en-us/library/bb146313.aspx)
    /// </summary>
    [CanBeNull]
    public static VsHierarchyItem FindHierarchyItemByCanonicalName([NotNull] this IVsHierarchy hierarchy, string canonicalName, bool isFileExpected)
    {
      uint curItemId;
      int result;
      try
      {
        // A failed HRESULT means the name matches no item.
        result = hierarchy.ParseCanonicalName(canonicalName, out curItemId);
        if (HResultHelpers.FAILED(result))
          return null;
      }
      catch (Exception ex)
      {
        // some implementations of |ParseCanonicalName| may raise |ArgumentException| thus removing
        // the possibility to detect whether the caller-specified canonical name is invalid
        Logger.LogExceptionSilently(ex);
        return null;
      }
      VsHierarchyItem hadPath = new VsHierarchyItem(hierarchy, (VSITEMID) curItemId);
      // Even a successful parse can yield VSITEMID_NIL, which is treated as not found.
      if (hadPath.IsNullItem)
        return null;

      // A file request accepts only physical files; a folder request accepts physical folders,
      // subprojects and virtual folders.
      var expectedTypes = isFileExpected
        ? new[] {ItemTypesGuid.PhysicalFile}
        : new[] {ItemTypesGuid.PhysicalFolder, ItemTypesGuid.SubProject, ItemTypesGuid.VirtualFolder};
      var type = hadPath.GetGuidPropertySafe(VSHPROPID.VSHPROPID_TypeGuid);
      if (expectedTypes.Contains(type)) return hadPath;

      // When the parsed item has the wrong kind, its siblings are scanned for another item whose
      // canonical name is the same path and whose type fits, for example a folder and a file that
      // share one canonical name. A name that does not parse as a path returns null.
      var cn = FileSystemPath.TryParse(canonicalName);
      if (cn.IsNullOrEmpty()) return null;
      var parent = hadPath.GetParent();
      var item = parent.GetFirstChild();
      while (!item.IsNullItem)
      {
        var cname = FileSystemPath.TryParse(item.GetCanonicalName());
        if (cn != cname) { item = item.GetNextSibling(); continue; }
        type = item.GetGuidPropertySafe(VSHPROPID.VSHPROPID_TypeGuid);
        if (expectedTypes.Contains(type)) return item;
        item = item.GetNextSibling();
      }

      // If no sibling fits, the item from the parse is returned even though its type did not
      // match.
      return hadPath;
    }
  }

  /// <summary>
  /// Represents the Visual Studio combination of In-Process Server Object (@see |IVsHierarchy|)
  /// and Item Id (@see |VSITEMID|).
  /// </summary>
  public class VsHierarchyItem : IEquatable<VsHierarchyItem>
  {
    /// <summary>
    /// Never null; the constructor rejects null, so equality and hashing can use it without checks.
    /// </summary>
    [NotNull]
    private readonly IVsHierarchy myHierarchy;

    private readonly VSITEMID myItemId;

    public VsHierarchyItem([NotNull] IVsHierarchy hierarchy, VSITEMID itemid)
    {
      if (hierarchy == null) throw new ArgumentNullException("hierarchy");
      myHierarchy = hierarchy;
      myItemId = itemid;
    }

    [NotNull]
    public IVsHierarchy Hierarchy
    {
      get { return myHierarchy; }
    }

    public bool IsNullItem
    {
      get { return ItemId == VSITEMID.VSITEMID_NIL; }
    }

    public bool IsRootItem
    {
      get { return ItemId == VSITEMID.VSITEMID_ROOT; }
    }

    public bool IsSelectionItem
    {
      get { return ItemId == VSITEMID.VSITEMID_SELECTION; }
    }

    public VSITEMID ItemId
    {
      get { return myItemId; }
    }

    [NotNull]
    public static VsHierarchyItem CreateRoot([NotNull] IVsHierarchy hierarchy)
    {
      return new VsHierarchyItem(hierarchy, VSITEMID.VSITEMID_ROOT);
    }

    public static bool operator ==(VsHierarchyItem left, VsHierarchyItem right)
    {
      // object.Equals handles null operands first, so two nulls are equal and null never equals an
      // item.
      return Equals(left, right);
    }

    public static explicit operator VSITEMSELECTION(VsHierarchyItem hitem)
    {
      return new VSITEMSELECTION
             {
                pHier = hitem.Hierarchy, itemid = (uint) hitem.ItemId
             };
    }

    public static explicit operator VsHierarchyItem(VSITEMSELECTION sel)
    {
      // The constructor throws ArgumentNullException when the selection carries no hierarchy.
      return new VsHierarchyItem(sel.pHier, (VSITEMID) sel.itemid);
    }

    public static bool operator !=(VsHierarchyItem left, VsHierarchyItem right)
    {
      return !Equals(left, right);
    }

    [CanBeNull]
    public static VsHierarchyItem TryCreate([CanBeNull] IVsHierarchy hierarchy, VSITEMID itemid)
    {
      return hierarchy == null ? null : new VsHierarchyItem(hierarchy, itemid);
    }

    [NotNull]
    public VsHierarchyItem GetItem(VSITEMID itemid)
    {
      // Builds an item on the same hierarchy without checking whether the id exists there.
      return new VsHierarchyItem(Hierarchy, itemid);
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      // Requires the exact type, so an instance of a derived class never equals a base
      // VsHierarchyItem.
      if (obj.GetType() != typeof (VsHierarchyItem)) return false;
      return Equals((VsHierarchyItem) obj);
    }

    public override int GetHashCode()
    {
      unchecked
      {
        // Mixes the hierarchy hash, multiplied by 397, with the item id hash; unchecked lets the
        // multiplication wrap instead of throwing.
        return (myHierarchy.GetHashCode()*397) ^ myItemId.GetHashCode();
      }
    }

    public override string ToString()
    {
      // The hierarchy is shown by its hash code as eight hex digits, followed by the item id's own
      // text.
      return string.Format("VsHierarchyItem({0:X8}, {1})", (uint) Hierarchy.GetHashCode(), ItemId);
    }

    public bool Equals(VsHierarchyItem other)
    {
      if (ReferenceEquals(null, other)) return false;
      if (ReferenceEquals(this, other)) return true;
      // Two items are equal when their hierarchies are equal and they have the same item id, so
      // the same id in two different hierarchies stays distinct.
      return Equals(other.myHierarchy, myHierarchy) && other.myItemId.Equals(myItemId);
    }
  }
}
