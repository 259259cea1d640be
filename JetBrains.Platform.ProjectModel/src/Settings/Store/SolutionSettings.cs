/*
 * Built per solution, it turns the solution's shared and personal storage mount points into layer
 * identities and keeps a delegate that yields a store writing to the solution-shared file.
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
  /// <summary>
  /// Solution counterpart of ProjectSettings, with writes aimed at the solution-shared file.
  /// </summary>
  [SolutionComponent]
  public class SolutionSettings
  {
    /// <summary>
    /// Each call yields a context-bound store; what is written through it goes to the shared mount
    /// point rather than to whichever layer the context would otherwise pick.
    /// </summary>
    [NotNull] public readonly Func<IContextBoundSettingsStore> BindForWritingToSolutionShared;
    [NotNull] public readonly UserFriendlySettingsLayer.Identity SolutionSharedLayerId;
    [NotNull] public readonly UserFriendlySettingsLayer.Identity SolutionPersonalLayerId;

    public SolutionSettings(ISolution solution, SolutionSettingsStorageShared shared, SolutionSettingsStoragePersonal personal, JetBrains.Application.Settings.ISettingsStore store)
    {
      SolutionSharedLayerId = new UserFriendlySettingsLayer.Identity(shared.MountPoint);
      SolutionPersonalLayerId = new UserFriendlySettingsLayer.Identity(personal.MountPoint);

      // The context range comes from the solution's own data context, so the writer is scoped to
      // this solution.
      BindForWritingToSolutionShared = DefaultFileStorages.GlobalSettings.BindForSmartWritingToReadonlyContext(store, shared.MountPoint, ContextRange.Smart(solution.ToDataContext()));
    }
  }
}
