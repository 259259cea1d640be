/*
 * Collects a written reason for overriding failed check-in policies and exposes it trimmed through
 * OverrideReason; OK is enabled only while that trimmed text is non-empty.
 */
using System.Windows.Forms;

namespace JetBrains.SyneLio.VSTS.UI
{
  /// <summary>
  /// Asks why the failed check-in policies may be overridden; OK only with a reason.
  /// </summary>
  public class PolicyFailureForm : Form
  {
    private readonly TextBox myReason = new TextBox {Dock = DockStyle.Fill, Multiline = true};

    public PolicyFailureForm()
    {
      Text = "Policy Failure";
      var ok = new Button {Text = "OK", DialogResult = DialogResult.OK, Enabled = false, Dock = DockStyle.Right};
      var cancel = new Button {Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right};
      // The check uses the trimmed text, so a reason of only spaces or line breaks keeps OK
      // disabled.
      myReason.TextChanged += (sender, args) => ok.Enabled = OverrideReason.Length > 0;
      var buttons = new Panel {Dock = DockStyle.Bottom, Height = ok.Height};
      buttons.Controls.Add(ok);
      buttons.Controls.Add(cancel);
      // Docking lays controls out in reverse order of adding, so this Fill text box takes the
      // space left by the top label and the bottom buttons.
      Controls.Add(myReason);
      Controls.Add(new Label {Text = "Some check-in policies have failed. Reason to override them:", Dock = DockStyle.Top});
      Controls.Add(buttons);
      AcceptButton = ok;
      CancelButton = cancel;
    }

    public string OverrideReason
    {
      get { return myReason.Text.Trim(); }
    }
  }
}
