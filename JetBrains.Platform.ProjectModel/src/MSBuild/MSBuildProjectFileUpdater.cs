/*
 * Mirrors project model changes into the XmlDocument of an MSBuild project file. Added files,
 * assembly references and project references become item elements; removed or moved ones are found
 * again and edited in place. Each created element is stored on its model element under
 * ProjectUtil.XmlElementKey, and OnRemove and OnItemMoved use that key to locate it later. New
 * items go into the first ItemGroup that already holds an element of the same type, or into a new
 * ItemGroup appended to the root. Paths are written relative to the project's location.
 */
using System;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.Util;

namespace JetBrains.ProjectModel.MSBuild
{
  public class MSBuildProjectFileUpdater : IProjectFileUpdater
  {
    /// <summary>
    /// XPath 1.0 cannot match a default namespace, so queries use this prefix, which the
    /// constructor binds to the MSBuild namespace.
    /// </summary>
    private const string PREFIX = "pr";

    [NotNull]
    private readonly XmlDocument myXmlDocument;

    [NotNull]
    private readonly XmlNamespaceManager myXmlNamespaceManager;

    public MSBuildProjectFileUpdater([NotNull] XmlDocument xmlDocument)
    {
      myXmlDocument = xmlDocument;
      myXmlNamespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);
      myXmlNamespaceManager.AddNamespace(PREFIX, "http://schemas.microsoft.com/developer/msbuild/2003");
    }

    /// <summary>
    /// Only files are written here; an added folder produces no element.
    /// </summary>
    public void OnItemAdded(ProjectItemChange addChange)
    {
      var projectFile = addChange.ProjectItem as IProjectFile;
      if (projectFile != null)
      {
        var itemType = MSBuildProjectUtil.GetMSBuildItemType(projectFile);
        var itemGroupElement = GetItemGroupElement(itemType);
        SaveItem(itemGroupElement, addChange.ProjectItem);
      }
    }

    public void OnItemRemoved(ProjectItemChange changeDelta)
    {
      OnRemove(changeDelta.ProjectItem);
    }

    public void OnItemMoved(ProjectItemChange moveChange)
    {
      // A move reuses the existing element and rewrites its Include path and Link.
      var itemElement = moveChange.ProjectItem.GetData(ProjectUtil.XmlElementKey) as XmlElement;
      if (itemElement != null)
        SetRelPathAndLink(itemElement, moveChange.ProjectItem);
    }

    public void OnPropertyChanged(ProjectItemChange itemChange)
    {
    }

    public void OnReferenceAdded(ProjectReferenceChange projectRefChange)
    {
      var assemblyReference = projectRefChange.ProjectToModuleReference as IProjectToAssemblyReference;
      if (assemblyReference != null)
      {
        var itemGroupElement = GetItemGroupElement("Reference");
        SaveAssemblyReference(itemGroupElement, assemblyReference);
      }

      var projectReference = projectRefChange.ProjectToModuleReference as IProjectToProjectReference;
      if (projectReference != null)
      {
        var itemGroupElement = GetItemGroupElement("ProjectReference");
        SaveProjectReference(itemGroupElement, projectReference);
      }
    }

    public void OnReferenceRemoved(ProjectReferenceChange modRefChange)
    {
      OnRemove(modRefChange.ProjectToModuleReference);
    }

    /// <summary>
    /// Example: Qualify("ItemGroup") gives "pr:ItemGroup".
    /// </summary>
    private static string Qualify(string elementName)
    {
      return PREFIX + ":" + elementName;
    }

    /// <summary>
    /// Elements are created in the MSBuild namespace with no prefix, so they serialize under the
    /// document's default namespace. The new child is appended as the last child.
    /// </summary>
    private static XmlElement CreateElement(XmlElement parentElement, string elementName)
    {
      return
        parentElement.AppendChild(parentElement.OwnerDocument.CreateElement(String.Empty, elementName,
                                                                            "http://schemas.microsoft.com/developer/msbuild/2003")) as
        XmlElement;
    }

    private static XmlElement CreateLeafElementWithValue(XmlElement parent, string tagName, string value)
    {
      XmlElement newElement = CreateElement(parent, tagName);
      newElement.InnerText = value;
      return newElement;
    }

