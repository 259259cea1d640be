/*
 * Holds one update category: its persisted settings and download history, the update entries last
 * imported for it, and the environment data sent when fetching them. A downloader calls
 * CollectLocalEnvironmentInfo to build the filter input and query string, then hands the outcome
 * to RegisterDownloadResult, which merges it into UpdateInfos and stamps the download dates.
 * IsEligibleForNotifications reads those stamps to decide whether the cached data may still drive
 * notifications. ReadFromStream and WriteToStream move the category and its entries to and from
 * XML. The constructor asserts dispatcher access, so categories are created on the manager's
 * dispatcher thread.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Configuration;
using JetBrains.DataFlow;
using JetBrains.Util;
using Logger = JetBrains.Util.Logger;
using System.Collections.Generic;

namespace JetBrains.UI.Updates
{
  [Serializable]
  public class UpdatesCategory
  {
    public static readonly TimeSpan DownloadedDataExpirationPeriod = TimeSpan.FromDays(30); // beyond this period the data cached is no longer eligible to display any notifications
    /// <summary>
    /// Sentinel default for Name; ReadFromStream rejects a category whose Name still equals it
    /// after reading.
    /// </summary>
    const string InvalidCatName = "«ERROR»";
    public static readonly string XmlElementName = "UpdatesCategory";
    static readonly string UpdateInfosXmlElement = "UpdateInfos";

    [NonSerialized, NotNull] public readonly UpdatesManager UpdatesManager;

    /// <summary>
    /// Handlers may replace Out with another object; CollectLocalEnvironmentInfo throws if the
    /// value left in Out is null.
    /// </summary>
    [NonSerialized, NotNull] public readonly ISignal<OutEventArgs<object>> CustomizeLocalEnvironmentInfo = new Signal<OutEventArgs<object>>("UpdatesCategory::CustomizeLocalEnvironmentInfo");
    /// <summary>
    /// Same contract for the name/value pairs: a null dictionary, or any null key or value, makes
    /// CollectLocalEnvironmentInfo throw.
    /// </summary>
    [NonSerialized, NotNull] public readonly ISignal<OutEventArgs<IDictionary<string, string>>> CustomizeQueryStringParams = new Signal<OutEventArgs<IDictionary<string, string>>>("UpdatesCategory::CustomizeQueryStringParams");
    [NonSerialized, NotNull] public readonly IProperty<bool> IsActive = new Property<bool>("UpdatesCategory::IsActive");

    [XmlExternalizable("23:00:00")]
    // time duration string
    public TimeSpan CheckForUpdatesInterval;
    [XmlExternalizable("")]
    public DateTime LastActivationDate;
    [XmlExternalizable("")]
    public DateTime LastDownloadAttemptDate;
    [XmlExternalizable("Never downloaded.")]
    // string, may be null
    public string LastDownloadSummary;
    [XmlExternalizable("")]
    public DateTime LastSuccessfulDownloadDate;
    // thought it wasn't a good idea to serialize version objects
    Version _lastSuccessfulDownloadVersion = new Version(0, 0, 0, 0);

    [XmlExternalizable(InvalidCatName), NotNull] // string
    public string Name;
    [XmlExternalizable(null)] // Uri
    public Uri UpdatesFilterUri;
    /// <summary>
    /// RegisterDownloadResult matches containers by Identity when it merges a new download, keeping
    /// a container whose identity reappears and only replacing its data.
    /// </summary>
    [NotNull] public readonly ListEvents<UpdateInfoContainer> UpdateInfos = new ListEvents<UpdateInfoContainer>("UpdateInfos");


    UpdatesCategory([NotNull] UpdatesManager upman)
    {
      if (upman == null) throw new ArgumentNullException("upman");
      UpdatesManager = upman;
      UpdatesManager.myThreading.Dispatcher.AssertAccess();
      // Stamps LastActivationDate in UTC from the IsActive change subscription, so the IsActive
      // assignment in CreateByUser goes through this handler.
      IsActive.Change.Advise_RaisingFront(() =>
                                           {
                                             LastActivationDate = DateTime.UtcNow;
                                           });
    }

    [XmlExternalizable("0.0.0.0"), NotNull]
    public string LastSuccessfulDownloadVersion
    {
      get
      {
        return _lastSuccessfulDownloadVersion.ToString(4);
      }
      set
      {
        if (value == null) throw new ArgumentNullException("value");
        _lastSuccessfulDownloadVersion = StringUtil.IsEmpty(value) ? new Version(0, 0, 0, 0) : new Version(value);
      }
    }

    /// <summary>
    /// Builds the filter payload in two customizable stages: first the manager's environment
    /// object, which CustomizeLocalEnvironmentInfo handlers may swap, then the pairs derived from
    /// that object, which CustomizeQueryStringParams handlers may edit.
    /// </summary>
    public LocalEnvironmentInfo CollectLocalEnvironmentInfo()
    {
      UpdateLocalEnvironmentInfo localinfo = UpdatesManager.LocalEnvironmentInfo.CollectLocalEnvironmentInfo();
      var outEvArg = new OutEventArgs<object>(localinfo);
      CustomizeLocalEnvironmentInfo.Fire(outEvArg);
      object filterable = outEvArg.Out;
      if (filterable == null) // was not customized
        throw new InvalidOperationException(string.Format("Failed to collect the local environment info. The customization handler has returned Null."));
      IDictionary<string, string> pairs = UpdatesManager.LocalEnvironmentInfo.CollectQueryStringParams(filterable);
      var outEvArgParams = new OutEventArgs<IDictionary<string, string>>(pairs);
      CustomizeQueryStringParams.Fire(outEvArgParams);
      IDictionary<string, string> parameters = outEvArgParams.Out;
      if (parameters == null) // was not customized
        throw new InvalidOperationException(string.Format("Failed to collect the query string parameters out of the local environment info. The customization handler has returned Null."));
      if (parameters.Any(pair => pair.Key == null || pair.Value == null))
        throw new InvalidOperationException(string.Format("Failed to collect the query string parameters out of the local environment info. The customization handler has set some names or values to Null."));
      // Each key and value is passed through Uri.EscapeUriString and the pairs are joined with
      // "&", e.g. {os: "Win 10", lang: "en"} gives "os=Win%2010&lang=en".
      string szQueryString = parameters.AggregateString("&", (sb, pair) => sb.AppendFormat("{0}={1}", Uri.EscapeUriString(pair.Key), Uri.EscapeUriString(pair.Value)));
      return new LocalEnvironmentInfo(filterable, szQueryString);
    }

    /// <summary>
    /// Runs three checks in order, logging the reason for a failure when tracing is on. The
    /// category must be active, its data must have been downloaded under the running product
    /// version, and the last successful download must be no older than
    /// DownloadedDataExpirationPeriod. E.g. data downloaded 31 days ago fails the third check even
    /// when the first two pass.
    /// </summary>
    public bool IsEligibleForNotifications()
    {
      if (!IsActive.Value)
      {
        Trace("Notification eligibility FAIL, the cat is not active.");
        return false;
      }
      if (_lastSuccessfulDownloadVersion != UpdatesManager.myApplicationDescriptor.ProductVersion)
      {
        Trace(string.Format("Notification eligibility FAIL, the cat hasn't been updated for this product version yet ({0} != {1}).", LastSuccessfulDownloadVersion, UpdatesManager.myApplicationDescriptor.ProductVersion));
        return false;
      }
      if (DateTime.UtcNow - LastSuccessfulDownloadDate > DownloadedDataExpirationPeriod)
      {
        Trace(string.Format("Notification eligibility FAIL, the update data is too old, {0}, which is above the limit of {1} (last downloaded {2}).", DateTime.UtcNow - LastSuccessfulDownloadDate, DownloadedDataExpirationPeriod, LastSuccessfulDownloadDate.ToString("s")));
        return false;
      }
      Trace("Notification eligibility WIN.");
      return true;
    }


    /// <summary>
    /// Takes a finished download on the dispatcher thread. Success requires a non-null array of
    /// valid entries; a failure must bring none. Any exception from validation or merging is caught
    /// here and logged, and LastDownloadSummary is left holding an import-failure message; stamps
    /// assigned before the exception stay as set.
    /// </summary>
    public void RegisterDownloadResult(bool success, string summary, UpdateInfo[] infos)
    {
      try
      {
        if (success && infos == null) throw new InvalidOperationException(string.Format("A success download is expected to have a non-Null UpdateInfo array."));
        if (!success && infos != null && infos.Length != 0) throw new InvalidOperationException(string.Format("A failed fownload is expected to have no UpdateInfos."));
        if (success) infos.ForEach(info => info.AssertVaild());
            // make sure all updateinfos that got back are still valid

        UpdatesManager.myThreading.Dispatcher.AssertAccess();
        // Only a success moves the date and version stamps, so a failed attempt leaves earlier
        // data eligible until it expires.
        if (success)
        {
          LastSuccessfulDownloadDate = DateTime.UtcNow;
          _lastSuccessfulDownloadVersion = UpdatesManager.myApplicationDescriptor.ProductVersion;
        }
        if (StringUtil.IsEmpty(summary))
          summary = success ? "" : string.Format("Unidentified failure downloading updates on {0}.", DateTime.Now);
        LastDownloadSummary = summary;
        if (success)
        {
          // these Update Infos, arrange in a a dictionary by identity
          var upinfosInbound = infos.ToDictionary(info => info.Identity);

          var upcontainersInbound = new List<UpdateInfoContainer>();
          // Snapshot of the current containers, so the live list is only replaced at the end.
          var upcontainersPrevious = new List<UpdateInfoContainer>(UpdateInfos);

          // first, we try to locate updateinfos incoming in the ones we have already, and update those:
          foreach (var ucontainerInbound in upcontainersPrevious)
          {
            UpdateInfo upinfoInbound;
            // An existing container whose identity is inbound is reused with the new data and
            // removed from the dictionary, so it is not created twice; containers that are not
            // inbound are dropped. E.g. previous [A, B] with inbound {B, C} gives [B (same
            // container, new data), C (new)].
            if (upinfosInbound.TryGetValue(ucontainerInbound.Identity, out upinfoInbound))
            {
              upinfosInbound.Remove(ucontainerInbound.Identity);
              ucontainerInbound.DataProperty.Value = upinfoInbound;
              upcontainersInbound.Add(ucontainerInbound);
            }
          }
          // then, we just add the rest of the updateinfos
          upcontainersInbound.AddRange(upinfosInbound.Values.Select(upinfo => UpdateInfoContainer.Create(this, upinfo)));
          // assert that all updateinfos are still valid after the clean up
          upcontainersInbound.ForEach(item => item.AssertValid()); // make sure all updateinfoss are still valid after the clean up
          // finally, we assign the updated updateinfos to the category
          UpdateInfos.Clear();
          // The list is replaced in one pass, only after every container has been validated.
          UpdateInfos.AddRange(upcontainersInbound);
        }
      }
      catch (Exception ex)
      {
        LastDownloadSummary = "The information about the available updates was downloaded, but could not be imported into the database. " + ex.Message;
        Logger.LogException(string.Format("The {0} Updates category could not import the updates info.", StringUtil.QuoteIfNeeded(Name)), ex);
      }
    }


    /// <summary>
    /// Makes a fresh, active category from a user-supplied name and filter URI; defaults from the
    /// XmlExternalizable attributes are applied first so the explicit values overwrite them.
    /// </summary>
    [NotNull]
    internal static UpdatesCategory CreateByUser([NotNull] UpdatesManager upman, [NotNull] string name, [NotNull] Uri uriUpdatesFilter)
    {
      if (upman == null) throw new ArgumentNullException("upman");
      if (StringUtil.IsEmpty(name)) throw new ArgumentNullException("name");
      if (uriUpdatesFilter == null) throw new ArgumentNullException("uriUpdatesFilter");

      var cat = new UpdatesCategory(upman);
      XmlExternalizationUtil.ApplyDefaults(cat);
      cat.Name = name;
      cat.UpdatesFilterUri = uriUpdatesFilter;
      cat.IsActive.Value = true;
      return cat;
    }

    /// <summary>
    /// The reader must be positioned at an UpdatesCategory element. Every child element is offered
    /// to the attribute-driven field reader, and the UpdateInfos child is read entry by entry; an
    /// entry that fails with InvalidOperationException is logged and skipped rather than failing
    /// the whole category.
    /// </summary>
    [NotNull]
    internal static UpdatesCategory ReadFromStream([NotNull] UpdatesManager upman, [NotNull] XmlReader reader)
    {
      if (upman == null) throw new ArgumentNullException("upman");
      if (reader == null) throw new ArgumentNullException("reader");

      XmlReaderEx.AssertAtElement(reader, XmlElementName);
      var cat = new UpdatesCategory(upman);
      XmlReaderEx.ReadElementChildren(reader, readerChild =>
                                                {
                                                  XmlExternalizationUtil.TryReadFromXml(readerChild, cat);
                                                  if (readerChild.LocalName == UpdateInfosXmlElement)
                                                  {
                                                    XmlReaderEx.ReadElementChildren(readerChild, readerUpInfo =>
                                                                                                {
                                                                                                  try
                                                                                                  {
                                                                                                    cat.UpdateInfos.Add(UpdateInfoContainer.ReadFromStream(cat, readerUpInfo));
                                                                                                  }
                                                                                                  catch (InvalidOperationException ex)
                                                                                                  {
                                                                                                    Logger.LogExceptionSilently(ex);
                                                                                                  }
                                                                                                });
                                                  }
                                                });
      // A Name still equal to the sentinel means no name was read.
      if (cat.Name == InvalidCatName)
        throw new InvalidOperationException(string.Format("Failed to deserialize the category. Missing category identity."));
      return cat;
    }

    /// <summary>
    /// Writes the attribute-driven fields, then an UpdateInfos element holding each container;
    /// Logger.Catch logs exceptions from writing instead of letting them propagate.
    /// </summary>
    internal void WriteToStream([NotNull] XmlWriter writer)
    {
      if (writer == null) throw new ArgumentNullException("writer");
      Logger.Catch(() => writer.InElement(XmlElementName, () =>
                                                          {
                                                            XmlExternalizationUtil.WriteToXml(writer, this);
                                                            writer.InElement(UpdateInfosXmlElement, () => UpdateInfos.ForEach(upinfo => upinfo.WriteToStream(writer))); // write updateinfos out
                                                          }));
    }

    /// <summary>
    /// Emits only when the manager's OptionTrace flag is set; ToString supplies the category-name
    /// prefix.
    /// </summary>
    void Trace(string text)
    {
      if (UpdatesManager.OptionTrace)
        JetBrains.Util.Logger.LogMessage("[{0}] {1}", this, text);
    }

    public override string ToString()
    {
      return string.Format("UpdatesCategory({0})", Name);
    }

    /// <summary>
    /// Pairs the environment object given to the filter with the already-escaped query string built
    /// from it.
    /// </summary>
    public class LocalEnvironmentInfo
    {
      public readonly object FilterableData;
      public readonly string QueryString;

      public LocalEnvironmentInfo([NotNull] object filterableData, [NotNull] string queryString)
      {
        if (filterableData == null) throw new ArgumentNullException("filterableData");
        if (queryString == null) throw new ArgumentNullException("queryString");
        FilterableData = filterableData;
        QueryString = queryString;
      }

      /// <summary>
      /// Serializes FilterableData with XmlSerializer for its runtime type; the downloader passes
      /// this method to RunUpdatesFilter to write the filter input. Serialization errors are logged
      /// and not rethrown.
      /// </summary>
      public void WriteFilterableData([NotNull] XmlWriter writer)
      {
        if (writer == null) throw new ArgumentNullException("writer");
        try
        {
          new System.Xml.Serialization.XmlSerializer(FilterableData.GetType()).Serialize(writer, FilterableData);
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }
      }
    }
  }
}
