/*
 * Shows a one-line link label saying who will submit an issue, and opens a tracker login dialog
 * when clicked. Both pieces of state are public properties. Clicking does nothing until
 * IssueTrackerProperty holds a tracker. A confirmed dialog writes its login back into
 * LoginInformationProperty, and that property's change handler rewrites the label.
 */
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Application.ExceptionReport;
using JetBrains.DataFlow;

namespace JetBrains.UI.Application.ExceptionReport
{
  public class LoginControl : UserControl
  {
    public readonly Property<LoginInformation> LoginInformationProperty =
      new Property<LoginInformation>("LoginInformationProperty");
    public readonly Property<IIssueTracker> IssueTrackerProperty = 
      new Property<IIssueTracker>("IssueTrackerProperty");

    public LoginControl(
      IWin32Window mainWindow,
      TrackerLoginForm.IconSet trackericons)
    {
      LinkLabel label = new LinkLabel {Dock = DockStyle.Fill, AutoSize = true, MinimumSize = new Size(400, 0)};
      // Handles a click anywhere on the label, not only on the link area.
      label.Click += delegate
        {
          if (IssueTrackerProperty.Value == null)
            return;
          using (
            TrackerLoginForm form = new TrackerLoginForm(IssueTrackerProperty.Value, trackericons)
                                      {LoginInformation = LoginInformationProperty.Value})
            if (form.ShowDialog(mainWindow) == DialogResult.OK)
              LoginInformationProperty.Value = form.LoginInformation;
        };
      Controls.Add(label);
      LoginInformationProperty.Change.Advise(
        () =>
          {
            var login = LoginInformationProperty.Value;
            if (login.IsEmpty)
            {
              label.Text = "Credentials for submitting issue are not specified. Specify…";
              // Only the last word is a link: the prefix is 52 characters long, so LinkArea(52, 8)
              // marks "Specify…".
              label.LinkArea = new LinkArea("Credentials for submitting issue are not specified. ".Length, "Specify…".Length);
            } else
            {
              string text = string.Format("The issue will be submitted by {0}. ",
                                          LoginInformationProperty.Value.SubmitAnonymously
                                            ? "anonymous"
                                            : LoginInformationProperty.Value.UserName);
              label.Text = text + "Change…";
              // Starting the link at the prefix length makes only "Change…" clickable. The user
              // name is shown unless SubmitAnonymously is set.
              label.LinkArea = new LinkArea(text.Length, "Change…".Length);
            }
          });
    }
  }
}
