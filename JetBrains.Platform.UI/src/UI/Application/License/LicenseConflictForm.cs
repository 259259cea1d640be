/*
 * Builds a fixed-size modal dialog saying that a machine at the given IP address runs the product
 * with the same license, and offers three ways out. The constructor tries a reverse DNS lookup to
 * show a host name, gives all three buttons the width of the widest caption, and centers them in
 * one row under the message. "Disable Other Instance" asks the conflict checker component to
 * broadcast the license and closes with OK. "Enter License" reports the license as gone off to the
 * license checker and also closes with OK. The third button, and Escape, close the dialog with
 * Cancel.
 */
using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;
using JetBrains.Application;

namespace JetBrains.UI.Application.License
{
  public class LicenseConflictForm : Form
  {
    /// <summary>
    /// Padding for each side of a button's measured caption; CalcBestWidth adds it twice.
    /// </summary>
    private const int cButtonArtificialWidth = 12;

    private readonly Button myEnterLicense = new Button();
    private readonly Button myBounceLicense = new Button();

    private readonly Button myDisable = new Button();

    private readonly Label myTextLabel = new Label();

    private readonly UserLicenseConflictCheckerComponent myConflictCompoment;

    private readonly ILicenseCheckerComponent myLicenseCheckerComponent;

    private readonly IApplicationDescriptor myApplicationDescriptor;

    public LicenseConflictForm(UserLicenseConflictCheckerComponent conflictCompoment, ILicenseCheckerComponent licenseCheckerComponent, IPAddress anotherHostAddress, IApplicationDescriptor applicationDescriptor)
    {
      myConflictCompoment = conflictCompoment;
      myLicenseCheckerComponent = licenseCheckerComponent;
      myApplicationDescriptor = applicationDescriptor;

      Text = myApplicationDescriptor.ProductName;
      Icon = myApplicationDescriptor.ProductIcon;

      ShowInTaskbar = false;
      FormBorderStyle = FormBorderStyle.FixedDialog;
      StartPosition = FormStartPosition.CenterScreen;
      MaximizeBox = false;
      MinimizeBox = false;

      // The raw address is the fallback: if the reverse lookup throws SocketException the label
      // shows only the address, otherwise it shows "name (address)".
      string anotherHostPresentation = anotherHostAddress.ToString();
      try
      {
        IPHostEntry hostEntry = Dns.GetHostByAddress(anotherHostAddress);
        if (hostEntry.HostName != null)
          anotherHostPresentation = hostEntry.HostName + " (" + anotherHostPresentation + ")";
      }
      catch (System.Net.Sockets.SocketException)
      {
      }

      // AutoSize makes the label's Width and Height follow its text, and the layout arithmetic
      // below reads those values.
      myTextLabel.AutoSize = true;
      myTextLabel.Text = string.Format("Another instance of {1} with the same license is running on {0}.\nEnter another license or disable the other instance. Otherwise ReSharper on this computer will be disabled.", anotherHostPresentation, myApplicationDescriptor.ProductName);
      Controls.Add(myTextLabel);

      myEnterLicense.Text = "Enter License";
      myEnterLicense.Dock = DockStyle.None; //prevent Dockstyle Size
      Controls.Add(myEnterLicense);

      myBounceLicense.Text = "Disable Other Instance";
      myBounceLicense.Dock = DockStyle.None; //prevent Dockstyle Size
      Controls.Add(myBounceLicense);

      myDisable.Text = string.Format("Disable {0}", myApplicationDescriptor.ProductName);
      myDisable.Dock = DockStyle.None; //prevent Dockstyle Size
      Controls.Add(myDisable);

      // All three buttons take the largest of the three caption widths, so the row is uniform.
      int bestWidth = Math.Max(CalcBestWidth(myDisable), CalcBestWidth(myEnterLicense));
      int buttonWidth = Math.Max(CalcBestWidth(myBounceLicense), bestWidth);
      myEnterLicense.Size = new Size(buttonWidth, myEnterLicense.Height);
      myBounceLicense.Size = new Size(buttonWidth, myBounceLicense.Height);
      myDisable.Size = new Size(buttonWidth, myDisable.Height);

      int sep = 8;
      // Width is the larger of the label and the button row (three buttons plus two gaps), plus a
      // margin on each side; e.g. label 400 and button 120 give a row of 376 and width 416. Height
      // stacks margin, label, gap, buttons, margin.
      int width = 2 * sep + Math.Max(myTextLabel.Width, 3 * buttonWidth + 2 * sep);
      ClientSize = new Size(width, 3 * sep + myTextLabel.Height + myEnterLicense.Height);

      myTextLabel.Location = new Point(sep, sep);

      int buttonY = myTextLabel.Height + 2 * sep;
      // Buttons sit symmetrically around the center; with width 416 and button 120 the left edges
      // are 208-180-8=20, 208-60=148 and 208+60+8=276, leaving 20 on the right.
      myEnterLicense.Location = new Point(width / 2 - 3 * buttonWidth / 2 - sep, buttonY);
      myBounceLicense.Location = new Point(width / 2 - buttonWidth / 2, buttonY);
      myDisable.Location = new Point(width / 2 + buttonWidth / 2 + sep, buttonY);

      // This button has no Click handler; its Cancel result, plus CancelButton, lets it and Escape
      // close the dialog with Cancel.
      myDisable.DialogResult = DialogResult.Cancel;

      myEnterLicense.Click += OnEnterLicense;
      myBounceLicense.Click += OnBounceLicense;

      CancelButton = myDisable;
    }

    /// <summary>
    /// Measures the caption in the button's own font and adds padding on both sides, e.g. text 90
    /// wide gives 114.
    /// </summary>
    private static int CalcBestWidth(Button btn)
    {
      string text = btn.Text;
      int textWid = TextRenderer.MeasureText(text, btn.Font).Width;
      return textWid + 2 * cButtonArtificialWidth;
    }

    private void OnBounceLicense(object sender, EventArgs e)
    {
      myConflictCompoment.BroadcastLicense();
      DialogResult = DialogResult.OK;
      Close();
    }

    /// <summary>
    /// The form is hidden before the license checker is told the license went off, with a message
    /// asking for another license or a license server; the dialog then ends with OK.
    /// </summary>
    private void OnEnterLicense(object sender, EventArgs e)
    {
      Visible = false;
      myLicenseCheckerComponent.LicenseWentOff("You have to enter another license or switch to license server");
      DialogResult = DialogResult.OK;
      Close();
    }
  }
}
