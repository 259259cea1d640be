/*
 * Exposes, for each project, the identities of its shared and personal settings layers and a
 * factory for a store that writes into the project's shared file. All three are computed once, in
 * the constructor, from the two injected storages' mount points.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.ProjectModel.DataContext;
using JetBrains.ProjectModel.Settings.Storages;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.Util;
using DefaultFileStorages = JetBrains.Application.Settings.Storage.DefaultFileStorages;

namespace JetBrains.ProjectModel.Settings.Store
{
  [ProjectComponent]
  public class ProjectSettings
  {
    /// <summary>
    /// Targets the shared mount point within a smart context range of the project's data context,
    /// even though that storage is created as not writable.
    /// </summary>
    [NotNull] public readonly Func<IContextBoundSettingsStore> BindForWritingToProjectShared;
    [NotNull] public readonly UserFriendlySettingsLayer.Identity ProjectSharedLayerId;
    [NotNull] public readonly UserFriendlySettingsLayer.Identity ProjectPersonalLayerId;

    public ProjectSettings(IProject project, ProjectSettingsStorageShared shared, ProjectSettingsStoragePersonal personal, JetBrains.Application.Settings.ISettingsStore store)
    {
      ProjectSharedLayerId = new UserFriendlySettingsLayer.Identity(shared.MountPoint);
      // ProjectSettingsUpgrade compares reset events against this identity to recognize a reset of
      // the personal layer.
      ProjectPersonalLayerId = new UserFriendlySettingsLayer.Identity(personal.MountPoint);

      BindForWritingToProjectShared = DefaultFileStorages.GlobalSettings.BindForSmartWritingToReadonlyContext(store, shared.MountPoint, ContextRange.Smart(project.ToDataContext()));
    }
  }
}
