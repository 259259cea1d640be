/*
 * Declares the four concrete settings file storages: personal and shared for both projects and
 * solutions. Each is a thin subclass that passes a personal flag and a static metadata table to
 * its base. The metadata supplies the origin text shown to users and marks each storage as hosting
 * user injections. The project storages are also hidden from the user-friendly layer list. The
 * solution storages additionally feed a themed icon into their mount point metadata.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.Storage.Persistence;
using JetBrains.ProjectModel.Resources;
using JetBrains.Threading;
using JetBrains.DataFlow;
using JetBrains.UI.Icons;

namespace JetBrains.ProjectModel.Settings.Storages
{
  [ProjectComponent]
  public class ProjectSettingsStoragePersonal : ProjectSettingsStorageBase
  {
    /// <summary>
    /// This static table is shared by every instance. It hides the project personal layer from
    /// user-friendly layers and allows user injections into it.
    /// </summary>
    private static readonly Dictionary<PropertyId, object> myMountsMetadata = new Dictionary<PropertyId, object>
      {
        {UserFriendlySettingsLayers.Origin, "*proj.DotSettings.User file in project folder — should not be added to Source Code Control"},
        {UserFriendlySettingsLayers.IsHiddenFromUserFriendlyLayers, true},
        {UserInjectedSettingsLayers.IsHostingUserInjections,  true }
      };

    /// <summary>
    /// The single-letter parameters are forwarded in order as threading, file tracker, provider
    /// collection, locks, storage behavior and project location. true selects the personal,
    /// writable variant.
    /// </summary>
    public ProjectSettingsStoragePersonal(
      [NotNull] Lifetime lifetime, [NotNull] IProject project, IThreading a, IFileSystemTracker b, SettingsStorageProvidersCollection c, IShellLocks d, FileSettingsStorageBehavior e, ProjectLocationLive f)
      : base(lifetime, project, true, a, b, c, d, e, myMountsMetadata, f)
    {
    }
  }

  [ProjectComponent]
  public class ProjectSettingsStorageShared : ProjectSettingsStorageBase
  {
    /// <summary>
    /// Same flags as the personal table; only the origin text differs.
    /// </summary>
    private static readonly Dictionary<PropertyId, object> myMountsMetadata = new Dictionary<PropertyId, object>
      {
        {UserFriendlySettingsLayers.Origin, "*proj.DotSettings file in project folder — shared with team if added to Source Code Control"},
        {UserFriendlySettingsLayers.IsHiddenFromUserFriendlyLayers, true},
        {UserInjectedSettingsLayers.IsHostingUserInjections,  true }
      };

    /// <summary>
    /// false selects the shared variant, which is passed to the base as not writable.
    /// </summary>
    public ProjectSettingsStorageShared(
      [NotNull] Lifetime lifetime, [NotNull] IProject project, IThreading a, IFileSystemTracker b, SettingsStorageProvidersCollection c, IShellLocks d, FileSettingsStorageBehavior e, ProjectLocationLive f)
      : base(lifetime, project, false, a, b, c, d, e, myMountsMetadata, f)
    {
    }
  }

  [SolutionInstanceComponent]
  public class SolutionSettingsStoragePersonal : SolutionSettingsStorageBase
  {
    /// <summary>
    /// Unlike the project tables, this table has no IsHiddenFromUserFriendlyLayers entry.
    /// </summary>
    private static readonly Dictionary<PropertyId, object> myMountsMetadata = new Dictionary<PropertyId, object>
      {
        {UserFriendlySettingsLayers.Origin, "sln.DotSettings.User file in solution folder — should not be added to Source Code Control"},
        {UserInjectedSettingsLayers.IsHostingUserInjections, true }
      };
    public SolutionSettingsStoragePersonal(
      [NotNull] Lifetime lifetime, [NotNull] ISolution solution, IThreading c1, IFileSystemTracker c2, SettingsStorageProvidersCollection c3, IShellLocks c4, FileSettingsStorageBehavior c5, SolutionFileLocationLive c6, JetBrains.UI.Icons.IThemedIconManager iconman)
      : base(lifetime, solution, true, c1, c2, c3, c4, c5, myMountsMetadata, c6)
    {
      // The icon's live image source flows into the mount point's Icon metadata property for this
      // lifetime, so a theme change updates the layer icon. GetOrCreateProperty creates the
      // property if the metadata lacks it.
      iconman.GetIcon<ProjectModelThemedIcons.LayerSolutionPersonal>().LiveImageSource.FlowInto(lifetime, MountPoint.Metadata.GetOrCreateProperty<System.Windows.Media.ImageSource>(UserFriendlySettingsLayers.Icon, null, null));
    }
  }

  [SolutionInstanceComponent]
  public class SolutionSettingsStorageShared : SolutionSettingsStorageBase
  {
    /// <summary>
    /// Differs from the personal solution table only in its origin text.
    /// </summary>
    private static readonly Dictionary<PropertyId, object> myMountsMetadata = new Dictionary<PropertyId, object>
      {
        {UserFriendlySettingsLayers.Origin, "sln.DotSettings file in solution folder — shared with team if added to Source Code Control"},
        {UserInjectedSettingsLayers.IsHostingUserInjections, true }
      };

    public SolutionSettingsStorageShared(
      [NotNull] Lifetime lifetime, [NotNull] ISolution solution, IThreading c1, IFileSystemTracker c2, SettingsStorageProvidersCollection c3, IShellLocks c4, FileSettingsStorageBehavior c5, SolutionFileLocationLive c6, JetBrains.UI.Icons.IThemedIconManager iconman)
      : base(lifetime, solution, false, c1, c2, c3, c4, c5, myMountsMetadata, c6)
    {
      // Same icon wiring as the personal storage, but with the shared-layer icon.
      iconman.GetIcon<ProjectModelThemedIcons.LayerSolutionShared>().LiveImageSource.FlowInto(lifetime, MountPoint.Metadata.GetOrCreateProperty<System.Windows.Media.ImageSource>(UserFriendlySettingsLayers.Icon, null, null));
    }
  }
}