    [ContractAnnotation("=> notnull")]
    private XmlElement GetItemGroupElement(string containedElementName)
    {
      // Example: for "Compile" the query is //pr:ItemGroup[pr:Compile], which finds the first
      // ItemGroup anywhere in the document with at least one Compile child.
      var itemGroup =
        myXmlDocument.SelectSingleNode("//" + Qualify("ItemGroup") + "[" + Qualify(containedElementName) + "]",
                                       myXmlNamespaceManager) as XmlElement;
      if (itemGroup == null)
      {
        // When no group holds this item type yet, a new group is appended as the last child of the
        // root.
        itemGroup = CreateElement(myXmlDocument.DocumentElement, "ItemGroup");
      }
      return itemGroup;
    }

    private void OnRemove([NotNull] IProjectModelElement projectModelElement)
    {
      // Elements never recorded under the key are skipped silently.
      var xmlElement = (XmlElement) projectModelElement.GetData(ProjectUtil.XmlElementKey);
      if (xmlElement != null)
        xmlElement.ParentNode.RemoveChild(xmlElement);
    }

    [NotNull]
    private static string GetPath([NotNull] IProjectItem projectItem)
    {
      // The project itself ends the recursion with an empty path.
      if (ReferenceEquals(projectItem, projectItem.GetProject()))
      {
        return String.Empty;
      }
      else
      {
        // Walks up the parent folders, joining names with backslashes. A file A.cs in folder Sub
        // gives Sub\A.cs; a file directly in the project gives A.cs.
        string parentFolderPath = GetPath(projectItem.ParentFolder);
        if (parentFolderPath != String.Empty)
        {
          parentFolderPath = parentFolderPath + "\\";
        }
        return parentFolderPath + projectItem.Name;
      }
    }

    private void SaveItem([NotNull] XmlElement itemGroupElement, [NotNull] IProjectItem projectItem)
    {
      var projectFile = projectItem as IProjectFile;
      IProject project = projectItem.GetProject();
      if (projectFile != null)
      {
        // Hidden files are not written to the project file.
        if (projectFile.GetProperties().IsHidden)
          return;

        // The project's own file is part of the item tree but is never listed as an item inside
        // itself.
        if (!ReferenceEquals(projectFile, project.ProjectFile))
        {
          string itemType = MSBuildProjectUtil.GetMSBuildItemType(projectFile);
          XmlElement itemElement = CreateElement(itemGroupElement, itemType);
          SetRelPathAndLink(itemElement, projectItem);
          // SubType and DependentUpon children are written only when they have a value.
          // DependentUpon holds just the name of the parent file, not its path.
          string itemSubType = MSBuildProjectUtil.GetItemSubType(projectFile.GetProperties().SubType);
          if (itemSubType != String.Empty)
          {
            CreateLeafElementWithValue(itemElement, "SubType", itemSubType);
          }
          var dependsUponFile = projectFile.GetDependsUponFile();
          if (dependsUponFile != null)
          {
            CreateLeafElementWithValue(itemElement, "DependentUpon", dependsUponFile.Name);
          }

          // Storing the element lets a later removal or move find it.
          projectFile.PutData(ProjectUtil.XmlElementKey, (XmlNode) itemElement);
        }
      }

      var projectFolder = projectItem as IProjectFolder;
      if (projectFolder != null)
      {
        // A folder gets no element of its own. Its files are written recursively into the same
        // item group, each under its own item type.
        foreach (var subItem in projectFolder.GetSubItems())
        {
          SaveItem(itemGroupElement, subItem);
        }
      }
    }

    private static void SetRelPathAndLink(XmlElement itemElement, IProjectItem projectItem)
    {
      // Include is the item's location relative to the project's location.
      itemElement.SetAttribute("Include",
                               projectItem.Location.ConvertToRelativePath(
                                 projectItem.GetProject().Location).FullPath);

      // For a linked item, Link records its logical path in the project tree from GetPath,
      // separate from the disk location in Include.
      if (projectItem.IsLinked)
      {
        var linkElement = CreateElement(itemElement, "Link");
        linkElement.InnerText = GetPath(projectItem);
      }
    }

