using System.Drawing;
using System.Windows.Forms;

namespace JetBrains.UI.src.Shell.License
{
  /// <summary>
  /// Inner control of <see cref="ObtainPermanentLicenseForm"/>: one text box for the value the form asks for
  /// (an e-mail address or an activation code) and the OK and Cancel buttons, which the form takes as its
  /// accept and cancel buttons by their dialog results.
  /// </summary>
  public class ObtainPermanentLicenseControl : UserControl
  {
    private readonly TextBox myTextBox = new TextBox();
    private readonly Button myButtonOk = new Button();
    private readonly Button myButtonCancel = new Button();

    public ObtainPermanentLicenseControl()
    {
      Size = new Size(400, 70);

      myTextBox.Location = new Point(12, 8);
      myTextBox.Size = new Size(376, 20);
      myTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

      myButtonOk.Text = "OK";
      myButtonOk.DialogResult = DialogResult.OK;
      myButtonOk.Location = new Point(232, 38);
      myButtonOk.Size = new Size(75, 23);
      myButtonOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

      myButtonCancel.Text = "Cancel";
      myButtonCancel.DialogResult = DialogResult.Cancel;
      myButtonCancel.Location = new Point(313, 38);
      myButtonCancel.Size = new Size(75, 23);
      myButtonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

      Controls.Add(myTextBox);
      Controls.Add(myButtonOk);
      Controls.Add(myButtonCancel);
    }

    /// <summary>
    /// The text the user typed.
    /// </summary>
    public string TextBoxValue
    {
      get { return myTextBox.Text; }
      set { myTextBox.Text = value; }
    }
  }
}
