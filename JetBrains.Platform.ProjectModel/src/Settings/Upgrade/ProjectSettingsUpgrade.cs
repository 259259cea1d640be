/*
 * Runs legacy project settings upgraders when a project is created, in the community
 * configuration. The constructor binds the settings store to the project's data context and passes
 * it to the base upgrade routine. If the upgraded flag reads true afterwards, it subscribes to
 * settings resets so the flag is written back when the personal layer or all layers are reset. The
 * overrides supply the flag entry, forward each upgrader call and build the legacy settings
 * component.
 */
using System;
using System.Linq.Expressions;
using JetBrains.Annotations;
using JetBrains.Application.Components;
using JetBrains.Application.Configuration;
using JetBrains.Application.Configuration.Upgrade;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.Application.Parts;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.Configuration;
using JetBrains.ProjectModel.DataContext;
using JetBrains.ProjectModel.Model2.Transaction;
using JetBrains.ProjectModel.Settings.Store;

namespace JetBrains.ProjectModel.Settings.Upgrade
{
  [ProjectComponent(JetBrains.Application.Components.ProgramConfigurations.COMMUNITY)]
  public class ProjectSettingsUpgrade : SettingsUpgradeBase<IProjectSettingsUpgrader, ProjectSettingsUpgraderAttribute>
  {
    private readonly IProject myProject;
    private readonly IEnsureWritableHandler myEnsureWritableHandler;
    /// <summary>
    /// Stored only so CreateLegacySettingsComponent can build the legacy component later.
    /// </summary>
    private readonly ProductConfigurations myProductConfigurations;

    public ProjectSettingsUpgrade(
      Lifetime lifetime, IComponentContainer parentContainer, IPartsCatalogueSet catalogueSet, ISettingsStore settingsStore, IProject project, IEnsureWritableHandler ensureWritableHandler, ProductConfigurations productConfigurations, ResetSettings resetSettings, ProjectSettings projectSettings)
    {
      myProductConfigurations = productConfigurations;
      myEnsureWritableHandler = ensureWritableHandler;
      myProject = project;

      // Both the read context and the write context are the project's own data context.
      IContextBoundSettingsStore boundSettingsStore = settingsStore.BindToContexts(myProject.ToDataContext(), myProject.ToDataContext());

      DoUpgrade(parentContainer, catalogueSet, boundSettingsStore);

      object value = boundSettingsStore.GetValue(IsUpgradedFlagEntry(boundSettingsStore.Schema), null);
      // The value counts only if it is a boxed true. Null or false skips the reset subscription
      // entirely.
      if (value is bool && (bool) value)
      {
        UserFriendlySettingsLayer.Identity projectPersonalIdentity = projectSettings.ProjectPersonalLayerId;
        // After Reset and saving we get IsUpgraded=false for all layers. It kills us (upgrader). So just restore it
        resetSettings.AfterResetSettings.Advise(lifetime, args =>
          {
            UserFriendlySettingsLayer.Identity identity = args.Value;
            // A null identity is treated as a reset of every layer. Any other layer's reset leaves
            // the flag alone.
            if (identity == null || identity == projectPersonalIdentity)
              boundSettingsStore.SetValue(IsUpgradedFlagEntry(boundSettingsStore.Schema), (object) true, null);
          });

      }
    }

    protected override SettingsScalarEntry IsUpgradedFlagEntry(ISettingsSchema schema)
    {
      // The flag is ProjectSettingsUpgradedSettingsKey.IsUpgraded, which defaults to false.
      return schema.GetScalarEntry((ProjectSettingsUpgradedSettingsKey key) => key.IsUpgraded);
    }

    protected override void DoUpgrade(IProjectSettingsUpgrader settingsUpgrader, IComponentSettingsProvider solutionSettingsComponent, IContextBoundSettingsStore boundSettingsStore, Lifetime upgradeLifetime)
    {
      // Each upgrader receives the legacy component, the project-bound store and the upgrade
      // lifetime unchanged.
      settingsUpgrader.Upgrade(solutionSettingsComponent, boundSettingsStore, upgradeLifetime);
    }

    protected override IComponentSettingsProvider CreateLegacySettingsComponent()
    {
      // Each call creates a new legacy component from the project and product configurations.
      return new ProjectSettingsComponent(myProject, myProductConfigurations);
    }
  }

  /// <summary>
  /// Valid only on classes that implement IProjectSettingsUpgrader. MeansImplicitUse keeps such
  /// classes from being flagged as unused.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class), MeansImplicitUse, BaseTypeRequired(typeof(IProjectSettingsUpgrader))]
  public class ProjectSettingsUpgraderAttribute : PartAttribute
  {
  }
}