    private void SaveAssemblyReference(XmlElement itemGroupElement,
                                       [NotNull] IProjectToAssemblyReference projectToAssemblyReference)
    {
      IProject project = projectToAssemblyReference.GetProject();
      // A reference named MscorlibPath, in any letter case, is written only in compact framework
      // projects.
      if (!PlatformUtil.IsCompactFrameworkProject(project) &&
          projectToAssemblyReference.Name.Equals("MscorlibPath", StringComparison.OrdinalIgnoreCase))
        return;

      XmlElement itemElement = CreateElement(itemGroupElement, "Reference");
      itemElement.SetAttribute("Include", projectToAssemblyReference.Name);
      projectToAssemblyReference.PutData(ProjectUtil.XmlElementKey, (XmlNode) itemElement);

      FileSystemPath location;
      // A resolved assembly file supplies the real location. An
      // unresolved one falls back to the hint location.
      var assemblyFile = ModuleReferencesResolveStoreEx.ResolveResultAssemblyFile((ModuleToAssemblyReferenceBase) projectToAssemblyReference);
      if (assemblyFile == null)
      {
        location = projectToAssemblyReference.ReferenceTarget.HintLocation;
      }
      else
      {
        location = assemblyFile.Location;
      }

      // HintPath is written only for an absolute location, converted relative to the project. A
      // relative or missing location leaves the reference without one.
      if (location != null && location.IsAbsolute)
      {
        XmlElement itemHintPathElement = CreateElement(itemElement, "HintPath");
        itemHintPathElement.InnerText = location.ConvertToRelativePath(project.Location).FullPath;
      }
    }

    private void SaveProjectReference(XmlElement itemGroupElement, [NotNull] IProjectToProjectReference projectToProjectReference)
    {
      IProject project = projectToProjectReference.GetProject();
      // Unresolved project references are not written at all, and no element is stored on them.
      IProject referenceProject = ModuleReferencesResolveStoreEx.ResolveResult(projectToProjectReference);
      if (referenceProject != null)
      {
        XmlElement itemElement = CreateElement(itemGroupElement, "ProjectReference");
        CreateLeafElementWithValue(itemElement, "Name", referenceProject.Name);
        IProjectFile referencedProjectFile = referenceProject.ProjectFile;
        if (referencedProjectFile != null)
        {
          // Include is set only when the referenced project has a project file, and then relative
          // to this project's location.
          itemElement.SetAttribute("Include",
                                   referencedProjectFile.Location.ConvertToRelativePath(
                                     project.Location).FullPath);
        }
        Guid projectGuid = referenceProject.Guid;
        // An empty GUID is left out instead of being written.
        if (!projectGuid.Equals(Guid.Empty))
        {
          CreateLeafElementWithValue(itemElement, "Project",
                                     MSBuildProjectUtil.GetGuidRepr(projectGuid));
        }
        projectToProjectReference.PutData(ProjectUtil.XmlElementKey, (XmlNode) itemElement);
      }
    }

    private static class PlatformUtil
    {
      private static bool IsPlatformProject([NotNull] IProject project, [NotNull] string platform)
      {
        // Matches a case-insensitive prefix of the platform identifier, so any identifier starting
        // with, for example, POCKETPC counts. A project without a PlatformID matches none.
        return (project.PlatformID != null) &&
               project.PlatformID.Identifier.ToString().StartsWith(platform, StringComparison.OrdinalIgnoreCase);
      }

      public static bool IsSmartphoneProject([NotNull] IProject project)
      {
        return IsPlatformProject(project, "SMARTPHONE");
      }

      public static bool IsPocketPCProject([NotNull] IProject project)
      {
        return IsPlatformProject(project, "POCKETPC");
      }

      public static bool IsWindowsCEProject([NotNull] IProject project)
      {
        return IsPlatformProject(project, "WINDOWSCE");
      }

      /// <summary>
      /// True for any of the three platform families. The only use is deciding whether MscorlibPath
      /// references are written.
      /// </summary>
      public static bool IsCompactFrameworkProject([NotNull] IProject project)
      {
        return IsSmartphoneProject(project) ||
               IsPocketPCProject(project) ||
               IsWindowsCEProject(project);
      }
    }
  }
}
