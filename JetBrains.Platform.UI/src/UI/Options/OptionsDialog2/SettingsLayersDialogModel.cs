/*
 * Holds the services the settings-layers dialog needs and exposes the user's settings layers
 * through a UserFriendlySettingsLayers wrapper built over the given store. The constructor rejects
 * null for every dependency except the logger. CreateCopySettingsDialogModel_FromUri then reuses
 * that wrapper's store, the proxy reader and the threading service to build a copy-settings model
 * that is preset to read from a file location.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Communication;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Logging;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.src.Settings.ImportExport.Model;

namespace JetBrains.UI.Options.OptionsDialog2
{
  public class SettingsLayersDialogModel
  {
    [NotNull] private readonly Lifetime myLifetime;
    [NotNull] private readonly IThreading myThreading;
    public readonly UserFriendlySettingsLayers UserLayers;
    [NotNull] private readonly WebProxySettingsReader myWebProxySettingsReader;
    [NotNull] private readonly ResetSettings myResetSettings;
    /// <summary>
    /// May be null, and it is the only dependency the constructor does not check.
    /// </summary>
    [CanBeNull] private readonly ISettingsLogger mySettingsLogger;

    public SettingsLayersDialogModel([NotNull] Lifetime lifetime, [NotNull] ISettingsStore store, [NotNull] IThreading threading,
      [NotNull] WebProxySettingsReader webProxySettingsReader, [NotNull] ResetSettings resetSettings, [CanBeNull] ISettingsLogger settingsLogger)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (store == null) throw new ArgumentNullException("store");
      if (threading == null) throw new ArgumentNullException("threading");
      if (webProxySettingsReader == null) throw new ArgumentNullException("webProxySettingsReader");
      if (resetSettings == null) throw new ArgumentNullException("resetSettings");

      myLifetime = lifetime;
      myThreading = threading;
      myWebProxySettingsReader = webProxySettingsReader;
      myResetSettings = resetSettings;
      mySettingsLogger = settingsLogger;

      // Tied to the constructor's lifetime; its SettingsStore is the store that later copy models
      // read from.
      UserLayers = new UserFriendlySettingsLayers(lifetime, store, UserFriendlySettingsLayers.Flags.None);
    }

    [NotNull]
    public CopySettingsDialogModel CreateCopySettingsDialogModel_FromUri([NotNull] Lifetime lifetime, [NotNull] Uri uriFrom)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (uriFrom == null) throw new ArgumentNullException("uriFrom");

      // The source model gets the caller's lifetime, which can be shorter than the dialog model's.
      SettingsSourceModel model = new SettingsSourceModel(lifetime, UserLayers.SettingsStore, myWebProxySettingsReader);
      model.SelectedSource.Value = SettingsSourceModel.SourceKind.FileStorage;
      model.FileStorage.FileStorageFilename.Value = uriFrom.OriginalString;

      return new CopySettingsDialogModel(lifetime, model, true, myThreading, myWebProxySettingsReader);
    }    
  }
}
