/*
 * Serves as the base for solution-level settings file storages. It derives the name, storage path,
 * priority, writability and availability from the solution and a personal flag, and passes them to
 * the child-container base.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Configuration;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.Storage.Persistence;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.ProjectModel.DataContext;
using JetBrains.ProjectModel.Impl;
using JetBrains.Threading;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Settings.Storages
{
  public abstract class SolutionSettingsStorageBase : SettingsStorageProviderBaseInChildContainer
  {
    /// <summary>
    /// For a solution named Demo, the name is "Solution 'Demo' personal" or "Solution 'Demo'
    /// team-shared"; the name is wrapped in literal quotes rather than quoted only when needed.
    /// isPersonal also chooses the storage scope and priority, and it becomes isWritable, so the
    /// shared storage is not writable. c3, the locks, is used only for the availability check,
    /// which matches DataConstants.SOLUTION against this solution.
    /// </summary>
    protected SolutionSettingsStorageBase([NotNull] Lifetime lifetime, [NotNull] ISolution solution, bool isPersonal,
     IThreading c1, IFileSystemTracker c2, SettingsStorageProvidersCollection expose, IShellLocks c3, FileSettingsStorageBehavior c4, IEnumerable<KeyValuePair<PropertyId, object>> metadata, SolutionFileLocationLive c5)
        : base(lifetime, string.Format("Solution '{0}' {1}", solution.Name, isPersonal ? "personal" : "team-shared"), SolutionElement.GetSolutionSettingsStoragePath(lifetime, c5, isPersonal ? JetBrains.Application.Configuration.XmlExternalizationScope.UserExternalization : JetBrains.Application.Configuration.XmlExternalizationScope.ProjectExternalization), isPersonal, isPersonal ? ProjectModelSettingsStorageMountPointPriorityClasses.SolutionUser : ProjectModelSettingsStorageMountPointPriorityClasses.SolutionShared, new IsAvailableByDataConstant<ISolution>(lifetime, DataConstants.SOLUTION, solution, c3), JetBrains.Application.Settings.Storage.Persistence.SettingsStoreSerializationToXmlDiskFile.SavingEmptyContent.SaveSchemaDefinedDefaults, c1, c2, c4, expose, metadata)
    {
    }
  }
}
