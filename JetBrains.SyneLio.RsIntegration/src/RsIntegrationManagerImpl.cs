using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.Components;
using JetBrains.Application.DataContext;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.SyneLio.Common;
using JetBrains.SyneLio.JetIntegration;
using JetBrains.SyneLio.RsFacade;
using JetBrains.SyneLio.RsIntegration.Options;
using JetBrains.SyneLio.TestsSupport;
using JetBrains.SyneLio.Utils.Persistence;
using JetBrains.Util;

namespace JetBrains.SyneLio.RsIntegration
{
  [SolutionComponent(ProgramConfigurations.VS_ADDIN)]
  public class RsIntegrationManagerImpl :
    JetPluginManagerBase<RsIntegrationOptionsData, RsPluginDescriptorBase>, IRsIntegrationManager
  {
    /// <summary>
    /// Package GUID returned from TargetProductPackageGuid for the base class to use.
    /// </summary>
    private static readonly Guid RESHARPER_VS_PACKAGE_GUID = new Guid("0C6E6407-13FC-4878-869A-C8B4016C57FE");
    public RsIntegrationManagerImpl(Lifetime lifetime,
      IViewable<RsPluginDescriptorBase> pluginDescriptors, IPersistenceManager persistenceManager, DataContexts dataContexts,
      VsIntegrationHelper vsIntegration)
      : base(lifetime, pluginDescriptors, persistenceManager, vsIntegration)
    {
      // The rule yields a boxed true when enabled and null otherwise, so a disabled integration
      // appears as no value rather than as false.
      dataContexts.RegisterDataRule(lifetime, "RsIntegrationEnabled", TestsSupport.DataConstants.ENABLED,
                                    ctx => Enabled
                                            ? (object) Enabled
                                            : null);

      // The first action runs now and the second when the lifetime ends, so the holder points at
      // this manager only while it is alive.
      myLifeTime.AddBracket(()=> RsFacadeHolder.Instance.SyneLioFacade = this, () => RsFacadeHolder.Instance.SyneLioFacade = null);
    }
    #region Overrides of JetPluginManagerBase<RsIntegrationOptionsData,RsPluginDescriptorBase>

    public override string TargetProductName
    {
      get { return "ReSharper"; }
    }
    #endregion

    #region Implementation of ITestsSupportProvider
    public IEnumerable<ITestNavigationPoint> GetNavigationPoints(string testName)
    {
      // GetFacade runs immediately, but Cast is deferred, so a navigation point of the wrong type
      // fails only when the result is enumerated.
      return GetFacade().GetNavigationPoints(testName).Cast<ITestNavigationPoint>();
    }

    public void RunTests(IEnumerable<string> testNames)
    {
      GetFacade().RunTests(testNames);
    }

    public void AppendTestsToSession(IEnumerable<string> testNames, string sessionName)
    {
      GetFacade().AppendTestsToSession(testNames, sessionName);
    }
    #endregion

    #region Overrides of JetPluginManagerBase<RsIntegrationOptionsData,RsPluginDescriptorBase>

    protected override Guid TargetProductPackageGuid
    {
      get { return RESHARPER_VS_PACKAGE_GUID; }
    }
    
    #endregion

    #region Implementation of ISyneLioFacade

    void ISyneLioFacade.LogMessage(string message)
    {
      Logger.LogMessage(message);
    }

    #endregion

    #region Implementation of IJetPluginManager
    /// <summary>
    /// These explicit members forward to the base class's public ones, and setting Enabled here
    /// writes straight through to it.
    /// </summary>
    bool IJetPluginManager.Enabled
    {
      get { return Enabled; }
      set { Enabled = value; }
    }

    Version IJetPluginManager.TargetProductVersion
    {
      get { return TargetProductVersion; }
    }

    IEnumerable<Version> IJetPluginManager.SupportedTargetProductVersions
    {
      get { return SupportedTargetProductVersions; }
    }

    string IJetPluginManager.SuitablePluginName
    {
      get { return SuitablePluginName; }
    }

    string IJetPluginManager.SuitablePluginInstallationError
    {
      get { return SuitablePluginInstallationError; }
    }
    #endregion

    #region Helpers
    [NotNull]
    private IRsFacade GetFacade()
    {
      // Enabled is checked before the holder, so a disabled integration reports that reason even
      // when no facade exists.
      if (!Enabled)
        throw new JetPluginException("{0} integration is not enabled.", TargetProductName);

      var result = RsFacadeHolder.Instance.ReSharperFacade;
      if(result == null)
      {
        throw new JetPluginException("{0} facade wasn't initialized", TargetProductName);
      }

      return result;
    }

    #endregion
  }
}
