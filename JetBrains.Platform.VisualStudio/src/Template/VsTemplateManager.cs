/*
 * Resolves project and item template paths through the DTE Solution2 object, and adds items from a
 * template into a project folder via the folder's matching hierarchy item. The overload with
 * custom parameters first copies the template's directory into a temporary directory. It then
 * rewrites the .vstemplate XML there so each supplied key appears as a $key$ CustomParameter,
 * saves the copy, and runs the plain overload on it. The source template files are never edited.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using JetBrains.ProjectModel;
using JetBrains.UI.Application;
using JetBrains.Util;
using JetBrains.Util.Special;
using JetBrains.VsIntegration.Interop.Shim.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Property = EnvDTE.Property;
using JetBrains.VsIntegration.ProjectModel;
using IVsShell = JetBrains.VsIntegration.Interop.Shim.Shell.IVsShell;

namespace JetBrains.VsIntegration.Template
{
  [SolutionComponent]
  public class VsTemplateManager
  {
    private const string VS_TEMPLATE_NAMESPACE = "http://schemas.microsoft.com/developer/vstemplate/2005";
    
    private readonly ProjectModelSynchronizer myProjectModelSynchronizer;
    private readonly IMainWindow myMainWindow;
    private readonly IVsExtensibility3 myVsExtensibility;
    private readonly EnvDTE80.Solution2 mySolution;

    private string myInstallDir;

    public VsTemplateManager(ProjectModelSynchronizer projectModelSynchronizer, EnvDTE.DTE dte, IMainWindow mainWindow, IVsShell vsShell, IVsExtensibility3 vsExtensibility)
    {
      var dir = vsShell.InstallDir;
      // The ordinal check ensures exactly one trailing backslash: "C:\IDE" becomes "C:\IDE\",
      // while "C:\IDE\" is kept as is.
      myInstallDir = dir.EndsWith("\\", System.StringComparison.Ordinal) ? dir : dir + "\\";
      myProjectModelSynchronizer = projectModelSynchronizer;
      myMainWindow = mainWindow;
      myVsExtensibility = vsExtensibility;
      // The as-cast leaves the field null when the DTE solution is not a Solution2, and the two
      // Get methods then throw on use.
      mySolution = dte.Solution as EnvDTE80.Solution2;
    }

    public FileSystemPath GetProjectTemplate(string templateName, string language)
    {
      return new FileSystemPath(mySolution.GetProjectTemplate(templateName, language));
    }

    public FileSystemPath GetProjectItemTemplate(string templateName, string language)
    {
      return new FileSystemPath(mySolution.GetProjectItemTemplate(templateName, language));
    }

    public void AddFromTemplate(IProjectFolder folder, FileSystemPath templatePath, string name)
    {
      var hierarchyItem = myProjectModelSynchronizer.GetHierarchyItemByProjectItem(folder, false);
      var projectItems = hierarchyItem.GetProjectItems();
      projectItems.AddFromTemplate(templatePath.FullPath, name);
    }

    public void AddFromTemplate(IProjectFolder folder, FileSystemPath templatePath, string name, IDictionary<string, object> customParameters)
    {
      // Keys are wrapped in dollar signs, so key "ns" becomes "$ns$". Distinct input keys stay
      // distinct, so the new dictionary cannot hit a duplicate key.
      var parameters = customParameters.ToDictionary(c => "$" + c.Key + "$", c => c.Value);

      using (var tempdir = new TemporaryDirectoryCookie())
      {
        var tempdirPath = tempdir.Path;
        // The whole directory is copied, not just the .vstemplate, so files the template refers to
        // resolve relative to the edited copy.
        templatePath.Directory.CopyDirectory(tempdirPath);
        var vstemplatePath = tempdirPath.Combine(templatePath.Name);

        XDocument document;
        XmlNamespaceManager nsmanager;
        using (var reader = XmlReader.Create(vstemplatePath.FullPath))
        {
          document = XDocument.Load(reader);
          // The namespace manager is built from the reader's name table, so it must be created
          // before the reader is disposed.
          nsmanager = new XmlNamespaceManager(reader.NameTable);
        }
        nsmanager.AddNamespace("vst", VS_TEMPLATE_NAMESPACE);

        // The vst prefix is required because every element lives in the vstemplate namespace. If
        // TemplateContent is absent, content is null and the next line throws.
        var content = document.XPathSelectElement("vst:VSTemplate/vst:TemplateContent", nsmanager);

        var customParametersName = XName.Get("CustomParameters", VS_TEMPLATE_NAMESPACE);
        // When the template has no CustomParameters element, one is created and inserted as the
        // first child of TemplateContent.
        var customParametersNode = content.Element(customParametersName) ?? new XElement(customParametersName).With(content.AddFirst);
        foreach (var key in parameters.Keys)
          customParametersNode.XPathSelectElements("vst:CustomParameter[@Name='{0}']".Fmt(key), nsmanager).Remove();
        customParametersNode.Add(
          parameters.Select(c => new XElement(XName.Get("CustomParameter", VS_TEMPLATE_NAMESPACE),
              new XAttribute("Name", c.Key), new XAttribute("Value", c.Value))));
        document.Save(vstemplatePath.FullPath);

        // This call is synchronous and completes inside the using block, before the temporary
        // directory cookie is disposed.
        AddFromTemplate(folder, vstemplatePath, name);
      }
    }
  }
}
