/*
 * Reads the settings profile whose path comes from the configured custom settings profile and
 * mounts it as a non-writable layer at the temporary-override priority. The path reaches the base
 * provider as a property that GetPath builds once, when the component is constructed.
 */
#region

using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.Storage.Persistence;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;
using SavingEmptyContent = JetBrains.Application.Settings.Storage.Persistence.SettingsStoreSerializationToXmlDiskFile.SavingEmptyContent;

#endregion

namespace JetBrains.CommandLine.InspectCode.Settings
{
  /// <summary>
  /// Mounts the user's settings profile as a shell-level file-backed layer.
  /// </summary>
  [ShellComponent]
  public class InspectCodeCustomSettingsStorage : FileSettingsStorageProviderBase
  {
    /// <summary>
    /// GetPath runs before the base constructor, because its result is a base argument, so the
    /// settings must already hold the profile path when the shell creates this component.
    /// </summary>
    public InspectCodeCustomSettingsStorage([NotNull] Lifetime lifetime, IInspectCodeSettings settings, [NotNull] IIsAvailable isAvailable, [NotNull] IThreading threading, [NotNull] IFileSystemTracker filetracker, [NotNull] FileSettingsStorageBehavior behavior)
      : base(
        lifetime, 
        "InspectCode custom settings profile", 
        GetPath(lifetime, settings), 
        isWritable: false,
        priority: SettingsStorageMountPointPriorityClasses.TemporaryOverrideWriteOperations, 
        isAvailable: isAvailable, 
        whenNoContent: SavingEmptyContent.KeepFile, 
        threading: threading, 
        filetracker: filetracker, 
        behavior: behavior)
    {
    }

    /// <summary>
    /// The property shares the component's lifetime, so the path value stays available for as long
    /// as the mounted layer exists.
    /// </summary>
    static IProperty<FileSystemPath> GetPath(Lifetime lifetime, IInspectCodeSettings settings)
    {
      // The property is built once from the configured path and does not follow later changes to
      // the settings.
      return new Property<FileSystemPath>(lifetime, "InspectCode.CustomSettingsProfilePath", settings.CustomSettingsProfile);
    }
  }
}
