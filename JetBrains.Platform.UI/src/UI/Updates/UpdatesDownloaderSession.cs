/*
 * Runs one download of a category's update filter and reports the outcome back to that category.
 * BeginRun builds the environment info on the calling thread and does the network work on a
 * ThreadManager task. TestRun does the same work synchronously and returns a test result. The
 * worker posts its results to the Dispatcher captured when the session was created, because
 * RegisterDownloadResult asserts dispatcher access, and it terminates the session's lifetime there
 * once it finishes.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using JetBrains.Annotations;
using JetBrains.Application.Communication;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.Updates.Utils;
using JetBrains.Util;
using Logger = JetBrains.Util.Logger;
using System.Collections.Generic;

namespace JetBrains.UI.Updates
{
  public class UpdatesDownloaderSession
  {
    readonly UpdatesCategory _category;
    /// <summary>
    /// Child of the lifetime given to the constructor, terminated by the worker on completion; its
    /// bracket traces session open and close.
    /// </summary>
    public readonly Lifetime Lifetime;
    readonly LifetimeDefinition myLifetimeDefinition;
    /// <summary>
    /// The field initializer captures the dispatcher current at construction; worker results and
    /// lifetime termination are posted to it.
    /// </summary>
    public readonly JetDispatcher Dispatcher = JetDispatcher.CurrentDispatcher;
    readonly WebProxySettingsReader myWebProxySettingsReader;

    public UpdatesDownloaderSession(Lifetime lifetime, [NotNull] UpdatesCategory category, [NotNull] WebProxySettingsReader webProxySettingsReader)
    {
      if (category == null) throw new ArgumentNullException("category");
      if (webProxySettingsReader == null) throw new ArgumentNullException("webProxySettingsReader");
      _category = category;
      myWebProxySettingsReader = webProxySettingsReader;
      myLifetimeDefinition = Lifetimes.Define(lifetime);
      Lifetime = myLifetimeDefinition.Lifetime;
      Lifetime.AddBracket(() => Trace(string.Format("Opened session for {0}.", StringUtil.QuoteIfNeeded(_category.Name))), () => Trace(string.Format("Closed session for {0}.", StringUtil.QuoteIfNeeded(_category.Name))));
    }

    /// <summary>
    /// Environment info is collected synchronously, so a customization handler's failure throws to
    /// the caller; the download itself runs on a ThreadManager task with no test result.
    /// </summary>
    public void BeginRun()
    {
      UpdatesCategory.LocalEnvironmentInfo localinfo = _category.CollectLocalEnvironmentInfo();
      ThreadManager.Instance.ExecuteTask(() => BeginRun_Worker(localinfo, null));
    }

    /// <summary>
    /// If the filter URI's LocalPath names an existing file, the filter runs on that file and the
    /// result is registered directly on this thread. Otherwise the web worker runs synchronously
    /// here and posts its registration to the Dispatcher. Exceptions escaping either path are
    /// stored in result.Exception rather than thrown.
    /// </summary>
    [NotNull]
    public UpdateXsltTestResult TestRun()
    {
      var result = new UpdateXsltTestResult();
      try
      {
        UpdatesCategory.LocalEnvironmentInfo localinfo = _category.CollectLocalEnvironmentInfo();
        var uriFile = new FileSystemPath(_category.UpdatesFilterUri.LocalPath);
        // sniff the filter to see if it is being served from a file system
        if (uriFile.ExistsFile)
        {
          // if so, run the filter locally rather than through the web client
          using (Stream stream = FileSystemPathEx.OpenFileForReadingExclusive(uriFile))
          {
            IList<UpdateInfo> updateInfos = _category.UpdatesManager.RunUpdatesFilter(stream, localinfo.WriteFilterableData, result);
            _category.RegisterDownloadResult(true, null, updateInfos.ToArray());
          }
        }
        else
          BeginRun_Worker(localinfo, result);
      }
      catch (Exception ex)
      {
        result.Exception = ex;
      }
      return result;
    }

    /// <summary>
    /// Every exception is caught and turned into a failed RegisterDownloadResult posted to the
    /// Dispatcher; the finally block then posts lifetime termination, so a run ends the session
    /// either way.
    /// </summary>
    void BeginRun_Worker(UpdatesCategory.LocalEnvironmentInfo localinfo, [CanBeNull] UpdateXsltTestResult result)
    {
      try
      {
        // 1. produce Uri to get data from
        Uri uriUpdates = _category.UpdatesFilterUri;
        Trace(string.Format("Suggested query string: {0}.", StringUtil.QuoteIfNeeded(localinfo.QueryString)));
        if (StringUtil.IsEmpty(uriUpdates.Query) && localinfo.QueryString != null && !StringUtil.IsEmpty(localinfo.QueryString.Trim()))
          uriUpdates = new Uri(uriUpdates + "?" + localinfo.QueryString.Trim(), UriKind.RelativeOrAbsolute);
        Trace(string.Format("Started downloading for cat {1} from URI {0}.", StringUtil.QuoteIfNeeded(uriUpdates.ToString()), StringUtil.QuoteIfNeeded(_category.Name)));

        // 2. download and apply filtering
        WebRequest webreq = HttpWebRequest.Create(uriUpdates);
        // The proxy comes from the application-wide settings.
        webreq.Proxy = myWebProxySettingsReader.GetProxySettings(ContextRange.ApplicationWide);
        UpdateInfo[] infos;
        using (WebResponse webresp = webreq.GetResponse())
        {
          Trace(string.Format("Cat download WIN for cat {1} from URI {0}. ContentType={2}, ContentLength={3}", StringUtil.QuoteIfNeeded(uriUpdates.ToString()), StringUtil.QuoteIfNeeded(_category.Name), StringUtil.QuoteIfNeeded(webresp.ContentType), webresp.ContentLength.ToString("N0")));
          using (Stream stream = webresp.GetResponseStream())
          {
            Trace("Applying XSLT.");
            infos = _category.UpdatesManager.RunUpdatesFilter(stream, localinfo.WriteFilterableData, result).ToArray();
          }
        }
        Trace(string.Format("Reporting download WIN ({0} upinfos).", infos.Length));
        // The closure captures the array, which is imported later on the dispatcher thread.
        Dispatcher.BeginInvoke("CatDownloadWin", () =>
                                                 {
                                                   _category.RegisterDownloadResult(true, "", infos);
                                                 });
      }
      catch (WebException wex)
      {
        Trace(string.Format("Cat download FAIL (Web) for cat {0}, status {1}, message {2}.", StringUtil.QuoteIfNeeded(_category.Name), wex.Status, StringUtil.QuoteIfNeeded(wex.Message)));
        string sError = ExceptionRenderer.RenderException(wex).Message;
        // HTTP error statuses arrive as ProtocolError with a response, and its body is appended to
        // the message so the summary shows what the server returned. Reading the body is wrapped
        // in Logger.Catch, so a failed read still lets the failure be reported below.
        if (wex.Status == WebExceptionStatus.ProtocolError && wex.Response != null)
        {
          // we get back an exception when, e.g., a 404/500/etc HTTP error code is encountered. well we can still see if there's something useful in the response stream
          Logger.Catch(() =>
                       {
                         using (WebResponse webres = wex.Response)
                         {
                           using (Stream stream = webres.GetResponseStream())
                           {
                             using (var sr = new StreamReader(stream))
                             {
                               sError += Environment.NewLine + sr.ReadToEnd();
                             }
                           }
                         }
                         Trace(string.Format("Download FAIL for cat {0} extended message {1}.", StringUtil.QuoteIfNeeded(_category.Name), StringUtil.QuoteIfNeeded(sError)));
                       });
        }
        Dispatcher.BeginInvoke("CatDownloadFailWex", () =>
                                                     {
                                                       _category.RegisterDownloadResult(false, sError, null);
                                                     });
      }
      catch (System.Xml.Xsl.XsltException xslex)
      {
        // XSLT and socket failures report the rendered message and are logged silently rather than
        // through LogException.
        Dispatcher.BeginInvoke("CatDownloadFailXsltEx", () =>
                                                        {
                                                          _category.RegisterDownloadResult(false, ExceptionRenderer.RenderException(xslex).Message, null);
                                                        });
        Logger.LogExceptionSilently(xslex);
      }
      catch (SocketException sockex)
      {
        Dispatcher.BeginInvoke("CatDownloadFailXsltEx", () =>
                                                        {
                                                          _category.RegisterDownloadResult(false, ExceptionRenderer.RenderException(sockex).Message, null);
                                                        });
        Logger.LogExceptionSilently(sockex);
      }
      catch (Exception ex)
      {
        Trace(string.Format("Cat download FAIL for cat {0}, message {1}.", StringUtil.QuoteIfNeeded(_category.Name), StringUtil.QuoteIfNeeded(ex.Message)));
        Dispatcher.BeginInvoke("CatDownloadFailEx", () =>
                                                    {
                                                      _category.RegisterDownloadResult(false, ExceptionRenderer.RenderException(ex).Message, null);
                                                    });
        Logger.LogException(ex);
      }
      finally
      {
        // Posted after the result has been queued in the try or catch blocks.
        Dispatcher.BeginInvoke("Downloader.Dispose", () => myLifetimeDefinition.Terminate());
      }
    }

    /// <summary>
    /// Prefixes the message with the category name, quoted if needed, and emits only when
    /// UpdatesManager.OptionTrace is set.
    /// </summary>
    void Trace(string text)
    {
      if (UpdatesManager.OptionTrace)
        Logger.LogMessage("[UpdatesManager.Downloader({0})] {1}", StringUtil.QuoteIfNeeded(_category != null ? _category.Name : null), text);
    }
  }
}
