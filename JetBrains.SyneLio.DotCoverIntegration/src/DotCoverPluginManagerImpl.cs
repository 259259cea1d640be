/*
 * Solution-level component for the dotCover integration. The generic plugin manager base receives
 * the registered dotCover descriptors, the persistence manager and the Visual Studio helper. This
 * class supplies the product name and Visual Studio package id for dotCover. It also publishes the
 * enabled state to data contexts, exposes the snapshot cache folder from the inherited settings,
 * and opens snapshots through the shared dotCover facade.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Components;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.SyneLio.Common;
using JetBrains.SyneLio.Common.ErrorHandling;
using JetBrains.SyneLio.Coverage;
using JetBrains.SyneLio.DotCoverFacade;
using JetBrains.SyneLio.DotCoverIntegration.Options;
using JetBrains.SyneLio.JetIntegration;
using JetBrains.SyneLio.Utils.Persistence;

namespace JetBrains.SyneLio.DotCoverIntegration {
  [SolutionComponent(ProgramConfigurations.ALL)]
  public class DotCoverPluginManagerImpl: JetPluginManagerBase<DotCoverIntegrationOptionsData, DotCoverPluginDescriptorBase>, IDotCoverIntegrationManager {

    [NotNull]
    private static readonly Guid DOT_COVER_VS_PACKAGE_GUID = new Guid("7FFD1A80-7A5A-49B2-A39B-491C750984FF");

    public DotCoverPluginManagerImpl([NotNull] Lifetime lifetime,
                                     [NotNull] IViewable<DotCoverPluginDescriptorBase> pluginDescriptors,
                                     [NotNull] IPersistenceManager persistenceManager,
                                     [NotNull] DataContexts dataContexts,
                                     [NotNull] VsIntegrationHelper vsIntegration)
      : base(lifetime, pluginDescriptors, persistenceManager, vsIntegration) {
      // The rule yields true while the integration is enabled and null otherwise, so the coverage
      // ENABLED constant appears in a data context only when the integration is on.
      dataContexts.RegisterDataRule(lifetime, "RsIntegrationEnabled", Coverage.DataConstants.ENABLED, ctx => Enabled ? (object) Enabled : null);
    }

    [NotNull]
    public override string TargetProductName {
      get {
        return Constants.DOT_COVER_TOKEN;
      }
    }

    [NotNull]
    protected override Guid TargetProductPackageGuid {
      get {
        return DOT_COVER_VS_PACKAGE_GUID;
      }
    }

    [NotNull]
    public string StorageHomeDirectory {
      get {
        // mySettings is inherited and stays null until settings are resolved. Until then the
        // getter throws instead of returning a path.
        if (mySettings == null) {
          throw new SyneLioException("Settings were not resolved yet.");
        }
        return mySettings.CacheHomeDir;
      }
      set {
        // Unlike the getter, the setter silently drops the value when settings are not resolved
        // yet.
        if (mySettings == null) {
          return;
        }
        mySettings.CacheHomeDir = value;
      }
    }

    public void OpenSnapshot([CanBeNull] string snapshotLocation) {
      // Both the enabled flag and an initialized facade are required, and either one missing
      // raises JetPluginException. The location, even null, goes straight to the facade.
      if (!Enabled) {
        throw new JetPluginException("{0} integration is not enabled.", TargetProductName);
      }
      var dotCover = DotCoverFacadeHolder.Instance.DotCoverFacade;
      if (dotCover == null) {
        throw new JetPluginException("{0} facade wasn't initialized", TargetProductName);
      }
      dotCover.OpenSnapshot(snapshotLocation);  
    }
  }
}
