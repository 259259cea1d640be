/*
 * Extension methods that read Visual Studio hierarchy properties for one item and walk the item
 * tree. GetProperty is the base: it queries the item's hierarchy, casts the result, and turns any
 * exception into a logged default, so callers see null, false or VSITEMID_NIL instead of failures.
 * GetVsitemidProperty normalises differently boxed item ids, and the parent, child and sibling
 * helpers hand those ids to GetItem. Children and VisibleChildren chain first-child and
 * next-sibling calls until a null item appears. The canonical name and path lookups call the
 * hierarchy or its IVsProject interface directly.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.ProjectModel;
using JetBrains.Util;
using JetBrains.VsIntegration.Interop;
using JetBrains.VsIntegration.Interop.Declarations;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using Microsoft.VisualStudio.Shell.Interop;
using ErrorHandler=Microsoft.VisualStudio.ErrorHandler;

namespace JetBrains.VsIntegration.ProjectModel {
  public static class VsHierarchyItemEx {
    /// <summary>
    /// Return <c>null</c> if some exception occured
    /// </summary>
    [CanBeNull]
    public static T GetProperty<T>([NotNull] this VsHierarchyItem item, VSHPROPID propid) {
      if (item == null) throw new ArgumentNullException("item");
      Object propertyValue;
      try {
        // The status code returned by the call is not checked; only the out value decides the
        // result.
        item.Hierarchy.GetProperty((uint) item.ItemId, (int) propid, out propertyValue);
        // A null value gives default(T). A value of another type throws InvalidCastException,
        // which the catch logs and also turns into default(T); for example, T=bool on a non-bool
        // value yields false.
        return propertyValue != null ? (T) propertyValue : default(T);
      } catch (Exception ex) {
        Logger.DropException(ex);
        return default(T);
      }
    }

    /// <summary>
    /// Item ids come back boxed in different shapes. Int32 and pointer-sized values are cut to 32
    /// bits through uint, so Int32 -2 becomes 0xFFFFFFFE. A missing or failed property yields
    /// VSITEMID_NIL.
    /// </summary>
    public static unsafe VSITEMID GetVsitemidProperty([NotNull] this VsHierarchyItem hitem, VSHPROPID propid) {
      if (hitem == null) throw new ArgumentNullException("hitem");
      var propetyValue = GetProperty<Object>(hitem, propid);
      if (propetyValue == null) return VSITEMID.VSITEMID_NIL;
      if (propetyValue is Int32) return (VSITEMID) (uint) (Int32) propetyValue;
      if (propetyValue is IntPtr) return (VSITEMID) (uint) ((IntPtr) propetyValue).ToInt64();
      if (propetyValue is UIntPtr) return (VSITEMID) (uint) ((UIntPtr) propetyValue).ToUInt64();
      // Any other boxed number is widened to long, and the long's memory is then read directly as
      // a VSITEMID, so no checked conversion runs on the value.
      long val = Convert.ToInt64(propetyValue);
      return *(VSITEMID*) &val;
    }

    [NotNull]
    public static VsHierarchyItem GetParent(
      [NotNull] this VsHierarchyItem hitem) {
      if (hitem == null) throw new ArgumentNullException("hitem");
      // Resolves the item whose id the hierarchy reports under VSHPROPID_LAST; a missing property
      // gives VSITEMID_NIL to GetItem.
      return hitem.GetItem(hitem.GetVsitemidProperty(VSHPROPID.VSHPROPID_LAST));
    }

    [NotNull]
    public static VsHierarchyItem GetParentFolder(
      [NotNull] this VsHierarchyItem hitem) {
      if (hitem == null) throw new ArgumentNullException("hitem");

      VsHierarchyItem parent = hitem.GetParent();
      // Climbs past ancestors typed as physical files, so a file nested under another file
      // resolves to the folder or project above it. The loop stops at a null item if the top is
      // passed.
      while (!parent.IsNullItem
             && VsHierarchyEx.GetGuidPropertySafe(parent, VSHPROPID.VSHPROPID_TypeGuid) == ItemTypesGuid.PhysicalFile) {
        parent = parent.GetParent();
      }
      return parent;
    }

    [NotNull]
    public static VsHierarchyItem GetFirstChild([NotNull] this VsHierarchyItem hitem) {
      if (hitem == null) throw new ArgumentNullException("hitem");

      VsHierarchyItem firstChild =
        hitem.GetItem(GetVsitemidProperty(hitem, VSHPROPID.VSHPROPID_FirstChild));

      // A hierarchy that reports the item as its own first child is treated as having none;
      // without this, Children would yield the same item forever.
      return firstChild == hitem
               ? hitem.GetItem(VSITEMID.VSITEMID_NIL)
               : firstChild;
    }


    [NotNull]
    public static VsHierarchyItem GetFirstVisibleChild([NotNull] this VsHierarchyItem hitem) {
      if (hitem == null) throw new ArgumentNullException("hitem");

      VsHierarchyItem firstVisibleChild =
        hitem.GetItem(GetVsitemidProperty(hitem, VSHPROPID.VSHPROPID_FirstVisibleChild));

      // Same self-reference guard as GetFirstChild, applied to the visible-only tree.
      return firstVisibleChild == hitem
               ? hitem.GetItem(VSITEMID.VSITEMID_NIL)
               : firstVisibleChild;
    }

    [NotNull]
    public static VsHierarchyItem GetNextSibling([NotNull] this VsHierarchyItem hitem) {
      if (hitem == null) throw new ArgumentNullException("hitem");
      VsHierarchyItem nextSibling =
        hitem.GetItem(GetVsitemidProperty(hitem, VSHPROPID.VSHPROPID_NextSibling));
      // An item that names itself as next sibling ends the chain, which keeps the Children loop
      // from repeating one item endlessly.
      return nextSibling == hitem
               ? hitem.GetItem(VSITEMID.VSITEMID_NIL)
               : nextSibling;
    }

    [NotNull]
    public static VsHierarchyItem GetNextVisibleSibling([NotNull] this VsHierarchyItem hitem) {
      if (hitem == null) throw new ArgumentNullException("hitem");
      VsHierarchyItem nextVisibleSibling =
        hitem.GetItem(GetVsitemidProperty(hitem, VSHPROPID.VSHPROPID_NextVisibleSibling));
      return nextVisibleSibling == hitem
               ? hitem.GetItem(VSITEMID.VSITEMID_NIL)
               : nextVisibleSibling;
    }

    [NotNull, MustUseReturnValue]
    public static IEnumerable<VsHierarchyItem> Children([NotNull] this VsHierarchyItem hitem) {
      if (hitem == null) throw new ArgumentNullException("hitem");

      // This is an iterator, so the null check and every hierarchy query run only when the caller
      // enumerates, against the tree as it is at that moment.
      for (VsHierarchyItem childHItem = hitem.GetFirstChild();
           !childHItem.IsNullItem;
           childHItem = childHItem.GetNextSibling()) {
        yield return childHItem;
      }
    }

    public static bool IsSolutionHierarchyItem([NotNull] this VsHierarchyItem hitem) {
      if (hitem == null) throw new ArgumentNullException("hitem");
      return hitem.IsRootItem && VsHierarchyEx.IsSolutionHierarchy(hitem.Hierarchy);
    }

    public static bool IsNonMemberItem([NotNull] this VsHierarchyItem hitem) {
      if (hitem == null) throw new ArgumentNullException("hitem");
      // A missing property or a non-bool value reads as false through GetProperty's default.
      return GetProperty<bool>(hitem, VSHPROPID.VSHPROPID_IsNonMemberItem);
    }

    [CanBeNull]
    public static string GetName([NotNull] this VsHierarchyItem hitem) {
      if (hitem == null) throw new ArgumentNullException("hitem");
      return GetProperty<string>(hitem, VSHPROPID.VSHPROPID_ProjectName);
    }

    [CanBeNull]
    public static string GetCanonicalName([NotNull] this VsHierarchyItem hitem) {
      if (hitem == null) throw new ArgumentNullException("hitem");
      string canonicalName;
      hitem.Hierarchy.GetCanonicalName((uint) hitem.ItemId, out canonicalName);
      return canonicalName;
    }

    [CanBeNull]
    public static string GetPath([NotNull] this VsHierarchyItem hitem) {
      if (hitem == null) throw new ArgumentNullException("hitem");

      // For the root, the project directory property is preferred; if it is absent, the code falls
      // back to the project document below.
      if (hitem.ItemId == VSITEMID.VSITEMID_ROOT) {
        string projectDir = hitem.GetProperty<string>(VSHPROPID.VSHPROPID_ProjectDir);
        if (projectDir != null)
          return projectDir;
      }

      string mkDoc = null;
      try {
        IVsProject vsProject = hitem.Hierarchy as IVsProject;
        // A hierarchy without IVsProject has no document path, so the result is null.
        if (vsProject == null) return null;
        vsProject.GetMkDocument((uint) hitem.ItemId, out mkDoc);
      } catch (Exception ex) {
        // A failure from GetMkDocument is logged and leaves mkDoc null, giving a null result.
        Logger.DropException(ex);
      }

      if (mkDoc == null)
        return null;

      // The root's document is treated as a file whose containing directory is returned; a value
      // FileSystemPath cannot handle yields null.
      if (hitem.ItemId == VSITEMID.VSITEMID_ROOT) {
        try {
          return new FileSystemPath(mkDoc).Directory.FullPath;
        } catch {
          return null;
        }
      }
      // Non-root items return the document moniker unchanged.
      return mkDoc;
    }

    [CanBeNull]
    public static IVsProject TryGetVsProject([CanBeNull] this VsHierarchyItem hitem) {
      return hitem != null ? hitem.Hierarchy as IVsProject : null;
    }

    [CanBeNull]
    public static EnvDTE.ProjectItems GetProjectItems([NotNull] this VsHierarchyItem hitem) {
      // When ExtObject is not a ProjectItem, the cast fails inside GetProperty, which logs it and
      // returns null, so the property is read a second time as a Project.
      var projectItem = GetProperty<EnvDTE.ProjectItem>(hitem, VSHPROPID.VSHPROPID_ExtObject);
      if (projectItem != null)
        return projectItem.ProjectItems;
      var project = GetProperty<EnvDTE.Project>(hitem, VSHPROPID.VSHPROPID_ExtObject);
      if (project != null) return project.ProjectItems;

      return null;
    }

    [NotNull, MustUseReturnValue]
    public static IEnumerable<VsHierarchyItem> VisibleChildren([NotNull] this VsHierarchyItem hitem) {
      if (hitem == null) throw new ArgumentNullException("hitem");

      // Same lazy walk as Children, following only visible children and siblings.
      for (VsHierarchyItem childHItem = hitem.GetFirstVisibleChild();
           !childHItem.IsNullItem;
           childHItem = childHItem.GetNextVisibleSibling()) {
        yield return childHItem;
      }
    }

    [ContractAnnotation("null => true")]
    public static bool IsNullOrEmpty([CanBeNull] this VsHierarchyItem hitem) {
      // The contract annotation lets analysis assume a non-null item after a false result.
      return hitem == null || hitem.IsNullItem;
    }
  }
}
