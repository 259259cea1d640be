/*
 * Builds the licence choice panel and keeps its enabled states in step with the choice. The
 * constructor lays out an optional reason message, a radio button per licensing mode with its
 * fields indented below, an optional purchase link and an OK/Cancel footer. The permanent-ticket
 * radio exists only when that is the current mode. It then fills the fields from the current
 * LicenseInformation and checks the radio for its mode. Each radio, the custom-server box and the
 * three text boxes call UpdateEnabled when they change. The read-only properties hand back the
 * choice.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.License;
using JetBrains.Util;
using HelperControls = JetBrains.UI.Options.Helpers.Controls;

namespace JetBrains.UI.Application.License
{
  /// <summary>
  /// The content of the licence dialog: says why it is shown and lets the user choose how the
  /// product is licensed (a licence key for a user name, the licence server, a free evaluation
  /// while one is available, or the permanent ticket already held). OK is enabled only when the
  /// choice is complete. The properties give the choice; the licence checker then checks it.
  /// </summary>
  public class LicenseInformationControl : UserControl
  {
    private readonly ProductEdition myEdition;
    private readonly RadioButton myRadioKey;
    private readonly RadioButton myRadioServer;
    private readonly RadioButton myRadioEvaluation;
    /// <summary>
    /// Null unless the current mode is PERMANENT_TICKET. Each use either checks for null or runs
    /// only in that mode.
    /// </summary>
    [CanBeNull] private readonly RadioButton myRadioPermanent;
    private readonly TextBox myUserName;
    private readonly TextBox myLicenseKey;
    private readonly CheckBox myUseCustomServer;
    private readonly TextBox myServerUrl;
    private readonly Button myOkButton;

    public LicenseInformationControl(bool isLicenseValid, [CanBeNull] string reason, [NotNull] LicenseInformation licenseInfo, bool isEvaluationAvailable,
      [NotNull] IApplicationDescriptor descriptor, [NotNull] OpensUri opensUri)
    {
      if (licenseInfo == null) throw new ArgumentNullException("licenseInfo");
      if (descriptor == null) throw new ArgumentNullException("descriptor");
      if (opensUri == null) throw new ArgumentNullException("opensUri");

      myEdition = licenseInfo.Edition;
      Text = string.Format("{0} {1} License Information", CompanyInfo.Name, descriptor.ProductFullName);
      AutoSize = true;
      AutoSizeMode = AutoSizeMode.GrowAndShrink;

      var grid = new TableLayoutPanel
        {
          Dock = DockStyle.Fill,
          AutoSize = true,
          AutoSizeMode = AutoSizeMode.GrowAndShrink,
          CellBorderStyle = TableLayoutPanelCellBorderStyle.None
        };
      Controls.Add(grid);

      // A null or empty reason adds no row. Otherwise the message is red when the licence is not
      // valid and in the normal text colour when it is.
      if (!StringUtil.IsEmpty(reason))
        HelperControls.AddRowChild(grid, 0, new Label {Text = reason, AutoSize = true, MaximumSize = new Size(480, 0), ForeColor = isLicenseValid ? SystemColors.ControlText : Color.Red, Margin = new Padding(0, 0, 0, 8)});

      // Licence key for a user name.
      HelperControls.AddRowChild(grid, 0, myRadioKey = new RadioButton {Text = "Use license &key", AutoSize = true});
      HelperControls.AddRowChild(grid, 0, new Label {Text = "User name:", AutoSize = true, Margin = new Padding(20, 3, 0, 0)});
      HelperControls.AddRowChild(grid, 0, myUserName = new TextBox {Width = 440, Margin = new Padding(20, 0, 0, 3)});
      HelperControls.AddRowChild(grid, 0, new Label {Text = "License key:", AutoSize = true, Margin = new Padding(20, 3, 0, 0)});
      HelperControls.AddRowChild(grid, 0, myLicenseKey = new TextBox {Width = 440, Height = 60, Multiline = true, Margin = new Padding(20, 0, 0, 3)});

      // Licence server.
      HelperControls.AddRowChild(grid, 0, myRadioServer = new RadioButton {Text = "Use license &server", AutoSize = true});
      HelperControls.AddRowChild(grid, 0, myUseCustomServer = new CheckBox {Text = "Specify license server &URL:", AutoSize = true, Margin = new Padding(20, 3, 0, 0)});
      HelperControls.AddRowChild(grid, 0, myServerUrl = new TextBox {Width = 440, Margin = new Padding(20, 0, 0, 3)});

      // Free evaluation.
      HelperControls.AddRowChild(grid, 0, myRadioEvaluation = new RadioButton {Text = "Free &evaluation (" + licenseInfo.GetEvaluationLicenseInfo() + ")", AutoSize = true, Enabled = isEvaluationAvailable});

      // The permanent ticket is offered only while it is the licence in use.
      if (licenseInfo.LicenseMode == LicenseMode.PERMANENT_TICKET)
        HelperControls.AddRowChild(grid, 0, myRadioPermanent = new RadioButton {Text = string.Format("Use &permanent license issued for {0}", licenseInfo.PermanentTicketEmail), AutoSize = true});

      // No purchase link is added when the product has no buy URL.
      if (!StringUtil.IsEmpty(descriptor.BuyURL))
      {
        var buy = new LinkLabel {Text = "Buy a license", AutoSize = true, Margin = new Padding(0, 8, 0, 0)};
        // BuyURL is read from the descriptor at click time, not when the link is built.
        buy.LinkClicked += (sender, args) => opensUri.OpenUri(new Uri(descriptor.BuyURL));
        HelperControls.AddRowChild(grid, 0, buy);
      }

      var footer = new TableLayoutPanel
        {
          AutoSize = true,
          AutoSizeMode = AutoSizeMode.GrowAndShrink,
          Dock = DockStyle.Fill,
          CellBorderStyle = TableLayoutPanelCellBorderStyle.None
        };
      HelperControls.AddRowChild(grid, 0, footer);
      HelperControls.AddColumnChild(footer, 100, new Panel {Size = new Size(0, 0)});
      HelperControls.AddColumnChild(footer, 0, myOkButton = new Button {Text = "OK", Size = new Size(75, 23), DialogResult = DialogResult.OK, Margin = new Padding(0, 0, 6, 0)});
      HelperControls.AddColumnChild(footer, 0, new Button {Text = "Cancel", Size = new Size(75, 23), DialogResult = DialogResult.Cancel, Margin = new Padding(0)});

      // The current licence fills the fields.
      if (licenseInfo.UserLicense != null)
      {
        myUserName.Text = licenseInfo.UserLicense.UserName;
        myLicenseKey.Text = licenseInfo.UserLicense.LicenseKey;
      }
      myUseCustomServer.Checked = licenseInfo.UseCustomLicenseServerUrl;
      // A null server URL becomes an empty string, so the text box never receives null.
      myServerUrl.Text = licenseInfo.CustomLicenseServerUrl ?? "";
      // A mode that has no case here checks no radio, so LicenseMode reads NONE and OK starts
      // disabled.
      switch (licenseInfo.LicenseMode)
      {
        case LicenseMode.LOCAL:
          myRadioKey.Checked = true;
          break;
        case LicenseMode.FLOATING:
          myRadioServer.Checked = true;
          break;
        case LicenseMode.EVALUATION:
          // If the current licence is an evaluation but evaluation is no longer available, the
          // radio stays unchecked, which leaves nothing chosen.
          myRadioEvaluation.Checked = myRadioEvaluation.Enabled;
          break;
        case LicenseMode.PERMANENT_TICKET:
          // This radio was created above for exactly this mode, so it is not null here.
          myRadioPermanent.Checked = true;
          break;
      }

      EventHandler update = (sender, args) => UpdateEnabled();
      // Null entries are skipped because the permanent radio may not exist.
      foreach (var radio in new[] {myRadioKey, myRadioServer, myRadioEvaluation, myRadioPermanent})
        if (radio != null)
          radio.CheckedChanged += update;
      myUseCustomServer.CheckedChanged += update;
      myUserName.TextChanged += update;
      myLicenseKey.TextChanged += update;
      myServerUrl.TextChanged += update;
      // Setting Checked and Text above happened before the handlers were attached, so one explicit
      // call brings the enabled states in line with the loaded values.
      UpdateEnabled();
    }

    private void UpdateEnabled()
    {
      // The fields of a mode are editable only while that mode is chosen. The URL box needs both
      // server mode and the custom-server check box.
      myUserName.Enabled = myLicenseKey.Enabled = myRadioKey.Checked;
      myUseCustomServer.Enabled = myRadioServer.Checked;
      myServerUrl.Enabled = myRadioServer.Checked && myUseCustomServer.Checked;
      // The required fields are judged on their trimmed values, so a key made only of spaces
      // counts as missing. Example: key mode with a user name but a blank key gives false. Server
      // mode with the URL box unchecked needs no URL. Evaluation or permanent mode needs only its
      // radio checked.
      myOkButton.Enabled = LicenseMode != LicenseMode.NONE
                           && (!myRadioKey.Checked || (!StringUtil.IsEmpty(UserName) && !StringUtil.IsEmpty(LicenseString)))
                           && (!myServerUrl.Enabled || !StringUtil.IsEmpty(CustomServerUrl));
    }

    /// <summary>
    /// The mode chosen; NONE while nothing is chosen.
    /// </summary>
    public LicenseMode LicenseMode
    {
      // All the radios sit in one container, where WinForms keeps at most one checked, so at most
      // one of these tests can match.
      get
      {
        if (myRadioKey.Checked)
          return LicenseMode.LOCAL;
        if (myRadioServer.Checked)
          return LicenseMode.FLOATING;
        if (myRadioEvaluation.Checked)
          return LicenseMode.EVALUATION;
        if (myRadioPermanent != null && myRadioPermanent.Checked)
          return LicenseMode.PERMANENT_TICKET;
        return LicenseMode.NONE;
      }
    }

    /// <summary>
    /// The edition of the licence shown; the dialog does not change it.
    /// </summary>
    public ProductEdition Edition
    {
      // Copied from licenseInfo at construction.
      get { return myEdition; }
    }

    public string UserName
    {
      // Trimmed on every read, while the text box itself keeps any surrounding spaces.
      get { return myUserName.Text.Trim(); }
    }

    public string LicenseString
    {
      get { return myLicenseKey.Text.Trim(); }
    }

    public bool UseCustomServerUrl
    {
      // Keeps the state loaded from licenseInfo even while another mode is chosen.
      get { return myUseCustomServer.Checked; }
    }

    public string CustomServerUrl
    {
      // UpdateEnabled reads this too, to decide whether OK may be enabled when a custom server URL
      // is required.
      get { return myServerUrl.Text.Trim(); }
    }
  }
}
