/*
 * Copies a Visual Studio hierarchy item's file properties into an IProjectFilePropertiesData
 * record. FillProperties first marks hidden items, then ProcessProperties picks a source. When the
 * item's browse object is a FileProperties2, its typed members are read; otherwise the automation
 * ProjectItem's Properties collection is read by name. On both paths the build action and
 * custom-tool fields are filled only for member items, and DependsUponItemName is set from the
 * parent item's document path for dependent files. Both paths map build actions through
 * GetBuildAction and log and swallow any exception, so fields assigned before a failure stay set.
 */
using System;
using EnvDTE;
using JetBrains.Annotations;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Properties;
using JetBrains.Util;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using Microsoft.VisualStudio.Shell.Interop;
using VSLangProj80;

namespace JetBrains.VsIntegration.ProjectModel
{
  [SolutionInstanceComponent]
  public class ProjectModelPropertiesBuilder
  {
    public void FillProperties([NotNull, UsedImplicitly] VsHierarchyItem hItem,
                               [NotNull, UsedImplicitly] IProjectFilePropertiesData projectFileProperties)
    {
      // IsHidden is only ever set to true here and never cleared, so a record already marked
      // hidden stays hidden.
      if (hItem.GetProperty<bool>(VSHPROPID.VSHPROPID_IsHiddenItem))
        projectFileProperties.IsHidden = true;

      ProcessProperties(hItem, projectFileProperties);
    }


    /// <summary>
    /// Derived classes may override this to gather properties another way; the base version
    /// dispatches on the type of the browse object.
    /// </summary>
    protected virtual void ProcessProperties([NotNull, UsedImplicitly] VsHierarchyItem hItem,
                                             [NotNull, UsedImplicitly] IProjectFilePropertiesData projectFileProperties)
    {
      object browseObject = hItem.GetProperty<object>(VSHPROPID.VSHPROPID_BrowseObject);
      // A browse object of any other type, or none at all, takes the automation path, which
      // returns without effect when no ProjectItem is available.
      if (browseObject is FileProperties2)
        ProcessFileProperties(hItem, (FileProperties2) browseObject, projectFileProperties);
      else
        ProcessAutomationProperties(hItem, projectFileProperties);
    }

    private static void ProcessFileProperties([NotNull, UsedImplicitly] VsHierarchyItem hItem,
                                              [NotNull, UsedImplicitly] FileProperties2 fileProperties,
                                              [NotNull, UsedImplicitly] IProjectFilePropertiesData projectFileProperties)
    {
      try
      {
        // For non-member items only the dependent-file link is filled; build action and
        // custom-tool fields on the record are left as they were.
        bool isMemberItem = !hItem.IsNonMemberItem();

        if (isMemberItem)
          projectFileProperties.BuildAction = GetBuildAction(fileProperties.BuildAction, fileProperties.ItemType);

        if (fileProperties.IsDependentFile)
        {
          // The dependency target is the hierarchy parent; when it is the null item,
          // DependsUponItemName is left unset.
          VsHierarchyItem parent = hItem.GetParent();
          if (!parent.IsNullItem)
          {
            // If the hierarchy is not an IVsProject, the cast throws, the catch below logs it and
            // the custom-tool fields are skipped.
            IVsProject vsProject = (IVsProject) hItem.Hierarchy;
            string parentFilePath;
            vsProject.GetMkDocument((uint) parent.ItemId, out parentFilePath);
            // Only the file name is kept, so a parent document at folder\Form1.cs gives
            // "Form1.cs".
            if (parentFilePath != null)
              projectFileProperties.DependsUponItemName = new FileSystemPath(parentFilePath).Name;
          }
        }

        if (isMemberItem)
        {
          projectFileProperties.CustomTool = fileProperties.CustomTool;
          projectFileProperties.IsCustomToolOutput = fileProperties.IsCustomToolOutput;
          projectFileProperties.IsDesignTimeBuildInput = fileProperties.IsDesignTimeBuildInput;
          projectFileProperties.CustomToolOutput = fileProperties.CustomToolOutput;
          projectFileProperties.CustomToolNamespace = fileProperties.CustomToolNamespace;
        }
      }
      catch (Exception ex)
      {
        // Logged without rethrowing, so FillProperties returns normally with whatever was assigned
        // before the failure.
        Logger.LogExceptionSilently(ex);
      }
    }

