/*
 * Provides an entry point that opens the update-filter test dialog, and is created by the
 * component container only in the add-in and test program configurations. The constructor keeps
 * the dialog's seven dependencies unchanged. ShowTestDialog hands all of them to a fresh dialog,
 * so the service holds no other state.
 */
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Communication;
using JetBrains.Application.Components;
using JetBrains.UI.Application;
using JetBrains.UI.PopupMenu;
using JetBrains.UI.src.Updates.Actions;

namespace JetBrains.UI.Updates.Actions
{
  [ShellComponent(ProgramConfigurations.VS_ADDIN | ProgramConfigurations.TEST)]
  public class TestUpdatesXsltService
  {
    private readonly UpdatesPopupAlerts myUpdatesAlerts;
    private readonly UpdatesManager myUpdatesManager;
    private readonly IApplicationDescriptor myApplicationDescriptor;
    private readonly IMainWindow myMainWindow;
    private readonly OpensUri myOpensUri;
    private readonly JetPopupMenus myJetPopupMenus;
    private readonly WebProxySettingsReader myWebProxySettingsReader;

    public TestUpdatesXsltService([NotNull]UpdatesPopupAlerts updatesAlerts, [NotNull]UpdatesManager updatesManager, [NotNull]IApplicationDescriptor applicationDescriptor, [NotNull]IMainWindow mainWindow, [NotNull]OpensUri opensUri, [NotNull]JetPopupMenus jetPopupMenus, [NotNull]WebProxySettingsReader webProxySettingsReader)
    {
      myUpdatesAlerts = updatesAlerts;
      myUpdatesManager = updatesManager;
      myApplicationDescriptor = applicationDescriptor;
      myMainWindow = mainWindow;
      myOpensUri = opensUri;
      myJetPopupMenus = jetPopupMenus;
      myWebProxySettingsReader = webProxySettingsReader;
    }

    /// <summary>
    /// Each call builds a new dialog and shows it modelessly with Form.Show, so repeated calls open
    /// separate windows that share the same updates manager and its categories.
    /// </summary>
    public void ShowTestDialog()
    {
      var dialog = new TestUpdatesXsltDialog(myUpdatesAlerts, myUpdatesManager, myApplicationDescriptor, myMainWindow, myOpensUri, myJetPopupMenus, myWebProxySettingsReader);
      dialog.Show();
    }
  }
}
