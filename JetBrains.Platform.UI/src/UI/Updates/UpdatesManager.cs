/*
 * Keeps the update categories for the product and its extensions, saves them between runs, and
 * starts downloads of update information when they are due. The constructor works out the storage
 * file, creates Categories and the shell-product owner, loads the saved XML into Categories, and
 * then lets the owner initialise over what was loaded. It also registers Save to run when the
 * lifetime ends and queues DownloadDueCategories after the configured delay. From then on
 * DownloadDueCategories requeues itself every hour.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Communication;
using JetBrains.Application.DataContext;
using JetBrains.Application.Env.Components;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.Updates.Utils;
using JetBrains.Util;
using Logger = JetBrains.Util.Logger;

namespace JetBrains.UI.Updates
{
  /// <summary>
  /// Keeps the updates categories (the product's own and those added by extensions), stores them
  /// with their downloaded update infos in the product's settings folder, and downloads each active
  /// category's updates information once its check interval has passed, first after
  /// <see cref="UpdatesMangerSettings.DeferInitDownloadTime"/> from the start, while
  /// <see cref="UpdatesMangerSettings.IsDownloadUpdateDataAllowed"/> is on. Everything runs on the
  /// dispatcher thread the manager was created on.
  /// </summary>
  [ShellComponent]
  public class UpdatesManager
  {
    /// <summary>
    /// Read only by Trace: while this is false, trace messages are not logged.
    /// </summary>
    public static readonly bool OptionTrace = false;

    /// <summary>How often the categories are looked at for a due download.</summary>
    private static readonly TimeSpan CheckDueInterval = TimeSpan.FromHours(1);

    /// <summary>
    /// Sits in the non-roaming user settings folder for this product version, shared by every
    /// environment.
    /// </summary>
    private const string StorageFileName = "UpdatesManager.xml";
    /// <summary>
    /// Load ignores the file unless its root element has this name and has children; Save always
    /// writes this root.
    /// </summary>
    private const string StorageRootElement = "UpdatesManager";

    /// <summary>
    /// Queues the deferred first download and each hourly recheck, both tied to myLifetime.
    /// </summary>
    [NotNull] internal readonly IThreading myThreading;
    [NotNull] internal readonly IApplicationDescriptor myApplicationDescriptor;

    /// <summary>
    /// Filled by Load from the storage file before the shell product owner initialises, and written
    /// back by Save when the lifetime ends.
    /// </summary>
    [NotNull] public readonly UpdatesManagerCategories Categories;
    [NotNull] public readonly UpdatesShellProductCategoryOwner ShellProductCategoryOwner;
    [NotNull] public readonly UpdatesLocalInfoManager LocalEnvironmentInfo;

    /// <summary>
    /// Passed to every downloader session and queued check; Save is registered on its end.
    /// </summary>
    [NotNull] private readonly Lifetime myLifetime;
    [NotNull] private readonly WebProxySettingsReader myWebProxySettingsReader;
    [NotNull] private readonly ISettingsStore mySettingsStore;
    [NotNull] private readonly FileSystemPath myStorageFile;

    public UpdatesManager([NotNull] Lifetime lifetime, [NotNull] IThreading threading, [NotNull] IApplicationDescriptor applicationDescriptor,
      [NotNull] UpdatesLocalInfoManager localEnvironmentInfo, [NotNull] WebProxySettingsReader webProxySettingsReader,
      [NotNull] ISettingsStore settingsStore, [NotNull] ProductSettingsLocation productSettingsLocation)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (threading == null) throw new ArgumentNullException("threading");
      if (applicationDescriptor == null) throw new ArgumentNullException("applicationDescriptor");
      if (localEnvironmentInfo == null) throw new ArgumentNullException("localEnvironmentInfo");
      if (webProxySettingsReader == null) throw new ArgumentNullException("webProxySettingsReader");
      if (settingsStore == null) throw new ArgumentNullException("settingsStore");
      if (productSettingsLocation == null) throw new ArgumentNullException("productSettingsLocation");

      myLifetime = lifetime;
      myThreading = threading;
      myApplicationDescriptor = applicationDescriptor;
      LocalEnvironmentInfo = localEnvironmentInfo;
      myWebProxySettingsReader = webProxySettingsReader;
      mySettingsStore = settingsStore;
      // Resolved once here, so Load and Save always use the same path.
      myStorageFile = productSettingsLocation.GetUserSettingsNonRoamingDir(ProductSettingsLocationFlag.ThisProductThisVersionAnyEnvironment).Combine(StorageFileName);

      // Categories must exist before Load fills it and before the owner, which also receives this
      // manager, starts working with it.
      Categories = new UpdatesManagerCategories(this);
      ShellProductCategoryOwner = new UpdatesShellProductCategoryOwner(this);

      Load();
      // Runs after Load, so the owner sees the categories restored from storage rather than an
      // empty set.
      ShellProductCategoryOwner.Init(applicationDescriptor);
      lifetime.AddAction(Save);

      // Read once, when the manager is created; with the default of 0:5:0 the first check runs
      // five minutes after start.
      TimeSpan deferInitDownloadTime = settingsStore.GetValue((Lifetime l, DataContexts dcs) => dcs.CreateOnApplicationWideState(l), (UpdatesMangerSettings s) => s.DeferInitDownloadTime);
      threading.QueueAt(lifetime, "UpdatesManager.InitDownload", deferInitDownloadTime, DownloadDueCategories);
    }

    /// <summary>
    /// Runs the updates filter (an XSLT) over the local environment data and reads the update
    /// infos it produces.
    /// </summary>
    [NotNull]
    public IList<UpdateInfo> RunUpdatesFilter([NotNull] Stream streamFilter, [NotNull] Action<XmlWriter> FWriteLocalEnvironmentData, [CanBeNull] UpdateXsltTestResult testResult)
    {
      return UpdateFilterRunner.RunFilter(streamFilter, FWriteLocalEnvironmentData, testResult);
    }

    /// <summary>
    /// Downloads and filters the category's updates at once on this thread, whatever the settings,
    /// and returns the filter, its input and output for inspection.
    /// </summary>
    [NotNull]
    public UpdateXsltTestResult TestUpdatesXstl([NotNull] UpdatesCategory category, [NotNull] WebProxySettingsReader webProxySettingsReader)
    {
      if (category == null) throw new ArgumentNullException("category");
      // Uses the proxy reader supplied by the caller, not the manager's own, and does not touch
      // LastDownloadAttemptDate.
      return new UpdatesDownloaderSession(myLifetime, category, webProxySettingsReader).TestRun();
    }

    private void DownloadDueCategories()
    {
      // Read again on every pass, so turning downloads on or off takes effect at the next hourly
      // check.
      bool allowed = mySettingsStore.GetValue((Lifetime l, DataContexts dcs) => dcs.CreateOnApplicationWideState(l), (UpdatesMangerSettings s) => s.IsDownloadUpdateDataAllowed);
      if (allowed)
      {
        DateTime now = DateTime.UtcNow;
        // Loops over a copy, so categories added or removed while sessions start cannot break the
        // enumeration.
        foreach (UpdatesCategory category in Categories.Values.ToList())
        {
          // Skips inactive categories, categories without a filter URI, and categories checked too
          // recently; for example, with a 24-hour interval, a last attempt 10 hours ago is skipped
          // and one 25 hours ago is due.
          if (!category.IsActive.Value || category.UpdatesFilterUri == null || now - category.LastDownloadAttemptDate < category.CheckForUpdatesInterval)
            continue;
          Trace(string.Format("Download due for {0}.", category));
          // Stamped before the session starts, so a start that throws is not retried until the
          // interval passes again.
          category.LastDownloadAttemptDate = now;
          try
          {
            new UpdatesDownloaderSession(myLifetime, category, myWebProxySettingsReader).BeginRun();
          }
          catch (Exception ex)
          {
            // A session that fails to start is recorded on the category as a failed download, with
            // the rendered exception message.
            category.RegisterDownloadResult(false, ExceptionRenderer.RenderException(ex).Message, null);
            Logger.LogException(ex);
          }
        }
      }
      else
        Trace("Downloading the updates information is not allowed.");
      // Requeued on every pass, whether or not downloads are allowed, so the hourly cycle keeps
      // running.
      myThreading.QueueAt(myLifetime, "UpdatesManager.CheckDue", CheckDueInterval, DownloadDueCategories);
    }

    private void Load()
    {
      // With no file yet, Categories keeps only what the constructor and owner put into it.
      if (!myStorageFile.ExistsFile)
        return;
      Logger.Catch(() =>
      {
        using (XmlReader reader = XmlReader.Create(myStorageFile.FullPath, new XmlReaderSettings { IgnoreWhitespace = true, IgnoreComments = true }))
        {
          reader.MoveToContent();
          // A different or empty root element means nothing is read.
          if (reader.NodeType != XmlNodeType.Element || reader.LocalName != StorageRootElement || reader.IsEmptyElement)
            return;
          // Steps past the root start tag onto its first child, where ReadFromXml expects to
          // begin.
          reader.Read();
          reader.MoveToContent();
          Categories.ReadFromXml(reader);
        }
      });
    }

    private void Save()
    {
      Logger.Catch(() =>
      {
        // The settings folder may not exist yet on first save.
        myStorageFile.Directory.CreateDirectory();
        using (XmlWriter writer = XmlWriter.Create(myStorageFile.FullPath, new XmlWriterSettings { Indent = true }))
        {
          writer.WriteStartElement(StorageRootElement);
          Categories.WriteToXml(writer);
          writer.WriteEndElement();
        }
      });
    }

    private static void Trace(string text)
    {
      if (OptionTrace)
        Logger.LogMessage("[UpdatesManager] {0}", text);
    }
  }
}
