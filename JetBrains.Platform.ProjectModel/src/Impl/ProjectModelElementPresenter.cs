/*
 * Supplies the icon and the short location text shown for project model elements. GetIcon tests
 * the element against interface types in a fixed order and passes files and projects to helpers.
 * GetPresentableLocation builds bracketed text for modules and solutions, and a path-like string
 * for project items. For those items it uses the two static helpers, one for solution-folder items
 * and one for project-relative paths.
 */
using System.Linq;
using JetBrains.Annotations;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Properties;
using JetBrains.UI.Icons;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Impl
{
  [ProjectModelElementPresenter(1d)]
  public class ProjectModelElementPresenter : IProjectModelElementPresenter
  {
    private readonly ProjectModelIcons myProjectModelIcons;

    public ProjectModelElementPresenter(ProjectModelIcons projectModelIcons)
    {
      myProjectModelIcons = projectModelIcons;
    }

    /// <summary>
    /// The first matching type test wins, so an element that implements IProjectFile and also
    /// another tested interface gets the file icon. Anything left unmatched gets UnknownIcon.
    /// </summary>
    public IconId GetIcon(IProjectModelElement element)
    {
      if (element is IProjectFile) return GetFileImage((IProjectFile) element);
      if (element is ISdkModule) return myProjectModelIcons.SdkModuleIcon;
      if (element is IProject) return GetProjectImage((IProject) element);
      if (element is IProjectFolder) return myProjectModelIcons.DirectoryIcon;
      if (element is IAssemblyFile) return myProjectModelIcons.AssemblyIcon;
      if (element is IAssembly) return myProjectModelIcons.AssemblyIcon;

      if (element is IProjectToModuleReference) return myProjectModelIcons.AssemblyIcon;
      if (element is IAssemblyToAssemblyReference) return myProjectModelIcons.AssemblyReferenceIcon;
      return myProjectModelIcons.UnknownIcon;
    }

    /// <summary>
    /// Solution folders are checked before language. A project whose default language is neither C#
    /// nor Visual Basic falls back to the directory icon.
    /// </summary>
    private IconId GetProjectImage(IProject project)
    {
      if (project.ProjectKind == ProjectKind.SOLUTION_FOLDER)
        return myProjectModelIcons.SolutionFolderIcon;

      if (project.DefaultLanguage == ProjectLanguage.CSHARP)
        return myProjectModelIcons.CSharpProjectIcon;

      if (project.DefaultLanguage == ProjectLanguage.VBASIC)
        return myProjectModelIcons.VisualBasicProjectIcon;

      return myProjectModelIcons.DirectoryIcon;
    }

    /// <summary>
    /// A missing file gets a fixed icon, since there is no file on disk to take one from. Otherwise
    /// the small shell icon is created from the file's location.
    /// </summary>
    private IconId GetFileImage(IProjectFile file)
    {
      if (file.IsMissing)
        return myProjectModelIcons.MissingFileIcon;

      return ShellFileIcon.Create(file.Location, ShellFileIconId.IconSize.SmallIcon);
    }

    public string GetPresentableLocation(IProjectModelElement projectModelElement)
    {
      // Assemblies are tested inside the module branch, because the else belongs to the inner if.
      // An assembly named Foo yields "<Assembly:Foo>", and any other module named Foo yields
      // "<Foo>".
      if (projectModelElement is IModule)
        if (projectModelElement is IAssembly)
          return "<Assembly:" + projectModelElement.Name + ">";
        else
          return "<" + projectModelElement.Name + ">";

      if (projectModelElement is ISolution)
        return "<Solution:" + projectModelElement.Name + ">";

      // The prefix depends on the owning project. With no project the result is "<?>\" plus the
      // full path, and the misc-files project gives the bare full path. Solution folders use the
      // Solution Items chain, and other projects give for example "<MyProj>\Sub\File.cs".
      if (projectModelElement is IProjectItem)
      {
        var projectItem = (IProjectItem) projectModelElement;
        IProject project = projectItem.GetProject();
        
        if (project == null)
          return "<?>\\" + projectItem.Location.FullPath;
        if (project.ProjectKind == ProjectKind.MISC_FILES_PROJECT)
          return projectItem.Location.FullPath;
        if (project.ProjectKind == ProjectKind.SOLUTION_FOLDER)
          return GetSolutionFolderItemLocation(projectItem);
        return string.Format("<{0}>\\{1}", project.Name, GetProjectItemLocation(projectItem));
      }

      // Any element that is not a module, solution or project item gets null.
      return null;
    }
    
    [NotNull]
    private static string GetSolutionFolderItemLocation([NotNull] IProjectItem item)
    {
      IProject project = item.GetProject();
      if (project == null)
        return "<?>\\" + item.Location.FullPath;

      // Parent folders are taken until one named "Solution Items" is reached, then the item itself
      // is appended. Their names are joined with backslashes, starting from "<Solution Items>".
      return
        item.GetParentFolders()
          .TakeWhile(folder => folder.Name != "Solution Items")
          .OfType<IProjectItem>()
          .Concat(item)
          .AggregateString("<Solution Items>", "\\", (builder, folder) => builder.Append(folder.Name));
    }

    /// <summary>
    /// A linked item keeps its absolute location. Other items are made relative to their project's
    /// location, and fall back to the absolute path when there is no project.
    /// </summary>
    private static FileSystemPath GetProjectItemLocation(IProjectItem projectFile)
    {
      if (projectFile.IsLinked)
        return projectFile.Location;

      IProject project = projectFile.GetProject();
      if (project != null)
        return projectFile.Location.ConvertToRelativePath(project.Location);

      return projectFile.Location;
    }
  }
}
