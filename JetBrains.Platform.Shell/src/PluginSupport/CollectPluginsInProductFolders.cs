/*
 * Discovers plugins in a fixed list of folders: the Plugins subfolder of the install directory,
 * then Plugins subfolders of per-user settings directories. DiscoverPluginSourceInfo builds that
 * list and turns each folder into one PluginSourceInfo, using a single MetadataLoader for all of
 * them. Each result holds the plugins found in the folder's child directories and loose child
 * files, plus info records describing the scan. A missing folder or a thrown exception becomes an
 * info or error record instead of a failure. A subclass can override IsEnabled to skip discovery
 * and return one info record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Env;
using JetBrains.Application.Env.Components;
using JetBrains.DataFlow;
using JetBrains.Metadata.Reader.API;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.Application.PluginSupport
{
  using SpecialFolder = Environment.SpecialFolder;

  [EnvironmentComponent(Sharing.Product)]
  public class CollectPluginsInProductFolders : IPluginSource
  {
    /// <summary>
    /// Sender id attached to every record this class creates, so readers can tell where the records
    /// came from.
    /// </summary>
    public static readonly string InfoRecordSenderId = "StandardPluginFolders";
    private const string PluginsFolderName = "Plugins";

    private readonly Lifetime myLifetime;
    private readonly ProductSettingsLocation myProductSettingsLocation;
    private readonly IApplicationDescriptor myProduct;

    public CollectPluginsInProductFolders(Lifetime lifetime,
      ProductSettingsLocation productSettingsLocation,
      IApplicationDescriptor product)
    {
      myLifetime = lifetime;
      myProductSettingsLocation = productSettingsLocation;
      myProduct = product;
    }

    /// <summary>
    /// Scans one folder. A missing folder or any exception yields a PluginSourceInfo with a single
    /// record and no plugins.
    /// </summary>
    private static PluginSourceInfo PluginSourceFromDirectory(
      [NotNull] Lifetime lifetime, [NotNull] FileSystemPath pathDir,
      [NotNull] IApplicationDescriptor product, [NotNull] MetadataLoader loader)
    {
      if (pathDir == null) throw new ArgumentNullException("pathDir");
      if (product == null) throw new ArgumentNullException("product");
      if (loader == null) throw new ArgumentNullException("loader");
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      try
      {
        // A missing folder is reported at Info kind, not Error, since the user folders often do
        // not exist.
        if (!pathDir.ExistsDirectory)
          return PluginSourceInfo.FromRecord(
            new PluginsDirectory.Record(
              PluginsDirectory.RecordKind.Info, InfoRecordSenderId,
              new RichText(
                string.Format("There are no plugins at the standard plugins location {0} because there is no such directory.",
                              pathDir.QuoteIfNeeded()))));

        // Shared by the discovery helpers for child directories and files, so one list gathers the
        // records for this whole folder.
        ICollection<PluginsDirectory.Record> infoRecords = new List<PluginsDirectory.Record>();
        var directoryPaths = pathDir.GetChildDirectories().ToList();
        // SelectMany is lazy, so the helpers run only at the ToList call at the end of the try
        // block. Their records are added after the summary record, and their exceptions are still
        // caught below.
        var plugins =
          directoryPaths.SelectMany(pathChildDir =>
                                    DiscoverPluginsInDirectory.CreatePluginsFromDirectory(lifetime, pathChildDir, product, infoRecords, loader));
        var filePaths = pathDir.GetChildFiles().ToList();
        // Each loose file is paired with the sender id. When there are no files, this step is
        // skipped.
        if (filePaths.Any())
          plugins = plugins.Concat(DiscoverPluginsInDirectory.CreatePluginsFromFileSet(
            lifetime, filePaths.Select(pathChildFile => JetTuple.Of(InfoRecordSenderId, pathChildFile)),
            product, infoRecords, loader));
        // Reports the counts taken before discovery. For example, 3 subfolders and 2 files give "3
        // plugin folders and 2 outside-any-folder files".
        infoRecords.Add(new PluginsDirectory.Record(PluginsDirectory.RecordKind.Info, InfoRecordSenderId,
                                                    new RichText(
                                                      string.Format(
                                                        "Collected plugins from {0:N0} plugin folders and {1:N0} outside-any-folder files under the standard plugins location {2} (hidden files and folders were ignored, if any).",
                                                        directoryPaths.Count, filePaths.Count,
                                                        pathDir.QuoteIfNeeded()))));

        return new PluginSourceInfo(plugins.ToList(), infoRecords);
      }
      catch (Exception e)
      {
        // Logs the exception, then returns an Error record that carries the exception and its
        // rendered message.
        Logger.LogExceptionSilently(e);
        return PluginSourceInfo.FromRecord(
          new PluginsDirectory.Record(
            PluginsDirectory.RecordKind.Error, InfoRecordSenderId, new RichText(
                                                                     string.Format(
                                                                       "Error collecting plugins from the standard folder {0}. {1}",
                                                                       pathDir.QuoteIfNeeded(),
                                                                       ExceptionRenderer.RenderException(e).Message)), e));
      }
    }

    [NotNull]
    public static FileSystemPath GetPluginsFolderMachine(ProductSettingsLocation productSettingsLocation)
    {
      // For example, an install directory X gives X\Plugins.
      return productSettingsLocation.InstallDir.Combine(PluginsFolderName);
    }

    [NotNull]
    public static IEnumerable<FileSystemPath> GetPluginsFoldersInUserSettings(
      AnyProductSettingsLocation productSettingsLocation, IProductNameAndVersion product)
    {
      // Candidates are produced in order: local application data before roaming, and for each, the
      // five flags below, up to ten paths. The iterator is lazy, so GetUserSettingsDir runs only
      // when the result is enumerated.
      foreach (var folder in new[] { SpecialFolder.LocalApplicationData, SpecialFolder.ApplicationData })
      {
        foreach (var location in new[]
                                {
                                  ProductSettingsLocationFlag.AnyProductAnyVersion,
                                  ProductSettingsLocationFlag.AnyProductPlatformVersion,
                                  ProductSettingsLocationFlag.ThisProductAnyVersion,
                                  ProductSettingsLocationFlag.ThisProductThisVersionAnyEnvironment,
                                  ProductSettingsLocationFlag.ThisProductThisVersionThisEnvironment
                                })
        {
          var pathDir =
            Logger.Catch(() => productSettingsLocation.GetUserSettingsDir(folder, location, product));
          // A null or empty settings directory produces no candidate, so fewer than ten paths can
          // be returned.
          if (!pathDir.IsNullOrEmpty()) yield return pathDir.Combine(PluginsFolderName);
        }
      }
    }

    [NotNull]
    public static FileSystemPath[] GetAllPredefinedPluginsFolders(ProductSettingsLocation productSettingsLocation)
    {
      // The machine folder always comes first. ToArray makes the list a fixed array.
      return new[] { GetPluginsFolderMachine(productSettingsLocation) }.Concat(
                    GetPluginsFoldersInUserSettings(productSettingsLocation.AnyProductSettingsLocation, productSettingsLocation.Product)).
        ToArray();
    }

    #region IPluginSource Members

    public ICollection<PluginSourceInfo> DiscoverPluginSourceInfo()
    {
      // The loader is disposed when the using block exits, so every folder must be scanned before
      // that.
      using (var loader = new MetadataLoader())
      {
        if (!IsEnabled)
          return new[]
                 {
                   PluginSourceInfo.FromRecord(new PluginsDirectory.Record(PluginsDirectory.RecordKind.Info,
                                                                           InfoRecordSenderId,
                                                                           new RichText(
                                                                             "Loading plugins from standard plugin folders was suppressed by the product.")))
                 };

        var predefinedPluginsFolders = GetAllPredefinedPluginsFolders(myProductSettingsLocation);
        // ToList forces every folder to be scanned while the loader is still open. A lazy Select
        // would run after disposal.
        return predefinedPluginsFolders.Select(pathDir => PluginSourceFromDirectory(myLifetime, pathDir, myProduct, loader)).ToList();
      }
    }

    #endregion

    /// <summary>
    /// Subclasses return false to suppress scanning of the standard folders.
    /// </summary>
    protected virtual bool IsEnabled
    {
      get { return true; }
    }
  }
}
