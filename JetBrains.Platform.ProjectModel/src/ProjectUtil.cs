/*
 * Static helpers over the project tree: walking parent chains, building display paths, counting
 * files, finding projects by path, and converting items to and from persistent ID strings. A
 * persistent ID is a series of segments joined by AltDirectorySeparatorChar. The first segment
 * names a project by its upper-case GUID or as prefix:name. Each later segment is prefix:name,
 * where f and d step into a file or folder, l and s give a linked or solution file's relative
 * path, z picks among same-named siblings, and r or sdk_r names a reference. GetPersistentID
 * writes this form and FindProjectElementByPersistentID reads it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.TreeModels;
using JetBrains.Util;

namespace JetBrains.ProjectModel
{
  public static class ProjectUtil
  {
    /// <summary>
    /// Lazily yields the item itself and then each ParentFolder up to the top; a null item yields
    /// nothing.
    /// </summary>
    [NotNull]
    public static IEnumerable<IProjectItem> GetPathChain([CanBeNull] this IProjectItem item)
    {
      var curItem = item;
      while (curItem != null)
      {
        yield return curItem;
        curItem = curItem.ParentFolder;
      }
    }

    /// <summary>
    /// Casts every element, so each ancestor of a folder must be an IProjectFolder or enumeration
    /// throws InvalidCastException.
    /// </summary>
    [NotNull]
    public static IEnumerable<IProjectFolder> GetPathChain([CanBeNull] this IProjectFolder item)
    {
      return GetPathChain((IProjectItem)item).Cast<IProjectFolder>();
    }

    /// <summary>
    /// The same chain without the item itself, that is, its ancestors nearest first.
    /// </summary>
    [NotNull]
    public static IEnumerable<IProjectFolder> GetParentFolders([CanBeNull] this IProjectItem item)
    {
      return GetPathChain(item).Skip(1).Cast<IProjectFolder>();
    }

    public static CascadeGroup CreateCascade([NotNull] IProjectItem item)
    {
      var solution = item.GetSolution();
      var manager = ProjectModelElementPointerManager.GetInstance(solution);
      return CreateCascade(item, manager, solution);
    }

    /// <summary>
    /// The envoys are ordered from the top of the chain down to the item, which is the reverse of
    /// GetPathChain.
    /// </summary>
    public static CascadeGroup CreateCascade([CanBeNull] IProjectItem item, ProjectModelElementPointerManager projectModelElementPointerManager, ISolution solution)
    {
      var pathChainEnvoys = GetPathChain(item).Select(projectItem => new ProjectModelElementEnvoy(projectItem, solution, projectModelElementPointerManager)).Reverse();
      return new CascadeGroup(pathChainEnvoys);
    }

    public const string PROJECT_PATH_SEPARATOR = "/";

    /// <summary>
    /// Empty entries are dropped, so "/a//b/" gives ["a", "b"].
    /// </summary>
    public static string[] ProjectPathAsArray(string projPath)
    {
      return projPath.Split(new[] {PROJECT_PATH_SEPARATOR}, StringSplitOptions.RemoveEmptyEntries);
    }

    public static string ProjectPathAsString(string[] projPath)
    {
      return CollectionUtil.AggregateString(projPath, PROJECT_PATH_SEPARATOR, PROJECT_PATH_SEPARATOR);
    }

    /// <summary>
    /// Reverses the chain so the outermost item comes first, joins the names with a backslash and
    /// wraps projects in angle brackets. For the chain A.cs, Src, App, where App is a project, the
    /// result is &lt;App&gt;\Src\A.cs.
    /// </summary>
    public static string GetPresentableProjectPath(IEnumerable<IProjectItem> pathChain)
    {
      return CollectionUtil.AggregateString(pathChain.Reverse(), @"\", (builder, item) => 
        item is IProject ? builder.AppendFormat("<{0}>", item.Name) : builder.Append(item.Name));
    }

    public static string GetPresentableProjectPath(IProjectItem projectItem)
    {
      return GetPresentableProjectPath(GetPathChain(projectItem));
    }

    /// <summary>
    /// Cuts the chain at projectFolder, so the folder and everything above it are left out; if the
    /// folder is not an ancestor, the full path is returned.
    /// </summary>
    public static string GetRelativePresentableProjectPath(IProjectItem projectItem, IProjectFolder projectFolder)
    {
      return GetPresentableProjectPath(GetPathChain(projectItem).TakeWhile(item => item != projectFolder));
    }

    public static IProjectPresentablePathProvider ProjectPresentablePathProvider
    {
      get { return ourPresentablePathProvider; }
    }

    private static readonly IProjectPresentablePathProvider ourPresentablePathProvider = new MyPresentablePathProvider();

    private class MyPresentablePathProvider : IProjectPresentablePathProvider
    {
      string IProjectPresentablePathProvider.GetPresentableProjectPath(IProjectItem projectItem)
      {
        return ProjectUtil.GetPresentableProjectPath(ProjectUtil.GetPathChain(projectItem));
      }
    }

    /// <summary>
    /// Counts every IProjectFile the recursive visitor reaches from the element, including the
    /// element itself when it is a file.
    /// </summary>
    public static int GetFileCount(IProjectModelElement projectItem)
    {
      var projectFileCountVisitor = new OurFileCountingVisitor();
      projectItem.Accept(projectFileCountVisitor);
      return projectFileCountVisitor.FileCount;
    }

    private class OurFileCountingVisitor : RecursiveProjectVisitor
    {
      private int myFileCount;
      public int FileCount { get { return myFileCount; } }

      public override void VisitProjectFile(IProjectFile projectFile)
      {
        base.VisitProjectFile(projectFile);
        myFileCount++;
      }
    }

    /// <summary>
    /// Gets array of subitems which match the filter.
    /// </summary>
    /// <param name="projectFolder">Project folder to get subitems of</param>
    /// <param name="filter">Item filter.</param>
    public static IProjectItem[] GetFilteredSubItems(IProjectFolder projectFolder, Predicate<IProjectItem> filter)
    {
      return projectFolder.GetSubItems().Where(subItem => filter(subItem)).ToArray();
    }

    public static readonly Key<XmlNode> XmlElementKey = new Key<XmlNode>("XmlElementKey");

    /// <summary>
    /// Segment prefixes of persistent IDs; GetPersistentID and the reference overloads show where
    /// each one is written.
    /// </summary>
    const string FILE_PREFIX = "f";
    const string FOLDER_PREFIX = "d";
    const string REF_PREFIX = "r";
    const string SDK_REF_PREFIX = "sdk_r";
    const string FILE_DIFF_PREFIX = "z";
    const string FILE_LINKED_PREFIX = "l";
    const string FILE_SOLUTION_PREFIX = "s";
    const string SEPARATOR = ":";

    /// <summary>
    /// These replace the volume and directory separators in encoded relative paths, so an encoded
    /// path contains neither separator character.
    /// </summary>
    const char DRIVE_SEPARATOR = '!';
    const char PATH_SEPARATOR = '?';

    /// <summary>
    /// Splits at the first SEPARATOR: "sdk_r:Foo" gives prefix "sdk_r" and name "Foo". Without a
    /// separator, both come back null.
    /// </summary>
    private static void ParseItem(String item, out String prefix, out String name)
    {
      var separatorIndex = item.IndexOf(SEPARATOR, StringComparison.Ordinal);
      if (separatorIndex >= 0)
      {
        prefix = item.Substring(0, separatorIndex);
        name = item.Substring(separatorIndex + SEPARATOR.Length);
      }
      else
      {
        prefix = name = null;
      }
    }

    /// <summary>
    /// Gets project element with Persistent ID.
    /// </summary>
    /// <param name="solution">Target solution.</param>
    /// <param name="id">Target ID.</param>
    /// <returns>Project element or null.</returns>
    public static IProjectElement FindProjectElementByPersistentID(ISolution solution, string id)
    {
      var items = id.Split(FileSystemDefinition.AltDirectorySeparatorChar);
      if (items.Length == 0)
        return null;

      var item = items[0];
      string prefix, name;
      ParseItem(item, out prefix, out name);
      IProjectItem result;
      // A first segment without a prefix is read as a project GUID, and an unparsable GUID falls
      // back to Guid.Empty. Otherwise the name after the prefix is looked up as a project name.
      if (name == null)
      {
        // No prefix, consider project GUID.
        var projectGuid = Guid.Empty;
        try { projectGuid = new Guid(item); } catch (FormatException) { }
        result = solution.GetProjectByGuid(projectGuid);
      }
      else
      {
        // Consider project name.
        result = solution.GetProjectByName(name);
      }
      if (result == null)
        return null;

      // Each later segment refines result; a segment without a prefix, or any step that yields
      // null, ends the search with null.
      for (var i = 1; i < items.Length; i++)
      {
        item = items[i];
        ParseItem(item, out prefix, out name);
        if (name == null)
          return null;

        // f and d step into the named child of the current folder, and the child's kind must match
        // the prefix.
        if (prefix == FILE_PREFIX || prefix == FOLDER_PREFIX)
        {
          var folder = result as IProjectFolder;
          if (folder != null)
          {
            result = folder.GetSubItem(name);
            if (prefix == FILE_PREFIX && !(result is IProjectFile))
              return null;
            if (prefix == FOLDER_PREFIX && !(result is IProjectFolder))
              return null;
          }
          else
          {
            Logger.Fail("Trying to get subitems from non-folder project item.");
            return null;
          }
        }
        else if (prefix == FILE_DIFF_PREFIX)
        {
          // Here result is the file reached by the preceding f segment, and the index picks among
          // its same-named siblings.
          result = FindProjectItemByAmbiguityIndex(result, name);
        }
        else if (prefix == FILE_LINKED_PREFIX)
        {
          // An l segment follows the file's f segment. Its path, with the encoded separators
          // turned back into real ones, is resolved against the parent folder's location.
          var parent = result.ParentFolder;
          if (parent == null)
            return null;

          var fixedPath = name
            .Replace(DRIVE_SEPARATOR, FileSystemDefinition.VolumeSeparatorChar)
            .Replace(PATH_SEPARATOR, FileSystemDefinition.DirectorySeparatorChar);
          var relativePath = FileSystemPath.TryParse(fixedPath);
          if (relativePath.IsEmpty)
            return null;
          var location = parent.Location.Combine(relativePath);
          result = parent.FindProjectItemByLocation(location);
        }
        else if (prefix == FILE_SOLUTION_PREFIX)
        {
          // An s segment is resolved the same way, but against the solution file path, matching
          // how GetPersistentID encoded it.
          var parent = result.ParentFolder;
          if (parent == null)
            return null;

          var solutionFolder = solution.SolutionFilePath;
          if (solutionFolder.IsEmpty)
            return null;

          var fixedPath = name
            .Replace(DRIVE_SEPARATOR, FileSystemDefinition.VolumeSeparatorChar)
            .Replace(PATH_SEPARATOR, FileSystemDefinition.DirectorySeparatorChar);
          var relativePath = FileSystemPath.TryParse(fixedPath);
          if (relativePath.IsEmpty)
            return null;
          var location = solutionFolder.Combine(relativePath);
          result = parent.FindProjectItemByLocation(location);
        }
        else
        {
          // Remaining prefixes, such as r and sdk_r, match a module reference of the current
          // project by name, ignoring case. A match is returned at once, while no match leaves
          // result unchanged for the next segment.
          var project = result as IProject;
          var references = project.GetModuleReferences();
          var reference = references.FirstOrDefault(delegate(IProjectToModuleReference candidateReference)
                                                      {
                                                        return StringComparer.OrdinalIgnoreCase.Equals(candidateReference.Name, name);
                                                      });
          if (reference != null)
            return reference;
        }

        if (result == null)
          return null;
      }

      return result;
    }

    /// <summary>
    /// Decodes count-index. With two siblings named A.cs (compared ignoring case), 2-1 returns the
    /// second one. A different sibling count or a tag without exactly one dash gives null, and
    /// non-numeric parts make int.Parse throw. An item with no parent is returned as is.
    /// </summary>
    private static IProjectItem FindProjectItemByAmbiguityIndex(IProjectItem candidateItem, string ambiguityIndex)
    {
      var parentFolder = candidateItem.ParentFolder;
      if (parentFolder == null)
        return candidateItem;

      var tags = ambiguityIndex.Split('-');
      if (tags.Length != 2)
        return null;

      var subItems = parentFolder.GetSubItems().Where(subItem => StringComparer.OrdinalIgnoreCase.Equals(subItem.Name, candidateItem.Name)).ToArray();
      if (subItems.Length != int.Parse(tags[0]))
        return null;

      return subItems[int.Parse(tags[1])];
    }

    /// <summary>
    /// Gets Persistent ID for a project element.
    /// </summary>
    /// <param name="projectItem">Project element.</param>
    /// <returns>Persistent ID.</returns>
    public static string GetPersistentID(IProjectItem projectItem)
    {
      // Pushes items from the target up to the first project with a GUID, or up to the top, so
      // popping writes them outermost first.
      var rootDownPath = new Stack<IProjectItem>();
      // Initial capacity: 36 characters for the GUID text, plus each name with room for its
      // prefix, separator and slash.
      var stringLength = 36;

      var item = projectItem;
      while (item != null)
      {
        rootDownPath.Push(item);
        stringLength += item.Name.Length + 3;
        var project = item as IProject;
        if (project != null && project.Guid != Guid.Empty)
          break;
        item = item.ParentFolder;
      }

      var result = new StringBuilder(stringLength);
      while (rootDownPath.Count > 0)
      {
        if (result.Length > 0)
          result.Append(FileSystemDefinition.AltDirectorySeparatorChar);
        
        var curItem = rootDownPath.Pop();
        var curProject = curItem as IProject;
        if (curProject != null)
        {
          var guid = curProject.Guid;
          if (guid != Guid.Empty)
          {
            // A project with a GUID is written as that GUID in upper case; any other item is
            // written as d:name if it is a folder, or f:name otherwise.
            result.Append(guid.ToString().ToUpperInvariant());
            continue;
          }
        }

        var prefix = curItem is IProjectFolder ? FOLDER_PREFIX : FILE_PREFIX;
        result.Append(prefix);
        result.Append(SEPARATOR);
        result.Append(curItem.Name);
      }

      var projectFile = projectItem as IProjectFile;
      if (projectFile != null)
      {
        var folder = projectFile.ParentFolder;
        // ReSharper disable once PossibleNullReferenceException
        var project = projectFile.GetProject();
        bool isFromSolution = project != null && project.ProjectKind == ProjectKind.SOLUTION_FOLDER;
        // Linked files also record their location relative to the parent folder, with the volume
        // and directory separators replaced by ! and ?, so the lookup can find them by location.
        if (projectFile.IsLinked)
        {
          // Get relative path.
          var driveLocation = folder.Location;
          var relativePath = projectFile.Location.ConvertToRelativePath(driveLocation).ToString();
          relativePath = relativePath.Replace(FileSystemDefinition.VolumeSeparatorChar, DRIVE_SEPARATOR).Replace(FileSystemDefinition.DirectorySeparatorChar, PATH_SEPARATOR).Replace(FileSystemDefinition.AltDirectorySeparatorChar, PATH_SEPARATOR);
          result.AppendFormat("{0}{1}{2}{3}", FileSystemDefinition.AltDirectorySeparatorChar, FILE_LINKED_PREFIX, SEPARATOR, relativePath);
        }
        else if (isFromSolution)
        {
          // Get relative path.
          var driveLocation = folder.Location;
          // Files in a solution-folder project record their path relative to the solution file
          // path when it is set, and relative to the parent folder otherwise.
          var solutionPath = project.GetSolution().SolutionFilePath;
          if (!solutionPath.IsNullOrEmpty())
            driveLocation = solutionPath;
          var relativePath = projectFile.Location.ConvertToRelativePath(driveLocation).ToString();
          relativePath = relativePath.Replace(FileSystemDefinition.VolumeSeparatorChar, DRIVE_SEPARATOR).Replace(FileSystemDefinition.DirectorySeparatorChar, PATH_SEPARATOR).Replace(FileSystemDefinition.AltDirectorySeparatorChar, PATH_SEPARATOR);
          result.AppendFormat("{0}{1}{2}{3}", FileSystemDefinition.AltDirectorySeparatorChar, FILE_SOLUTION_PREFIX, SEPARATOR, relativePath);
        }

        // When the folder holds several files with this name, z:count-index is appended, for
        // example z:2-1 for the second of two, for FindProjectItemByAmbiguityIndex to decode.
        var collection = folder.GetSubItems(projectFile.Name).OfType<IProjectFile>().ToArray();
        var length = collection.Count();
          // Do a trick here to disambiguate the case when two file with the same name are somewhere deep inside nested folders.
        if (length > 1)
        {
          var currentIndex = Array.IndexOf(collection, projectFile);
          result.AppendFormat("{0}{1}{2}{3}-{4}", FileSystemDefinition.AltDirectorySeparatorChar, FILE_DIFF_PREFIX, SEPARATOR, length, currentIndex);
        }
      }

      return result.ToString();
    }

    /// <summary>
    /// Depth-first and lazy: each sub-item is yielded before the contents of its own folder.
    /// </summary>
    public static IEnumerable<IProjectItem> GetSubItemsRecursively([NotNull] this IProjectFolder item)
    {
      foreach (var subItem in item.GetSubItems())
      {
        yield return subItem;

        var projectFolder = subItem as IProjectFolder;
        if (projectFolder != null)
          foreach (var subSubItem in GetSubItemsRecursively(projectFolder))
            yield return subSubItem;
      }
    }

    /// <summary>
    /// Checks for a direct child named what first, then searches each subfolder in turn and returns
    /// the first match, or null.
    /// </summary>
    public static IProjectItem GetSubItemRecursively(IProjectFolder where, string what)
    {
      var result = where.GetSubItem(what);
      if (result != null)
        return result;

      foreach (var projectFolder in where.GetSubItems().OfType<IProjectFolder>())
      {
        result = GetSubItemRecursively(projectFolder, what);
        if (result != null)
          return result;
      }

      return null;
    }

    /// <summary>
    /// The project's ID followed by an r segment with the reference name, which the lookup's
    /// reference branch matches ignoring case.
    /// </summary>
    public static string GetPersistentID(IProjectToModuleReference projectToModuleReference)
    {
      var project = projectToModuleReference.GetProject();
      return project.GetPersistentID() + FileSystemDefinition.AltDirectorySeparatorChar + REF_PREFIX + SEPARATOR + projectToModuleReference.Name;
    }

    /// <summary>
    /// The project's ID followed by an sdk_r segment holding the SDK name.
    /// </summary>
    public static string GetPersistentID(JetBrains.ProjectModel.References.Impl.SdkReferenceImpl sdkReferenceImpl)
    {
      var project = sdkReferenceImpl.GetProject();
      return project.GetPersistentID() + FileSystemDefinition.AltDirectorySeparatorChar + SDK_REF_PREFIX + SEPARATOR + sdkReferenceImpl.SdkReferenceInfo.SdkName;
    }

    /// <summary>
    /// Only regular projects and web sites that have a location qualify; a null project throws
    /// ArgumentNullException.
    /// </summary>
    public static bool IsProjectFromUserView([NotNull] this IProject project)
    {
      if (project == null)
        throw new ArgumentNullException("project");
      var projectKind = project.ProjectKind;
      return (projectKind == ProjectKind.REGULAR_PROJECT || projectKind == ProjectKind.WEB_SITE) && !project.Location.IsNullOrEmpty();
    }

    /// <summary>
    /// Gets solution project by its full path.
    /// </summary>
    /// <see cref="TryGetProjectByFullPath"/>
    /// <param name="solution">Solution.</param>
    /// <param name="path">Full path of the project.</param>
    /// <returns>Project or null.</returns>
    /// <exception cref="InvalidOperationException">No project found or multiple projects found.</exception>
    [NotNull]
    public static IProject GetProjectByFullPath([NotNull] ISolution solution, [NotNull] FileSystemPath path)
    {
      // Throws with the first message when no project matches and with the second when several do.
      return GetProjectsByFullPathCore(solution, path)
        .Single(string.Format("There are no projects in the solution at {0}.", path.QuoteIfNeeded()),
                string.Format("There are multiple projects in the solution at {0}.", path.QuoteIfNeeded()));
    }

    /// <summary>
    /// Gets solution project by its full path.
    /// </summary>
    /// <see cref="GetProjectByFullPath"/>
    /// <param name="solution">Solution.</param>
    /// <param name="path">Full path of the project.</param>
    /// <returns>Project or null.</returns>
    [CanBeNull]
    public static IProject TryGetProjectByFullPath([NotNull] ISolution solution, [NotNull] FileSystemPath path)
    {
      var projects = GetProjectsByFullPathCore(solution, path).ToList();
      // Returns null on zero or several matches instead of throwing.
      if (projects.Count != 1)
        return null;
      return projects[0];
    }

    private static IEnumerable<IProject> GetProjectsByFullPathCore([NotNull] ISolution solution, [NotNull] FileSystemPath path)
    {
      if (solution == null)
        throw new ArgumentNullException("solution");
      if (path == null)
        throw new ArgumentNullException("path");
      // Linked and invalid items are skipped, and each remaining item maps to its project.
      // Distinct then collapses several items of one project into a single entry.
      return solution.FindProjectItemsByLocation(path)
        .Where(item => !item.IsLinked && item.IsValid())
        .Select(item => item.GetProject())
        .Where(IsProjectFromUserView)
        .Distinct();
    }
  }
}
