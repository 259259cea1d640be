/*
 * Builds the licence agreement dialog as the inner control of a product form, its title made from
 * the company name and the product's full name. Inside a grid sit a heading naming the licence
 * type, a read-only agreement text, an acceptance check box and a footer with Accept and Decline
 * buttons. Accept is wired to the check box, so the dialog can return OK only after the box is
 * checked.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Util;
using HelperControls = JetBrains.UI.Options.Helpers.Controls;

namespace JetBrains.UI.Application.License
{
  /// <summary>
  /// Shows the licence agreement of a licence type. Accept closes the dialog with OK and is
  /// enabled only once the box stating acceptance is checked; Decline closes it with Cancel. Links
  /// in the agreement open in the browser.
  /// </summary>
  public class LicenseAgreementForm : ProductBaseForm
  {
    public LicenseAgreementForm([NotNull] IApplicationDescriptor descriptor, [NotNull] string licenseType, [NotNull] string agreementContent, [NotNull] OpensUri opensUri)
      : base(descriptor)
    {
      if (licenseType == null) throw new ArgumentNullException("licenseType");
      if (agreementContent == null) throw new ArgumentNullException("agreementContent");
      if (opensUri == null) throw new ArgumentNullException("opensUri");

      var control = new UserControl
        {
          Text = string.Format("{0} {1} License Agreement", CompanyInfo.Name, descriptor.ProductFullName),
          Size = new Size(520, 400)
        };

      var grid = new TableLayoutPanel
        {
          Dock = DockStyle.Fill,
          CellBorderStyle = TableLayoutPanelCellBorderStyle.None
        };
      control.Controls.Add(grid);

      HelperControls.AddRowChild(grid, 0, new HelperControls.Label(string.Format("Please read the {0} license agreement:", licenseType)));

      // Of all the grid's rows, this text box is the only one added with 100 rather than 0, and it
      // fills its cell.
      var text = new RichTextBox
        {
          ReadOnly = true,
          DetectUrls = true,
          Dock = DockStyle.Fill,
          BackColor = SystemColors.Window,
          Text = agreementContent
        };
      // new Uri throws on link text that is not an absolute URI, so the whole open call runs
      // inside Logger.Catch instead of going straight to the click handler.
      text.LinkClicked += (sender, args) => Logger.Catch(() => opensUri.OpenUri(new Uri(args.LinkText)));
      HelperControls.AddRowChild(grid, 100, text);

      var accept = new CheckBox {Text = "I &accept the terms of the license agreement", AutoSize = true};
      HelperControls.AddRowChild(grid, 0, accept);

      var footer = new TableLayoutPanel
        {
          AutoSize = true,
          AutoSizeMode = AutoSizeMode.GrowAndShrink,
          Dock = DockStyle.Fill,
          CellBorderStyle = TableLayoutPanelCellBorderStyle.None
        };
      HelperControls.AddRowChild(grid, 0, footer);
      // An empty panel of zero size, added with 100 ahead of the buttons, takes the footer's spare
      // width, so the buttons follow it on the right.
      HelperControls.AddColumnChild(footer, 100, new Panel {Size = new Size(0, 0)});

      // Starts disabled. Only the check box handler further down turns it on.
      var okButton = new Button
        {
          Text = "Accept",
          Size = new Size(75, 23),
          DialogResult = DialogResult.OK,
          Enabled = false,
          Margin = new Padding(0, 0, 6, 0)
        };
      HelperControls.AddColumnChild(footer, 0, okButton);
      HelperControls.AddColumnChild(footer, 0, new Button
        {
          Text = "Decline",
          Size = new Size(75, 23),
          DialogResult = DialogResult.Cancel,
          Margin = new Padding(0)
        });
      // Unchecking the box disables Accept again, so at any moment Accept is enabled exactly when
      // the box is checked.
      accept.CheckedChanged += (sender, args) => okButton.Enabled = accept.Checked;

      // Assigned last, after every child and handler is in place.
      InnerControl = control;
    }
  }
}
