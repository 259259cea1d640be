/*
 * Registers, as a shell component, a read-only XML settings file shared by every product and
 * version, located in the user's application data folder. The constructor only forwards fixed
 * arguments to FileSettingsStorageProviderBase, together with the path from GetPath and the static
 * metadata.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.Env.Components;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.Settings.Storage.Persistence;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.Threading;
using JetBrains.DataFlow;
using JetBrains.Util;
// ReSharper disable InconsistentNaming

namespace JetBrains.Application.Settings.Storage.DefaultFileStorages {
  [ShellComponent]
  public class GlobalAllProductsStorage : FileSettingsStorageProviderBase {
    public GlobalAllProductsStorage(
      [NotNull] Lifetime lifetime,
      [NotNull] AnyProductSettingsLocation settingsLocation,
      [NotNull] IThreading threading,
      [NotNull] IFileSystemTracker filetracker,
      [NotNull] FileSettingsStorageBehavior behavior
    ) : base(
      lifetime,
      $"Defaults for All {CompanyInfo.Name} Products",
      GetPath(lifetime, settingsLocation),
      false,
      SettingsStorageMountPointPriorityClasses.GlobalAllProductStorage,
      IsAvailable.Always,
      SettingsStoreSerializationToXmlDiskFile.SavingEmptyContent.KeepFile,
      threading,
      filetracker,
      behavior,
      myMountsMetadata
      ) {
    }

    /// <summary>
    /// Resolves the file once and wraps it in a Property tied to lifetime, because the base class
    /// takes an observable path. No product argument is passed, matching the any-product,
    /// any-version flag.
    /// </summary>
    [NotNull]
    private static Property<FileSystemPath> GetPath([NotNull] Lifetime lifetime, [NotNull] AnyProductSettingsLocation settingsLocation) {
      // Shared across products and versions, usually %APPDATA%
      var path = settingsLocation.GetUserSettingsDir(
          Environment.SpecialFolder.ApplicationData,
          ProductSettingsLocationFlag.AnyProductAnyVersion,
          null)
        .Combine(AnyProductSettingsLocation.GlobalSettingsStorageFileName);
      return new Property<FileSystemPath>(lifetime, "GlobalSettingsStorage/AllProducts", path);
    }

    /// <summary>
    /// Static readonly, so it is initialized before any instance constructor runs and is already
    /// populated when handed to the base. It marks the mount as hidden from the user-friendly
    /// layers and as hosting user injections. One dictionary instance serves every construction.
    /// </summary>
    [NotNull] private static readonly Dictionary<PropertyId, object> myMountsMetadata = new()
    {
      {UserFriendlySettingsLayers.Origin, "User Application Data folder."},
      {UserFriendlySettingsLayers.IsHiddenFromUserFriendlyLayers, true},
      {UserInjectedSettingsLayers.IsHostingUserInjections, true},
    };
  }
}
