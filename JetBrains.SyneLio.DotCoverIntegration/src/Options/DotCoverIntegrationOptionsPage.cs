/*
 * Options page under Environment that turns the dotCover integration on or off and picks the
 * folder for downloaded snapshots. Product, version and plugin details come from the integration
 * manager and are passed to the shared page base. This class adds one row: a label, a read-only
 * path box and a Browse button. The path box is refilled from the manager each time the custom
 * control is requested and is changed only through the folder dialog. It is written back on OK
 * only after the folder is checked to exist. The enabled state flows through a lifetime-bound
 * property into the manager.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.SyneLio.Coverage.UnnamedThemedIcons;
using JetBrains.SyneLio.JetIntegration;
using JetBrains.UI.Options;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.SyneLio.DotCoverIntegration.Options {

  /// <summary>
  /// Registers the page under the Environment parent with the Cover icon. The same ID constant is
  /// also returned by the Id property.
  /// </summary>
  [OptionsPage(ID, "DotCover Integration", typeof(Cover), ParentId = "Environment")]
  public class DotCoverIntegrationOptionsPage : JetPluginOptionsPageBase {

    private const string ID = "JetBrains.SyneLio.DotCoverIntegration";

    [NotNull] private readonly IDotCoverIntegrationManager myManager;
    /// <summary>
    /// Panel holding the label, path box and Browse button. It is built once in the constructor and
    /// returned by GetCustomControl.
    /// </summary>
    [NotNull] private readonly Control                     myHomeDirectoryEditor;
    /// <summary>
    /// These two are assigned inside the With lambda, and a readonly field cannot be assigned from
    /// a lambda, so they are left writable.
    /// </summary>
    [NotNull] private TextBox                              myTextBox;
    [NotNull] private Button                               myBrowseButton;

    [NotNull] private readonly FolderBrowserDialog         myBrowseDirectoryDialog;

    /// <summary>
    /// Mirrors the manager's enabled flag for the page base through IsEnabled.
    /// </summary>
    [NotNull] private readonly IProperty<bool>             myEnabledProperty;
    
    public DotCoverIntegrationOptionsPage([NotNull] Lifetime lifetime,
                                          [NotNull] FontsManager fontsManager,
                                          [NotNull] IDotCoverIntegrationManager manager)
      : base(lifetime, fontsManager) {
      myManager = manager;
      myHomeDirectoryEditor = new FlowLayoutPanel {
                                                    FlowDirection = FlowDirection.LeftToRight,
                                                    Padding = new Padding(0, 5, 5, 5),
                                                    AutoSize = true,
                                                    AutoSizeMode = AutoSizeMode.GrowOnly
                                                  }.With(panel => {
                                                    panel.Controls.Add(new Label {
                                                                                    Text = "Store snapshots in",
                                                                                    TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                                                                                    Dock = DockStyle.Fill,
                                                                                    AutoSize = true
                                                                                  });
                                                    // Because the box is read-only, the only path
                                                    // OnOkInternal sees is one loaded from the manager
                                                    // or picked in the folder dialog.
                                                    panel.Controls.Add(myTextBox = new TextBox {Width = 200, ReadOnly = true});
                                                    panel.Controls.Add(myBrowseButton = new Button {
                                                                                                     Text = "Browse...",
                                                                                                     Padding = new Padding(7, 0, 0, 0),
                                                                                                     AutoSize = true
                                                                                                   }
                                                                      );
                                                    // The handler is subscribed here so the button is
                                                    // wired before the panel is ever shown.
                                                    myBrowseButton.Click += OnBrowseButtonClick;
                                                  });
      // The box has not been filled from the manager yet at this point, so the dialog does not
      // start at the stored folder.
      myBrowseDirectoryDialog = new FolderBrowserDialog {
                                                          Description = "Select directory where downloaded snapshots would be stored.",
                                                          SelectedPath = myTextBox.Text,
                                                          ShowNewFolderButton = true
                                                        };

      // Starts from the manager's current flag. The handler below pushes each new value back, so
      // any write to this property toggles the integration at once, not on OK.
      myEnabledProperty = new Property<bool>(lifetime, "DotCoverIntegrationOptionsPage::Enabled", myManager.Enabled);
      myEnabledProperty.Change.Advise(lifetime, args => {
        // HasNew skips change notifications that carry no new value.
        if (args.HasNew) {
          myManager.Enabled = args.New;
        }
      });
    }

    public override string Id {
      get {
        return ID;
      }
    }

    [NotNull]
    protected override IProperty<bool> IsEnabled {
      get {
        return myEnabledProperty;
      }
    }

    protected override Version TargetProductVersion {
      get {
        return myManager.TargetProductVersion;
      }
    }

    [NotNull]
    protected override IEnumerable<Version> SupportedTargetProductVersions {
      get {
        return myManager.SupportedTargetProductVersions;
      }
    }

    [NotNull]
    protected override string TargetProductName {
      get {
        return myManager.TargetProductName;
      }
    }

    [NotNull]
    protected override string SuitablePluginName {
      get {
        return myManager.SuitablePluginName;
      }
    }

    [NotNull]
    protected override string SuitablePluginInstallationError {
      get {
        return myManager.SuitablePluginInstallationError;
      }
    }

    [NotNull]
    protected override Control GetCustomControl() {
      // Reloads the stored folder every time the control is requested, replacing any browsed but
      // unsaved path.
      myTextBox.Text = myManager.StorageHomeDirectory;
      return myHomeDirectoryEditor;
    }

    protected override bool OnOkInternal() {
      // While the integration is disabled, OK always succeeds and the folder is neither checked
      // nor saved.
      if (!myManager.Enabled) {
        return true;
      }
      string newValue = myTextBox.Text;
      // An empty path or a folder that no longer exists makes OK fail with false and leaves the
      // stored folder as it was. For example, a folder deleted after browsing is rejected here.
      if (StringUtil.IsEmpty(newValue) || !System.IO.Directory.Exists(newValue)) {
        return false;
      }
      myManager.StorageHomeDirectory = newValue;
      return true;
    }

    private void OnBrowseButtonClick(object sender, EventArgs e) {
      // Showing the dialog runs inside Logger.Catch, so an exception from it is caught there
      // rather than escaping the click handler.
      Logger.Catch(() => {
        // Cancel leaves the text box unchanged.
        if (myBrowseDirectoryDialog.ShowDialog() == DialogResult.OK) {
          myTextBox.Text = myBrowseDirectoryDialog.SelectedPath;
        }
      });
    }
  }
}
