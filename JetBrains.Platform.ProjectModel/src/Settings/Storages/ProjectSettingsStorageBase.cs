/*
 * Sets the mount priorities for solution and project settings layers and provides the base for
 * project-level file storages. The base constructor derives everything it needs from the project
 * and a personal flag: display name, live storage path, priority, writability and availability.
 * The path is a property bound to the project folder and the project file location, so it is
 * recomputed whenever either changes. Static helpers map a project file path to its settings file
 * path and build the legacy settings file path.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Configuration;
using JetBrains.Application.Env;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.Storage.Persistence;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.ProjectModel.DataContext;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Settings.Store;
using JetBrains.Threading;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Interop.WinApi;

namespace JetBrains.ProjectModel.Settings.Storages
{
  public static class ProjectModelSettingsStorageMountPointPriorityClasses
  {
    /// <summary>
    /// These four values scale HierarchyStorage by 1, 1.1, 1.2 and 1.3, so solution shared,
    /// solution personal, project shared and project personal keep a fixed order relative to one
    /// another.
    /// </summary>
    public static readonly double SolutionShared = SettingsStorageMountPointPriorityClasses.HierarchyStorage * 1;
    public static readonly double SolutionUser = SettingsStorageMountPointPriorityClasses.HierarchyStorage * 1.1;

    public static readonly double ProjectShared = SettingsStorageMountPointPriorityClasses.HierarchyStorage * 1.2;
    public static readonly double ProjectUser = SettingsStorageMountPointPriorityClasses.HierarchyStorage * 1.3;
  }

  public abstract class ProjectSettingsStorageBase : SettingsStorageProviderBaseInChildContainer
  {
    /// <summary>
    /// isPersonal drives four choices: the name suffix ("Personal" or "Shared"), the storage scope,
    /// the priority class and the isWritable argument. For a project named Core that needs no
    /// quoting, the shared storage is named "Project Core Shared" and is not writable. The storage
    /// counts as available only when DataConstants.Project in a context matches this project.
    /// </summary>
    protected ProjectSettingsStorageBase(
      [NotNull] Lifetime lifetime,
      [NotNull] IProject project,
      bool isPersonal,
      [NotNull] IThreading threading,
      [NotNull] IFileSystemTracker filetracker,
      SettingsStorageProvidersCollection c1, IShellLocks locks, FileSettingsStorageBehavior behavior, IEnumerable<KeyValuePair<PropertyId, object>> metadata, ProjectLocationLive location)
        : base(lifetime, string.Format("Project {0} {1}", StringUtil.QuoteIfNeeded(project.Name), isPersonal ? "Personal" : "Shared"), GetProjectStoragePath(lifetime, location, isPersonal), isPersonal,
               isPersonal ? ProjectModelSettingsStorageMountPointPriorityClasses.ProjectUser : ProjectModelSettingsStorageMountPointPriorityClasses.ProjectShared,
               new IsAvailableByDataConstant<IProject>(lifetime, DataConstants.Project, project, locks),
               SettingsStoreSerializationToXmlDiskFile.SavingEmptyContent.SaveSchemaDefinedDefaults,
               threading, filetracker, behavior, c1, metadata)
    {
    }

    [NotNull]
    private static IProperty<FileSystemPath> GetProjectStoragePath(
      [NotNull] Lifetime lifetime, [NotNull] ProjectLocationLive location, bool isPersonal)
    {
      // Both arguments are checked before the property is created, because the binding below
      // dereferences location.
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (location == null) throw new ArgumentNullException("location");

      // The personal path property is named with a "Personal" suffix and the shared one with none,
      // so the two can be told apart in change logs.
      var result = new Property<FileSystemPath>(lifetime, "ProjectSettingsStoragePath" + (isPersonal ? "Personal" : ""));

      // Projects not shown in the user view get the property with nothing bound to it.
      if (!location.Project.IsProjectFromUserView())
        return result;

      // The binding recomputes the path whenever either location changes. The personal storage
      // uses UserExternalization and the shared storage uses ProjectExternalization, which selects
      // the file suffix.
      PropertyBinding.Create2(lifetime, location.ProjectLocation, location.ProjectFileLocation, result,
       (FileSystemPath projectLocation, FileSystemPath projectFileLocation) => ConvertProjectFilePathToSettingsStoragePath(location.Project.Name, projectLocation, projectFileLocation, isPersonal ? JetBrains.Application.Configuration.XmlExternalizationScope.UserExternalization : JetBrains.Application.Configuration.XmlExternalizationScope.ProjectExternalization), null);
      // Property changes are logged under the tag "PPP" for as long as the lifetime lasts.
      result.LogChanges(lifetime, "PPP");
      return result;
    }

    [CanBeNull]
    public static FileSystemPath ConvertProjectFilePathToSettingsStoragePath(
      string projectName, [CanBeNull] FileSystemPath projectLocation, [CanBeNull] FileSystemPath projectFilePath, XmlExternalizationScope scope)
    {
      // An absolute project file path takes priority, and the suffix is appended after its
      // existing extension. For example, C:\src\App\App.csproj becomes App.csproj followed by the
      // scope suffix in the same folder.
      if (!projectFilePath.IsNullOrEmpty() && projectFilePath.IsAbsolute)
        return projectFilePath.ChangeExtension(projectFilePath.ExtensionNoDot + SolutionElement.GetSolutionOrProjectSettingsStorageFileSuffix(scope));

      // The fallback is the project folder plus the project name, ".proj" and the suffix. For
      // example, C:\src\App with the name App becomes C:\src\App\App.proj plus the suffix.
      if (!projectLocation.IsNullOrEmpty() && projectLocation.IsAbsolute)
        return projectLocation.Combine(projectName + ".proj" + SolutionElement.GetSolutionOrProjectSettingsStorageFileSuffix(scope));

      // A null result means neither location was an absolute path.
      return null;
    }

    /// <summary>
    /// Tries to return the legacy path for project settings.
    /// </summary>
    [CanBeNull]
    public static FileSystemPath GetLegacySettingsFilePath([NotNull] IProject project, XmlExternalizationScope scope, IApplicationDescriptor product)
    {
      if (project == null) throw new ArgumentNullException("project");
      var projectItem = project.ProjectFile;
      // For a project with no project file, the result is null. Otherwise the legacy suffix, which
      // depends on both scope and product, is appended after the file's extension.
      return projectItem == null ? null : projectItem.Location.ChangeExtension(projectItem.Location.ExtensionNoDot + SolutionElement.GetSolutionOrProjectLegacySettingsFileSuffix(scope, product));
    }
  }
}
