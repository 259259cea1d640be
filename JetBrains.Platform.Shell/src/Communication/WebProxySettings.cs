/*
 * Declares a proxy settings key and a shell component that turns it into an IWebProxy for
 * downloads. The three GetProxySettings overloads all end in the one taking an
 * IContextBoundSettingsStore: the data-context and range overloads first bind the shared settings
 * store to a transient context. The final overload reads the key and returns the system proxy, a
 * custom WebProxy, or, if building the custom proxy throws, the default web proxy. Each call also
 * updates LastProxyCreationError on the empty data context: it is cleared on success and set to a
 * message on failure.
 */
using System;
using System.Net;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings;
using JetBrains.Util;
using JetBrains.Application.Settings.Store;

namespace JetBrains.Application.Communication
{
  /// <summary>
  /// Each readonly field is one entry under InternetSettings, filled by the settings store when the
  /// key is read with GetKey.
  /// </summary>
  [SettingsKey(typeof(InternetSettings), "Governs the use of a proxy server when downloading from Internet.")]
  public class WebProxySettings
  {
    [SettingsEntry(DefaultValue: false, Description: "Whether to use user-defined proxy settings instead of the system-wide proxy settings.")]
    public readonly bool IsCustomProxy;

    [SettingsEntry(DefaultValue: "", Description: "If IsCustomProxy, use this proxy hostname.")]
    public readonly string Hostname;

    [SettingsEntry(DefaultValue: 0, Description: "If IsCustomProxy, use this proxy port.")]
    public readonly int Port;

    [SettingsEntry(DefaultValue: "", Description: "If IsCustomProxy, use this proxy username (for password-protected proxies only).")]
    public readonly string Username;

    [SettingsEntry(DefaultValue: "", Description: "If IsCustomProxy, use this proxy password (for password-protected proxies only, ignored if username is empty).")]
    public readonly string Password;

    [SettingsEntry(DefaultValue: "", Description: "If IsCustomProxy, and creating custom proxy from the provided settings failed, reports the error. An empty string if last proxy use was successful. This error won't be exposed as a download exception because on this error proxy settings silently fall back to default. Always set on the global context.")]
    public readonly string LastProxyCreationError;
  }


  /// <summary>
  /// Holds the store and the optimization object that every overload of GetProxySettings uses.
  /// </summary>
  [ShellComponent]
  public class WebProxySettingsReader
  {
    [NotNull] private readonly ISettingsStore mySettingsStore;
    [NotNull] private readonly ISettingsOptimization mySettingsOptimization;

    public WebProxySettingsReader([NotNull] ISettingsStore settingsStore, [NotNull] ISettingsOptimization settingsOptimization)
    {
      if (settingsStore == null) throw new ArgumentNullException("settingsStore");
      if (settingsOptimization == null) throw new ArgumentNullException(@"settingsOptimization");
      mySettingsStore = settingsStore;
      mySettingsOptimization = settingsOptimization;
    }

    [System.Obsolete("Use an overload with either ContextRange or IContextBoundSettingsStore.")]
    [NotNull]
    public IWebProxy GetProxySettings([NotNull] IDataContext context)
    {
      if (context == null) throw new ArgumentNullException("context");
      // The lambda ignores its arguments and always yields the caller's context, so the obsolete
      // overload reads from that context alone.
      return GetProxySettings(mySettingsStore.BindToContextTransient(ContextRange.Smart((lifetime, contexts) => context)));
    }

    [NotNull]
    public IWebProxy GetProxySettings([NotNull] ContextRange contextrange)
    {
      if (contextrange == null) throw new ArgumentNullException("contextrange");
      return GetProxySettings(mySettingsStore.BindToContextTransient(contextrange));
    }

    [NotNull]
    public IWebProxy GetProxySettings([NotNull] IContextBoundSettingsStore store)
    {
      if (store == null) throw new ArgumentNullException("store");
      // Reads all entries of the key in one call.
      var proxySettings = store.GetKey<WebProxySettings>(mySettingsOptimization);
      if (!proxySettings.IsCustomProxy)
      {
        // Clears any error left by an earlier custom proxy attempt, so a stale message does not
        // persist after switching back to system settings.
        mySettingsStore.ResetValue(mySettingsStore.DataContexts.Empty, (WebProxySettings properties) => properties.LastProxyCreationError);
        var systemSettings = WebRequest.GetSystemWebProxy();
        // The system proxy gets the credentials of the current security context.
        systemSettings.Credentials = CredentialCache.DefaultCredentials;
        return systemSettings;
      }

      try
      {
        // Hostname and Port go straight to WebProxy; an empty hostname or a bad port can make this
        // throw, which the catch below turns into a recorded error.
        var proxy = new WebProxy(proxySettings.Hostname, proxySettings.Port);
        // Credentials come from the settings only when a username is set; otherwise Password is
        // ignored, as its entry description says.
        if (!proxySettings.Username.IsEmpty())
          proxy.Credentials = new NetworkCredential(proxySettings.Username, proxySettings.Password);
        else proxy.Credentials = CredentialCache.DefaultCredentials;

        // Runs only after the proxy was built without throwing.
        mySettingsStore.ResetValue(mySettingsStore.DataContexts.Empty, (WebProxySettings properties) => properties.LastProxyCreationError);
        return proxy;
      }
      catch (Exception exc)
      {
        // The exception is logged, not rethrown, so callers always get a proxy.
        Logger.LogExceptionSilently(exc);
        // The password is never put in the message; a fixed mask stands in for it after the
        // username.
        var authStr = proxySettings.Username.IsEmpty() ? "" : proxySettings.Username + ":••••••••@";
        var proxyCreationError = String.Format("Could not create custom proxy settings for address {2}{0}:{1:N0}. {3}",
          proxySettings.Hostname.QuoteIfNeeded(), proxySettings.Port, authStr, exc.Message);
        mySettingsStore.SetValue(mySettingsStore.DataContexts.Empty, (WebProxySettings properties) => properties.LastProxyCreationError, proxyCreationError);
        return WebRequest.DefaultWebProxy;
      }
    } // GetProxySettings
  } // class WebProxySettingsReader
}
