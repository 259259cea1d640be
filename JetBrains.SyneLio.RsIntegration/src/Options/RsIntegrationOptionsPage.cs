using System;
using JetBrains.DataFlow;
using JetBrains.SyneLio.JetIntegration;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.UI.Options;

namespace JetBrains.SyneLio.RsIntegration.Options
{
  [OptionsPage(ID, "ReSharper Integration", typeof(UnnamedThemedIcons.ReSharper),
            ParentId = "Environment")]
  public class RsIntegrationOptionsPage : JetPluginOptionsPageBase
  {
    /// <summary>
    /// The same constant is both the registration key in the OptionsPage attribute and the value
    /// returned from Id, so the two stay in step.
    /// </summary>
    private const string ID = "JetBrains.SyneLio.RsIntegration";

    private readonly IRsIntegrationManager myManager;
    private readonly IProperty<bool> myEnabledProperty;

    public RsIntegrationOptionsPage(Lifetime lifetime, FontsManager fontsManager, IRsIntegrationManager manager) : base(lifetime,fontsManager)
    {
      myManager = manager;

      // The property is seeded once here, so later changes to the manager's Enabled made elsewhere
      // do not flow back into it.
      myEnabledProperty = new Property<bool>(lifetime, "RsIntegrationOptionsPage::Enabled", myManager.Enabled);
      myEnabledProperty.Change.Advise(lifetime, args =>
                                                {
                                                  // A change notification may carry no new value, so
                                                  // the manager is updated only when one is present.
                                                  if (args.HasNew)
                                                    myManager.Enabled = args.New;
                                                });
    }

    protected override IProperty<bool> IsEnabled
    {
      get { return myEnabledProperty; }
    }

    protected override Version TargetProductVersion
    {
      get { return myManager.TargetProductVersion; }
    }

    protected override System.Collections.Generic.IEnumerable<Version> SupportedTargetProductVersions
    {
      get { return myManager.SupportedTargetProductVersions; }
    }

    protected override String TargetProductName
    {
      get { return myManager.TargetProductName; }
    }

    protected override string SuitablePluginName
    {
      get { return myManager.SuitablePluginName; }
    }

    protected override string SuitablePluginInstallationError
    {
      get { return myManager.SuitablePluginInstallationError; }
    }

    public override string Id
    {
      get { return ID; }
    }
  }
}