    private static void ProcessAutomationProperties(VsHierarchyItem hItem, IProjectFilePropertiesData projectFileProperties)
    {
      // Anything other than a ProjectItem leaves the record untouched apart from IsHidden.
      var projectItem = hItem.GetProperty<object>(VSHPROPID.VSHPROPID_ExtObject) as ProjectItem;
      if (projectItem == null)
        return;

      try
      {
        // TryGetProperty returns null for an absent name, and every block below checks for that
        // before reading.
        var properties = new PropertiesDictionary(projectItem.Properties);

        bool isMemberItem = !hItem.IsNonMemberItem();

        if (isMemberItem)
        {
          Property property = properties.TryGetProperty("BuildAction");
          // A present but unreadable BuildAction falls back to None, an absent one stays null;
          // either way the item type decides.
          var buildAction = (property != null
                               ? property.GetValueSafe(VSLangProj.prjBuildAction.prjBuildActionNone)
                               : (VSLangProj.prjBuildAction?) null);

          // The braced name is looked up only when plain ItemType is absent.
          property = properties.TryGetProperty("ItemType") ?? properties.TryGetProperty("{ItemType}");
          string itemType = null;
          if (property != null)
          {
            itemType = property.GetStringValueSafe();
          }
        
          // For example, an absent BuildAction (null) with item type "Resource" gives
          // XAML_RESOURCE, while null with an unlisted type gives UNKNOWN.
          BuildAction buildActionValue = GetBuildAction(buildAction, itemType);
          projectFileProperties.BuildAction = buildActionValue;
        }

        Property isDependentProperty = properties.TryGetProperty("IsDependentFile");
        // The value's type is checked before it is read, so only a genuine true bool marks the
        // file as dependent.
        if (isDependentProperty != null && isDependentProperty.HasValueOfType<bool>() && isDependentProperty.GetBoolValueSafe())
        {
          VsHierarchyItem parent = hItem.GetParent();
          if (!parent.IsNullItem)
          {
            IVsProject vsProject = (IVsProject) hItem.Hierarchy;
            string parentFilePath;
            vsProject.GetMkDocument((uint) parent.ItemId, out parentFilePath);
            if (parentFilePath != null)
              projectFileProperties.DependsUponItemName = new FileSystemPath(parentFilePath).Name;
          }
        }

        if (isMemberItem)
        {
          // Each custom-tool field is assigned only when its property exists, so absent ones keep
          // their previous value on the record.
          Property property = properties.TryGetProperty("CustomTool");
          if (property != null)
            projectFileProperties.CustomTool = property.GetStringValueSafe();

          property = properties.TryGetProperty("IsCustomToolOutput");
          if (property != null)
            projectFileProperties.IsCustomToolOutput = property.GetBoolValueSafe();

          property = properties.TryGetProperty("IsDesignTimeBuildInput");
          if (property != null)
            projectFileProperties.IsDesignTimeBuildInput = property.GetBoolValueSafe();

          property = properties.TryGetProperty("CustomToolNamespace");
          if (property != null)
            projectFileProperties.CustomToolNamespace = property.GetStringValueSafe();

          property = properties.TryGetProperty("CustomToolOutput");
          if (property != null)
            projectFileProperties.CustomToolOutput = property.GetStringValueSafe();
        }
      }
      catch (Exception ex)
      {
        Logger.LogExceptionSilently(ex);
      }
    }

    /// <summary>
    /// An enum build action wins when it is Compile, Content or EmbeddedResource; None, any other
    /// value, or null falls through to the item-type name.
    /// </summary>
    private static BuildAction GetBuildAction(VSLangProj.prjBuildAction? value, string itemType = null)
    {
      if (value.HasValue)
      {
        switch (value.Value)
        {
          case VSLangProj.prjBuildAction.prjBuildActionCompile: return BuildAction.COMPILE;
          case VSLangProj.prjBuildAction.prjBuildActionContent: return BuildAction.CONTENT;
          case VSLangProj.prjBuildAction.prjBuildActionEmbeddedResource: return BuildAction.EMBEDDED_RESOURCE;
        }
      }
      // Matching is case-sensitive, which is why both XamlAppDef spellings are listed. A null or
      // unknown item type yields NONE for an enum None, else UNKNOWN.
      switch (itemType)
      {
        case "Content":
          return BuildAction.CONTENT;
        case "Unittest":
          return BuildAction.COMPILE;
        case "ApplicationDefinition":
        case "XamlAppDef":
        case "XamlAppdef":
          return BuildAction.XAML_APPLICATION_DEFINITION;
        case "Page":
        case "SilverlightPage":
        case "AcropolisComponent":
          return BuildAction.XAML_PAGE;
        case "Resource":
          return BuildAction.XAML_RESOURCE;
        case "DesignData":
          return BuildAction.XAML_DESIGN_DATA;
        case "DesignDataWithDesignTimeCreatableTypes":
          return BuildAction.XAML_DESIGN_DATA_WITH_TYPES;
        case "AppxManifest":
          return BuildAction.APPX_MANIFEST;    
      }
      // This is a lifted comparison in which null never equals None, so value null with itemType
      // "Foo" gives UNKNOWN.
      return value == VSLangProj.prjBuildAction.prjBuildActionNone ? BuildAction.NONE : BuildAction.UNKNOWN;
    }
  }
}
