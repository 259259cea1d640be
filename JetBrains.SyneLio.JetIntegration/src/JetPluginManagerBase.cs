/*
 * Detects a target product inside Visual Studio, picks the first registered plug-in descriptor
 * that supports the product's version, installs it, and exposes the result along with a persisted
 * on/off switch. Detection and installation run once, synchronously, from the constructor through
 * Init. After that the state fields are only read, except that the Enabled setter writes the
 * settings object. Settings loaded at startup are stored back when the lifetime ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.SyneLio.Common;
using JetBrains.SyneLio.Utils;
using JetBrains.SyneLio.Utils.ErrorManagement;
using JetBrains.SyneLio.Utils.Persistence;

namespace JetBrains.SyneLio.JetIntegration
{
  public abstract class JetPluginManagerBase<TSettings, TPluginDescriptor> 
    where TSettings : class, IJetPluginOptions
    where TPluginDescriptor : class, IJetPluginDescriptor
  {
    protected readonly Lifetime myLifeTime;
    private readonly IEnumerable<TPluginDescriptor> myPluginDescriptors;
    private readonly IPersistenceManager myPersistenceManager;
    private readonly VsIntegrationHelper myVSIntegration;

    [CanBeNull]
    protected TSettings mySettings;
    [CanBeNull]
    private Version myTargetProductVersion;
    [CanBeNull]
    private String mySuitablePluginName;
    [CanBeNull]
    private IEnumerable<Version> mySupportedTargetProductVersions;
    [CanBeNull]
    private String mySuitablePluginInstallationError;

    protected JetPluginManagerBase(Lifetime lifetime, IViewable<TPluginDescriptor> pluginDescriptors,
      IPersistenceManager persistenceManager, VsIntegrationHelper vsIntegration)
    {
      myLifeTime = lifetime;
      myPluginDescriptors = pluginDescriptors.ToLiveEnumerable(lifetime);
      myPersistenceManager = persistenceManager;
      myVSIntegration = vsIntegration;

      Init();
      // When the lifetime ends, the settings are persisted, including any change made through
      // Enabled. Nothing is stored if loading produced no settings.
      lifetime.AddAction(() =>
        {
          if (mySettings != null)
            myPersistenceManager.Store(mySettings);
        });
    }

    #region External API

    public bool Enabled
    {
      get
      {
        // True only when the product was detected, a suitable plug-in was chosen, settings were
        // loaded and the saved flag is set. An installation error alone does not make it false.
        return myTargetProductVersion != null && mySuitablePluginName != null &&
               mySettings != null && mySettings.Enabled;
      }
      set
      {
        // Only enabling needs a detected product and a suitable plug-in. Setting false is still
        // allowed without them, as long as settings exist.
        if (value)
        {
          if (myTargetProductVersion == null || mySuitablePluginName == null)
            throw new JetPluginException(
              "{0} integration is not accessible.", TargetProductName);
        }

        if (mySettings == null)
          throw new JetPluginException("{0} settings were not resolved.", TargetProductName);

        mySettings.Enabled = value;
      }
    }

    [NotNull]
    public abstract String TargetProductName { get; }

    [CanBeNull]
    public Version TargetProductVersion
    {
      get { return myTargetProductVersion; }
    }

    [CanBeNull]
    public String SuitablePluginName
    {
      get { return mySuitablePluginName; }
    }

    [CanBeNull]
    public String SuitablePluginInstallationError
    {
      get { return mySuitablePluginInstallationError; }
    }

    [NotNull]
    public IEnumerable<Version> SupportedTargetProductVersions
    {
      get
      {
        if (mySupportedTargetProductVersions == null)
          throw new InvalidOperationException(string.Format("Supported {0} versions were not resolved.",
                                                            TargetProductName));
        return mySupportedTargetProductVersions;
      }
    }

    #endregion
    #region Internal implementation
    private void Init()
    {
      // Settings load before detection, so Enabled can be written even when the product is absent.
      // TSettings needs a public parameterless constructor, which the generic constraints do not
      // enforce.
      mySettings = myPersistenceManager.LoadSingle((TSettings)Activator.CreateInstance(typeof(TSettings)));

      myTargetProductVersion = TryGetTargetProductVersion();
      // Here and below, an early return leaves every later field null. For instance, with no
      // descriptors the SupportedTargetProductVersions getter throws InvalidOperationException.
      if (myTargetProductVersion == null)
      {
        LogMessage("{0} wasn't detected", TargetProductName);
        return;
      }
      LogMessage(string.Format("{0} was detected. Version: {1};", TargetProductName, myTargetProductVersion));

      if (myPluginDescriptors.IsEmpty())
      {
        LogMessage("{0} plugin descriptors were not detected", TargetProductName);
        return;
      }

      mySupportedTargetProductVersions =
        EnumerableExJet.ToHashSet(myPluginDescriptors.Select(pluginDescriptor => pluginDescriptor.SupportedProductVersion).OrderBy());

      // Descriptor order settles ties: the first descriptor that supports the version wins, even
      // if others do too.
      var suitablePluginDescriptor = myPluginDescriptors.FirstOrDefault(plugin => plugin.SupportsProductVersion(myTargetProductVersion));
      if (suitablePluginDescriptor == null)
      {
        mySuitablePluginName = null;
        LogMessage("No suitable plugin");
        return;
      }

      // The name is recorded before installing, so a failed installation still reports which
      // plug-in failed.
      mySuitablePluginName = suitablePluginDescriptor.Name;

      LogMessage("Loading suitable plugin '{0}'", suitablePluginDescriptor.Name);

      // A fresh error manager is used for each run, and any errors it collects become the summary
      // kept in mySuitablePluginInstallationError.
      var errorManager = new ErrorManager();
      suitablePluginDescriptor.InstallPlugin(errorManager);
      if (errorManager.HasErrors)
      {
        mySuitablePluginInstallationError = errorManager.GetErrorsSummary();
        LogMessage(mySuitablePluginInstallationError);
        return;
      }
      mySuitablePluginInstallationError = null;
      LogMessage("No errros while installing {0}.", suitablePluginDescriptor.Name);
    }

    [CanBeNull]
    private Version TryGetTargetProductVersion()
    {
      try
      {
        // An InvalidOperationException means the product is absent. Any other exception escapes
        // Init and therefore the constructor.
        return myVSIntegration.GetPackageVersion(TargetProductPackageGuid);
      }
      catch (InvalidOperationException)
      {
        return null; //--- product wasn't detected
      }
    }

    protected abstract Guid TargetProductPackageGuid { get; }


    /// <summary>
    /// With a single string argument this overload wins over the params one. Text such as an error
    /// summary is therefore logged as it is, without string.Format, so braces in it cannot break
    /// formatting.
    /// </summary>
    private void LogMessage(string message)
    {
      Logger.LogMessage("[{0} plugin manager] {1}", TargetProductName, message);
    }

    private void LogMessage(string message, params object[] args)
    {
      LogMessage(string.Format(message, args));
    }

    #endregion
  }
}
