/*
 * Helpers for finding SDK references in a VS project hierarchy. GetDefaultProperty and
 * LocateHierarchyItem both read a reference item's browse object, take its default property's
 * string value and keep the text before the first comma as the name. LocateHierarchyItem scans the
 * project's visible References folders for the reference whose name matches the module's name,
 * ignoring case.
 */
using JetBrains.Util;
using JetBrains.ProjectModel;
using System.ComponentModel;
using System;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using JetBrains.Annotations;

namespace JetBrains.VsIntegration.ProjectModel
{
  public static class VsSdkReferencesUtil
  {
    [CanBeNull]
    public static string GetDefaultProperty(VsHierarchyItem referenceVsHitem)
    {
      var itemDesc = referenceVsHitem.GetProperty<ICustomTypeDescriptor>(VSHPROPID.VSHPROPID_BrowseObject);
      if (itemDesc != null)
      {
        PropertyDescriptor defaultPropertyDescriptor = itemDesc.GetDefaultProperty();
        if (defaultPropertyDescriptor == null)
          return null;
        var nameProp = defaultPropertyDescriptor.GetValue(null) as string;
        if (nameProp == null)
          return null;
        // Example: "Foo, Version=1.0" gives "Foo", and a value without a comma is returned whole.
        // Split always yields at least one element, so args[0] exists.
        string[] args = nameProp.Split(new[] {','});
        return args[0];
      }
      return null;
    }

    /// <summary>
    /// Only direct visible children of the project are checked for References folders, and only
    /// their direct children are compared. The result is null if nothing matches.
    /// </summary>
    public static VsHierarchyItem LocateHierarchyItem(ISdkModule topLevelProject, VsHierarchyItem projectVsHitem)
    {
      foreach (VsHierarchyItem childHitem in projectVsHitem.VisibleChildren())
      {
        if (IsReferencesFolder(childHitem))
        {
          foreach (VsHierarchyItem referenceVsHitem in childHitem.VisibleChildren())
          {
            var itemDesc = referenceVsHitem.GetProperty<ICustomTypeDescriptor>(VSHPROPID.VSHPROPID_BrowseObject);
            if (itemDesc != null)
            {
              PropertyDescriptor defaultPropertyDescriptor = itemDesc.GetDefaultProperty();
              // Unlike GetDefaultProperty, a missing descriptor or a non-string value skips this
              // item with continue rather than ending the search.
              var nameProp = defaultPropertyDescriptor != null ? defaultPropertyDescriptor.GetValue(null) as string : null;
              if (nameProp == null)
                continue;
              string[] args = nameProp.Split(new[] { ',' });
              var referenceAssemblyName = args[0];
              if (referenceAssemblyName != null && string.Equals(referenceAssemblyName, topLevelProject.Name, StringComparison.OrdinalIgnoreCase))
                return referenceVsHitem;
            }
          }
        }
      }
      return null;
    }

    public static bool IsReferencesFolder(VsHierarchyItem childHitem)
    {
      string itemName = childHitem.GetName();
      // The captions are compared exactly and case-sensitively, and the folder's loading caption
      // is also accepted.
      if (itemName == "References" || itemName == "References Loading...") return true;
      return false;
    }
  }
}
