/*
 * Runs a one-time migration of settings from the legacy XML settings component into the settings
 * store, guarded by a boolean flag stored in the settings themselves. The generic base checks the
 * flag, then builds and initializes the legacy component. It composes a temporary container of
 * upgrader parts marked with the given attribute and runs each upgrader against the legacy data
 * and the bound store, then sets the flag. GlobalSettingsUpgrade supplies the global flag and a
 * shell settings component as the legacy source, and starts the upgrade from its constructor. A
 * settings reset also sets the flag.
 */
using JetBrains.Application.Components;
using JetBrains.Application.Env;
using JetBrains.Application.Env.Components;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Parts;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.Application.Settings.Storage.DefaultFileStorages;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application.Configuration.Upgrade
{
  public abstract class SettingsUpgradeBase<TSettingsUpgrader, TComponentAttribute>
    where TSettingsUpgrader : ISettingsUpgrader
    where TComponentAttribute : PartAttribute
  {
    /// <summary>
    /// The flag entry is read before an upgrade and written after it; once it is true, later
    /// DoUpgrade calls return immediately.
    /// </summary>
    protected abstract SettingsScalarEntry IsUpgradedFlagEntry(ISettingsSchema schema);

    protected abstract void DoUpgrade(
      TSettingsUpgrader settingsUpgrader, IComponentSettingsProvider solutionSettingsComponent,
      IContextBoundSettingsStore boundSettingsStore, Lifetime upgradeLifetime);

    protected void DoUpgrade(IComponentContainer parentContainer, IPartsCatalogueSet catalogueSet,
      IContextBoundSettingsStore boundSettingsStore)
    {
      // Already upgraded: nothing runs and the legacy settings are not read.
      if ((bool) boundSettingsStore.GetValue(IsUpgradedFlagEntry(boundSettingsStore.Schema), null))
        return;

      // The cast requires CreateLegacySettingsComponent to return a SettingsComponentBase; any
      // other provider type throws InvalidCastException here.
      SettingsComponentBase legacySettingsComponent =
        (SettingsComponentBase)CreateLegacySettingsComponent();
      // When Init reports failure the flag stays unset, so the upgrade is attempted again on the
      // next call.
      if (!legacySettingsComponent.Init())
        return;

      // The container lives only for upgradeLifetime, which ends when this lambda returns, so
      // neither the upgraders nor the lifetime passed to them should be used afterwards.
      Lifetimes.Using(
        upgradeLifetime =>
          {
            // Components here have no lifetime mapping and are disposed manually after the usage. The code in base container
            // components can rely on its own lifetime to dispose their subcontainers and services they created

            ComponentContainer upgraderContainer =
              new CatalogueComponentContainer<TComponentAttribute>(
              upgradeLifetime, "SettingsUpgraders", catalogueSet, PartsSelector.All).ChainTo(parentContainer).Compose();

            foreach (TSettingsUpgrader settingsUpgrader in
              ComponentContainerEx.GetComponents<TSettingsUpgrader>(upgraderContainer))
            {
              // A failing upgrader is logged and skipped, so the others still run and the flag is
              // still set afterwards.
              try
              {
                DoUpgrade(settingsUpgrader, legacySettingsComponent, boundSettingsStore, upgradeLifetime);
              }
              catch (System.Exception ex)
              {
                Logger.LogException(ex);
              }
            }
          });

      boundSettingsStore.SetValue(IsUpgradedFlagEntry(boundSettingsStore.Schema), true);
    }

    protected abstract IComponentSettingsProvider CreateLegacySettingsComponent();
  }

  [ShellComponent(ProgramConfigurations.VS_ADDIN)]
  public class GlobalSettingsUpgrade : SettingsUpgradeBase<IGlobalSettingsUpgrader, GlobalSettingsUpgraderAttribute>
  {
    private readonly IApplicationDescriptor myApplicationDescriptor;
    private readonly IShellLocks myLocks;
    private readonly ProductSettingsLocation myProductSettingsLocation;
    private readonly ProductConfigurations myProductConfigurations;

    public GlobalSettingsUpgrade(
      Lifetime lifetime,
      ISettingsStore settingsStore, IComponentContainer parentContainer, IPartsCatalogueSet catalogueSet,
      IApplicationDescriptor applicationDescriptor, ProductSettingsLocation productSettingsLocation,
      ProductConfigurations productConfigurations, IShellLocks locks, ResetSettings resetSettings,
      GlobalSettings globalSettings)
    {
      myProductConfigurations = productConfigurations;
      myProductSettingsLocation = productSettingsLocation;
      myLocks = locks;
      myApplicationDescriptor = applicationDescriptor;

      // Prevent writing into nonexistent context
      IContextBoundSettingsStore boundSettingsStore =
        settingsStore.BindToContextTransient(
          ContextRange.ManuallyRestrictWritesToOneContext((l, contexts) => contexts.Empty),
          BindToContextFlags.Normal);

      UserFriendlySettingsLayer.Identity globalSettingsIdentity = globalSettings.ProductGlobalLayerId;
      // After a full reset (null identity) or a reset of the global layer, the flag is set, so a
      // later DoUpgrade does not migrate the legacy data again.
      resetSettings.AfterResetSettings.Advise(lifetime, e =>
        {
          var resetSettingsIdentity = e.Value;
          if (resetSettingsIdentity == null || resetSettingsIdentity == globalSettingsIdentity)
            boundSettingsStore.SetValue(IsUpgradedFlagEntry(boundSettingsStore.Schema), true);
        });

      // Runs during construction, after the reset handler is subscribed.
      DoUpgrade(parentContainer, catalogueSet, boundSettingsStore);
    }

    protected override SettingsScalarEntry IsUpgradedFlagEntry(ISettingsSchema schema)
    {
      return schema.GetScalarEntry((GlobalSettingsUpgradedSettingsKey key) => key.IsUpgraded);
    }

    protected override void DoUpgrade(
      IGlobalSettingsUpgrader settingsUpgrader, IComponentSettingsProvider solutionSettingsComponent,
      IContextBoundSettingsStore boundSettingsStore, Lifetime upgradeLifetime)
    {
      settingsUpgrader.Upgrade(solutionSettingsComponent, boundSettingsStore, upgradeLifetime);
    }

    protected override IComponentSettingsProvider CreateLegacySettingsComponent()
    {
      return new ShellSettingsComponent(myApplicationDescriptor, myLocks, myProductSettingsLocation, myProductConfigurations);
    }
  }
}
