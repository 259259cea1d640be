/*
 * Declares the Settings Store tool-window class; because it is multi-instance, each
 * RegisterInstance call made by the storages-view component adds another window of this class.
 */
using JetBrains.Application;
using JetBrains.UI.ToolWindowManagement;

namespace JetBrains.ReSharper.VSI.Misc
{
  [ToolWindowDescriptor(
    Type = ToolWindowType.MultiInstance,
    ProductNeutralId = "SettingsStoreView",
    Text = "Settings Store",
    VisibilityPersistenceScope = ToolWindowVisibilityPersistenceScope.Global,
    Icon = typeof(JetBrains.UI.Resources.OptionsThemedIcons.CopySettings))]
  public class SettingsStoreViewToolWindow : ToolWindowDescriptor
  {
    public SettingsStoreViewToolWindow(IApplicationDescriptor applicationDescriptor)
      : base(applicationDescriptor)
    {
    }
  }
}
