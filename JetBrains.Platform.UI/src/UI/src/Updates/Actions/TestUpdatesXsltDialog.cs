/*
 * Provides a window for trying an update filter against a URL. The URL is registered as a
 * temporary updates category, the updates manager runs the filter test, and the stylesheet,
 * environment data and filter output fill three text boxes. Go only shows these stages; Dialog
 * also opens the unread-updates popup afterwards. The injected services are kept only to pass to
 * that popup and the test call.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Communication;
using JetBrains.UI.Application;
using JetBrains.UI.PopupMenu;
using JetBrains.UI.Updates;
using JetBrains.UI.Updates.Utils;

namespace JetBrains.UI.src.Updates.Actions
{
  public partial class TestUpdatesXsltDialog : Form
  {
    private readonly UpdatesManager myUpdatesManager;
    private readonly UpdatesPopupAlerts myUpdatesAlerts;
    private readonly IApplicationDescriptor myApplicationDescriptor;
    private readonly IMainWindow myMainWindow;
    private readonly OpensUri myOpensUri;
    private readonly JetPopupMenus myJetPopupMenus;
    private readonly WebProxySettingsReader myWebProxySettingsReader;

    /// <summary>
    /// Both buttons register and remove the category by this one name.
    /// </summary>
    private const string TestCategoryName = "test-category";

    public TestUpdatesXsltDialog([NotNull]UpdatesPopupAlerts updatesAlerts, [NotNull]UpdatesManager updatesManager, [NotNull]IApplicationDescriptor applicationDescriptor, [NotNull]IMainWindow mainWindow, [NotNull]OpensUri opensUri, [NotNull]JetPopupMenus jetPopupMenus, [NotNull]WebProxySettingsReader webProxySettingsReader)
    {
      myUpdatesAlerts = updatesAlerts;
      myUpdatesManager = updatesManager;
      myApplicationDescriptor = applicationDescriptor;
      myMainWindow = mainWindow;
      myOpensUri = opensUri;
      myJetPopupMenus = jetPopupMenus;
      myWebProxySettingsReader = webProxySettingsReader;

      InitializeComponent();

      textBoxUrl.Text = "http://www.vendor.example/resharper/updates/online.Updates.xslt";
    }

    private void buttonGo_Click([NotNull]object sender, [NotNull]EventArgs e) {
      try {
        // Remove runs in finally, even when the URI is malformed or the test throws.
        var uri = new Uri(textBoxUrl.Text);
        var category = myUpdatesManager.Categories.AddOrActivate(TestCategoryName, uri);

        RetrieveUpdateXslt(category);
      }
      finally {
        myUpdatesManager.Categories.Remove(TestCategoryName);
      }
    }

    private void buttonTestDialog_Click([NotNull]object sender, [NotNull]EventArgs e) {
      var uri = new Uri(textBoxUrl.Text);
      var category = myUpdatesManager.Categories.AddOrActivate(TestCategoryName, uri);

      RetrieveUpdateXslt(category);

      // Removal is deferred to a dispatcher callback that runs after this handler returns, so the
      // category is still registered when ShowUnreadUpdates runs and is removed afterwards.
      Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => {
        try {
          myUpdatesAlerts.ShowUnreadUpdates(myUpdatesManager, myApplicationDescriptor, myMainWindow, myOpensUri,
            myJetPopupMenus);
        }
        finally {
          myUpdatesManager.Categories.Remove(category.Name);
        }
      }));
    }

    private void RetrieveUpdateXslt([NotNull]UpdatesCategory category) {
      var result = myUpdatesManager.TestUpdatesXstl(category, myWebProxySettingsReader);

      // The text boxes are filled before the stored exception is rethrown, so the stages that were
      // reached stay visible.
      textBoxXml.Text = result.Xml;
      textBoxXslt.Text = result.Xslt;
      textBoxLocalData.Text = result.FilterableData;

      if (result.Exception != null)
        throw result.Exception;
    }
  }
}
