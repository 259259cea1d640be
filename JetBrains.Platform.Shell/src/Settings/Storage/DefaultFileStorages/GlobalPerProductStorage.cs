/*
 * Registers a writable XML settings file, named "This computer", that all versions of the current
 * product share in the user's application data folder. It is built like the all-products storage,
 * but the path and the origin text depend on the injected product. Its metadata does not hide it
 * from the user-friendly layers.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.Env;
using JetBrains.Application.Env.Components;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.Settings.Storage.Persistence;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.Threading;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Application.Settings.Store.Implementation;
// ReSharper disable InconsistentNaming

namespace JetBrains.Application.Settings.Storage.DefaultFileStorages {
  [ShellComponent]
  public class GlobalPerProductStorage : FileSettingsStorageProviderBase {
    public GlobalPerProductStorage(
      [NotNull] Lifetime lifetime,
      [NotNull] AnyProductSettingsLocation settingsLocation,
      [NotNull] IThreading threading,
      [NotNull] IFileSystemTracker filetracker,
      [NotNull] IProductNameAndVersion product,
      [NotNull] FileSettingsStorageBehavior behavior
    ) : base(
      lifetime,
      "This computer",
      GetPath(lifetime, settingsLocation, product),
      true,
      SettingsStorageMountPointPriorityClasses.GlobalPerProductStorage,
      IsAvailable.Always,
      SettingsStoreSerializationToXmlDiskFile.SavingEmptyContent.KeepFile,
      threading,
      filetracker,
      behavior,
      myMountsMetadata(product)
      ) {
    }

    /// <summary>
    /// Uses the ThisProductAnyVersion flag with the product, so the folder varies by product but
    /// not by version. The resolved path is fixed and wrapped in a lifetime-bound Property for the
    /// base class.
    /// </summary>
    [NotNull]
    private static Property<FileSystemPath> GetPath(
      [NotNull] Lifetime lifetime,
      [NotNull] AnyProductSettingsLocation settingsLocation,
      [NotNull] IProductNameAndVersion product
    ) {
      // Path inside one individual Roaming/ThisProductAllVersions folder, shared between all versions of given product on given machine.
      FileSystemPath path = settingsLocation.GetUserSettingsDir(
          Environment.SpecialFolder.ApplicationData,
          ProductSettingsLocationFlag.ThisProductAnyVersion,
          product
          ).Combine(AnyProductSettingsLocation.GlobalSettingsStorageFileName);
      return new Property<FileSystemPath>(lifetime, "GlobalSettingsStorage/ThisProduct", path);
    }

    /// <summary>
    /// A function rather than a dictionary, because the origin text needs the product name. Each
    /// call builds a fresh dictionary, so instances do not share metadata objects.
    /// </summary>
    [NotNull]
    private static readonly Func<IProductNameAndVersion, Dictionary<PropertyId, object>> myMountsMetadata =
      static (product) => new Dictionary<PropertyId, object>
      {
        {UserFriendlySettingsLayers.Origin, $"{product.ProductName} User Application Data folder."},
        {UserInjectedSettingsLayers.IsHostingUserInjections, true},
      };
  }
}
