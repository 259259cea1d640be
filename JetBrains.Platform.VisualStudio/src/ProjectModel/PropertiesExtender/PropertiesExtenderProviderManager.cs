using JetBrains.Application;
using JetBrains.DataFlow;

namespace JetBrains.VsIntegration.ProjectModel.PropertiesExtender
{
  /// <summary>
  /// Workaround to disable extenders for regression tests
  /// We do not want to disable code that extends project properties, just register it as extender in VS shell
  /// </summary>
  [ShellComponent]
  public class PropertiesExtenderProviderManager
  {
    private readonly IProperty<bool> myExtendersAllowed;

    public PropertiesExtenderProviderManager(Lifetime lifetime)
    {
      // Allowed by default; turning it off makes CanExtend return false, so no extender is ever
      // handed out.
      myExtendersAllowed = new Property<bool>(lifetime, GetType() + "::ExtendersAllowed", true);
    }

    public IProperty<bool> ExtendersAllowed
    {
      get { return myExtendersAllowed; }
    }
  }
}
