using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Configuration;
using JetBrains.Application.Configuration.Upgrade;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Parts;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.Configuration;
using JetBrains.ProjectModel.DataContext;
using JetBrains.ProjectModel.Model2.Transaction;
using JetBrains.ProjectModel.Settings.Store;


namespace JetBrains.ProjectModel.Settings.Upgrade
{
  /// <summary>
  /// Registered only for the VS_ADDIN program configuration, so other configurations never run this
  /// per-solution upgrade.
  /// </summary>
  [SolutionComponent(ProgramConfigurations.VS_ADDIN)]
  public class SolutionSettingsUpgrade : SettingsUpgradeBase<ISolutionSettingsUpgrader, SolutionSettingsUpgraderAttribute>
  {
    public ISettingsStore SettingsStore { get; private set; }
    private readonly ISolution mySolution;
    private readonly IEnsureWritableHandler myEnsureWritableHandler;
    private readonly IApplicationDescriptor myApplicationDescriptor;
    private readonly ProductConfigurations myProductConfigurations;
    private readonly IShellLocks myLocks;

    public SolutionSettingsUpgrade(Lifetime lifetime, IComponentContainer parentContainer,
      IPartsCatalogueSet catalogueSet, ISettingsStore settingsStore,
      ISolution solution, IEnsureWritableHandler ensureWritableHandler,
      IApplicationDescriptor applicationDescriptor, ProductConfigurations productConfigurations,
      IShellLocks locks, ResetSettings resetSettings, SolutionSettings solutionSettings)
    {
      SettingsStore = settingsStore;
      myLocks = locks;
      myProductConfigurations = productConfigurations;
      myApplicationDescriptor = applicationDescriptor;
      myEnsureWritableHandler = ensureWritableHandler;
      mySolution = solution;
      // Both the read and the write context are the solution, so the flag read and written below
      // lives at solution level.
      var boundSettingsStore = SettingsStore.BindToContexts(solution.ToDataContext(), solution.ToDataContext());
      // The upgrade runs inside the constructor, so it happens once per solution instance, before
      // the reset subscription below exists.
      DoUpgrade(parentContainer, catalogueSet, boundSettingsStore);
      
      // When the settings are reset, all settings are re-initalized from the new settings files. 
      // The 'upgraded' variable will be set to whatever the 'new' upgraded settings file specifies,
      // which might be 'false' in cases where the user is upgrading from, say, ReSh 4.0.
      // Since we have just reset what would have been done in the constructor (upgrading the settings), 
      // we have to re-trigger this check and set the value to true if we are in the 'solution-personal' layer.
      var upgraded = boundSettingsStore.GetValue(IsUpgradedFlagEntry(boundSettingsStore.Schema));
      // The stored value may be absent or not a bool, so it is checked by type before being
      // unboxed.
      if (upgraded is bool && (bool)upgraded)
      {
        // reset settings in these contexts:
        //  - all: null
        //  - solution-personal: the solution's personal layer
        var solutionPersonalIdentity = solutionSettings.SolutionPersonalLayerId;
        // The handler is bound to the component lifetime, so it stops firing once the solution
        // closes.
        resetSettings.AfterResetSettings.Advise(lifetime, args =>
        {
          var context = args.Value;
          // A null context means every layer was reset; any other context except the
          // solution-personal layer leaves the flag alone.
          if (context == null || context == solutionPersonalIdentity)
          {
            // Sets the flag back to true so the reset does not trigger the upgrade again on the
            // next load.
            boundSettingsStore.SetValue(IsUpgradedFlagEntry(boundSettingsStore.Schema), true);
          }
        });
      }
    }

    protected override SettingsScalarEntry IsUpgradedFlagEntry(ISettingsSchema schema)
    {
      return schema.GetScalarEntry((SolutionSettingsUpgradedSettingsKey key) => key.IsUpgraded);
    }

    /// <summary>
    /// Each upgrader gets the legacy component, the bound store and the upgrade lifetime, and does
    /// its own work.
    /// </summary>
    protected override void DoUpgrade(ISolutionSettingsUpgrader settingsUpgrader, IComponentSettingsProvider solutionSettingsComponent, IContextBoundSettingsStore boundSettingsStore, Lifetime upgradeLifetime)
    {
      settingsUpgrader.Upgrade(solutionSettingsComponent, boundSettingsStore, upgradeLifetime);
    }

    protected override IComponentSettingsProvider CreateLegacySettingsComponent()
    {
      // Builds a fresh legacy settings component from the stored solution, descriptor and product
      // configurations on each call.
      return new SolutionSettingsComponent(mySolution, myApplicationDescriptor, myProductConfigurations);
    }
  }

  [MeansImplicitUse, BaseTypeRequired(typeof(ISolutionSettingsUpgrader)), AttributeUsage(AttributeTargets.Class)]
  public class SolutionSettingsUpgraderAttribute : PartAttribute
  {
  }
}
