/*
 * Collects issue tracker login details, either a user name and password or the anonymous choice,
 * and checks the credentials in the background after the user types. Each edit cancels earlier
 * checks and restarts a one-second timer. When the timer elapses on the UI thread, a task handed
 * to ThreadManager builds a CredentialsVerificationComponent, which calls the tracker and posts
 * the outcome back through BeginInvoke. Cancellation works through the static Components list and
 * the IsCanceled flag, both touched under mySync. The LoginInformation property reads and restores
 * the radio choice and both fields.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.UI.Icons;
using Timer = System.Timers.Timer;
using JetBrains.Application.ExceptionReport;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.UI.Application.ExceptionReport
{
  /// <summary>
  /// Collects tracker credentials or the anonymous choice. Credentials are checked against the
  /// tracker about one second after the user stops typing.
  /// </summary>
  public class TrackerLoginForm : Form
  {
    /// <summary>
    /// Required, since the constructor rejects null. It is used for credential checks and for the
    /// sign-up link.
    /// </summary>
    private readonly IIssueTracker myIssueTracker;
    private readonly IconSet myIconSet;

    private readonly Timer myVerifyCredentialsTimer;
    private readonly TextBox myUserNameTextBox;
    private readonly TextBox myPasswordTextBox;
    private readonly object mySync;
    
    public LoginInformation LoginInformation
    {
      // Builds a new value from the controls on each read. The user name and password are reported
      // even when the anonymous option is selected.
      get
      {
        return new LoginInformation
        {
          UserName = myUserNameTextBox.Text,
          Password = myPasswordTextBox.Text,
          SubmitAnonymously = mySubmitAnonymouslyRadio.Checked
        };
      }
      set
      {
        // Anonymous takes precedence. Non-empty credentials select the account option, and
        // otherwise the radio selection is left as is. The text fields are filled in every case.
        if (value.SubmitAnonymously)
          mySubmitAnonymouslyRadio.Checked = true;
        else if (!value.IsEmpty)
          myUseAccountInformationRadio.Checked = true;
        
        // Assigning the text raises TextChanged, which runs FireCredentialsVerification, so
        // restoring non-empty credentials schedules a check.
        myUserNameTextBox.Text = value.UserName;
        myPasswordTextBox.Text = value.Password;
      }
    }

    public TrackerLoginForm([NotNull] IIssueTracker issueTracker, IconSet trackericons)
    {
      if (issueTracker == null)
        throw new ArgumentNullException("issueTracker");
      myIssueTracker = issueTracker;
      myIconSet = trackericons;

      // Guards the IsCanceled flags of the static Components list, which HideStatus sets and the
      // verifying tasks read.
      mySync = new object();

      // Creates the designer controls and wires the radio handler. It must run before the lines
      // below touch those controls.
      InitializeComponent();

      // Both boxes are built in code and placed inside padded back panels. The 2-pixel padding
      // lets a red panel background show as a frame around the box when a field is marked wrong.
      myUserNameTextBox = new TextBox { Dock = DockStyle.Fill };
      myPasswordTextBox = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
      mySubmitLabel.ForeColor = System.Drawing.Color.FromArgb(0, 33, 99);
      myUserNameBackPanel.Controls.Add(myUserNameTextBox);
      myPasswordBackPanel.Controls.Add(myPasswordTextBox);
      myUserNameTextBox.TextChanged += (sender, args) => FireCredentialsVerification();
      myPasswordTextBox.TextChanged += (sender, args) => FireCredentialsVerification();

      // Neither radio starts checked, so UpdateControls leaves both boxes disabled. HideStatus
      // does not use the timer, so it can run before the timer is created.
      UpdateControls();
      HideStatus();

      // A 1000 ms debounce interval. Elapsed is marshalled to the UI thread through the form.
      myVerifyCredentialsTimer = new Timer(1000);
      myVerifyCredentialsTimer.SynchronizingObject = this;
      myVerifyCredentialsTimer.Elapsed += (sender, args) => OnCredentialsVerificationTimerElapsed();
    }

    /// <summary>
    /// Cancels verifications still running so they drop their results once the form is closed.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
      HideStatus();
      base.OnClosed(e);
    }

    private void FireCredentialsVerification()
    {
      // Any edit cancels pending verifications and clears old marks, so a result for earlier text
      // is not shown.
      HideStatus();

      // With either field empty nothing is scheduled, but HideStatus above has already cleared the
      // old result.
      if (string.IsNullOrEmpty(myUserNameTextBox.Text) || string.IsNullOrEmpty(myPasswordTextBox.Text))
        return;

      // Stop then Start restarts the countdown. Keystrokes at 0 s, 0.5 s and 0.9 s give one
      // verification at about 1.9 s.
      myVerifyCredentialsTimer.Stop();
      myVerifyCredentialsTimer.Start();
    }

    private void OnCredentialsVerificationTimerElapsed()
    {
      // Stopping here makes each restart fire only once.
      myVerifyCredentialsTimer.Stop();
      // Checked again because the timer is also started when the account option is selected, with
      // possibly empty fields, and the anonymous option may have been chosen since.
      if (string.IsNullOrEmpty(myUserNameTextBox.Text) || string.IsNullOrEmpty(myPasswordTextBox.Text) || mySubmitAnonymouslyRadio.Checked)
        return;

      // The blocking tracker call runs off the UI thread. The component posts its results back to
      // the form.
      var userName = myUserNameTextBox.Text;
      // Both values are read here on the UI thread. The task works only with these captured
      // strings and reads no controls.
      var password = myPasswordTextBox.Text;
      ThreadManager.Instance.ExecuteTask(() =>
      {
        // No proxy is passed. The constructor registers the component in Components before Verify
        // starts, so a later HideStatus can reach it.
        var component = new CredentialsVerificationComponent(userName, password, this, myIssueTracker, null);
        component.Verify();
      }, System.Threading.ApartmentState.Unknown);
    }

    private void HideStatus()
    {
      // Marks every verification created so far as cancelled. Each one still finishes its call but
      // drops the result.
      lock (mySync)
        CredentialsVerificationComponent.Components.ForEach(c => c.IsCanceled = true);

      // Also resets the status icon and text and removes the red field frames.
      ClearUserNamePasswordStatus();
    }

    /// <summary>
    /// Shows a verification result in the status line. Name and password failures also outline the
    /// matching field in red. Unknown values throw.
    /// </summary>
    private void OnVerificationStatusChanged(CredentialsVerificationResult result)
    {
      switch (result)
      {
        case CredentialsVerificationResult.Ok:
          ShowVerificationSuccess();
          break;
        case CredentialsVerificationResult.UserNameProblem:
          ShowVerificationProblem("User name is not correct", myIconSet.Error, myUserNameBackPanel);
          break;
        case CredentialsVerificationResult.PasswordProblem:
          ShowVerificationProblem("Password is not correct", myIconSet.Error, myPasswordBackPanel);
          break;
        // The combined and general failures mark no field, only the status line.
        case CredentialsVerificationResult.UserNameOrPasswordProblem:
          ShowVerificationProblem("Either user name or password is not correct", myIconSet.Error);
          break;
        case CredentialsVerificationResult.OtherProblem:
          ShowVerificationProblem("Failed to verify credentials", myIconSet.Error);
          break;
        default:
          // This runs in the posted callback on the UI thread, so an unknown value throws there.
          throw new ArgumentException("Unsupported CredentialsVerificationResult");
      }
    }

    private void ShowVerificationSuccess()
    {
      // Clearing first removes a red frame left by an earlier failed check.
      ClearUserNamePasswordStatus();

      myStatusIcon.Image = myIconSet.Success.CurrentGdipBitmapNotSure();
      myStatusText.ForeColor = System.Drawing.Color.FromArgb(0x31, 0x31, 0x31);
      // The bold style set here is undone by ResetFont in ClearRunningStatus.
      myStatusText.Font = new System.Drawing.Font(System.Drawing.SystemFonts.MessageBoxFont, System.Drawing.FontStyle.Bold);
      myStatusText.Text = "Account information is correct";
    }

    /// <summary>
    /// The panel is optional. Without it only the status line changes.
    /// </summary>
    private void ShowVerificationProblem(string text, ThemedIconLoader icon, Panel highlight = null)
    {
      ClearUserNamePasswordStatus();

      if (highlight != null)
        highlight.BackColor = System.Drawing.Color.Red;

      myStatusIcon.Image = icon.CurrentGdipBitmapNotSure();
      myStatusText.ForeColor = System.Drawing.Color.Red;
      myStatusText.Font = new System.Drawing.Font(System.Drawing.SystemFonts.MessageBoxFont, System.Drawing.FontStyle.Bold);
      myStatusText.Text = text;
    }

    /// <summary>
    /// Used before every new status so that no icon, bold text or red frame carries over.
    /// </summary>
    private void ClearUserNamePasswordStatus()
    {
      ClearRunningStatus();

      myUserNameBackPanel.BackColor = this.BackColor;
      myPasswordBackPanel.BackColor = this.BackColor;
    }

    /// <summary>
    /// Sets only the icon and text, keeping the font and color left by the last clear.
    /// </summary>
    private void SetRunningStatus()
    {
      myStatusIcon.Image = myIconSet.Refresh.CurrentGdipBitmapNotSure();
      myStatusText.Text = "Verifying account information...";
    }

    private void ClearRunningStatus()
    {
      myStatusIcon.Image = null;
      myStatusText.Text = string.Empty;

      // ResetFont returns the label to its inherited font, dropping the bold style set for
      // results.
      myStatusText.ResetFont();
      myStatusText.ForeColor = this.ForeColor;
    }

    
    /// <summary>
    /// One verification attempt. It registers itself in Components on construction so that
    /// HideStatus can cancel it.
    /// </summary>
    private class CredentialsVerificationComponent
    {
      private readonly string myUserName;
      private readonly string myPassword;
      private readonly TrackerLoginForm myForm;
      private readonly IIssueTracker myTracker;
      private readonly System.Net.IWebProxy myProxy;
      /// <summary>
      /// Static, so one list serves all instances of the form. Entries are only ever added in this
      /// class.
      /// </summary>
      public static readonly List<CredentialsVerificationComponent> Components = new List<CredentialsVerificationComponent>();

      public CredentialsVerificationComponent(string userName, string password, TrackerLoginForm form, IIssueTracker tracker, System.Net.IWebProxy proxy)
      {
        myUserName = userName;
        myPassword = password;
        myForm = form;
        myTracker = tracker;
        myProxy = proxy;
        lock (form.mySync)
        {
          // Set under the form's lock together with the add, so HideStatus sees the entry and its
          // flag together.
          IsCanceled = false;
          Components.Add(this);
        }
      }

      /// <summary>
      /// Only Verify reads the flag. Code outside the class can only set it.
      /// </summary>
      public bool IsCanceled { private get; set; }

      public void Verify()
      {
        try
        {
          // Posted before the blocking call so the running status shows while the call is in
          // progress.
          myForm.BeginInvoke((MethodInvoker) (() => myForm.SetRunningStatus()));
          // A blocking call on the worker thread, always made with SubmitAnonymously false.
          CredentialsVerificationResult result = myTracker.VerifyCredentials(new LoginInformation {UserName = myUserName, Password = myPassword, SubmitAnonymously = false}, myProxy);
          // Checked after the call returns, under the same lock HideStatus uses, so edits made
          // during the call suppress this result.
          lock (myForm.mySync)
          {
            if (IsCanceled)
              return;
          }
          // The result is captured by the posted delegate and applied on the UI thread.
          myForm.BeginInvoke((MethodInvoker) (() => myForm.OnVerificationStatusChanged(result)));
        }
        catch (Exception ex)
        {
          // Failures of the call or of posting are logged without a message. The running status,
          // if already shown, stays.
          Logger.LogExceptionSilently(ex);
        }
      }
    }

    /// <summary>
    /// Wired in the designer. It fires both when this option is selected and when choosing the
    /// anonymous option clears it.
    /// </summary>
    private void myUseAccountInformationRadio_CheckedChanged(object sender, EventArgs e)
    {
      UpdateControls();

      // Selecting the account option schedules a verification. Leaving it cancels pending checks
      // and clears the marks.
      if (myUseAccountInformationRadio.Checked)
        myVerifyCredentialsTimer.Start();
      else
        HideStatus();
    }

    /// <summary>
    /// The fields are editable only in account mode.
    /// </summary>
    private void UpdateControls()
    {
      myUserNameTextBox.Enabled = myUseAccountInformationRadio.Checked;
      myPasswordTextBox.Enabled = myUseAccountInformationRadio.Checked;
    }

    private void mySignUpLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
      // Register returns a nullable value. A result goes through the LoginInformation setter, so
      // non-empty credentials select the account option, and setting the text can schedule a
      // check.
      LoginInformation? loginInformation = myIssueTracker.Register();
      // A null result leaves the form unchanged.
      if (loginInformation != null)
        LoginInformation = loginInformation.Value;
    }
    
    #region Windows Form Designer generated code

    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Disposes the designer container. Controls added to Controls are disposed by the base Form.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose(disposing);
    }

    private Label label6;
    private Label mySubmitLabel;
    private Button myCancelButton;
    private RadioButton myUseAccountInformationRadio;
    private RadioButton mySubmitAnonymouslyRadio;
    private Label label2;
    private Button myOkButton;
    private LinkLabel mySignUpLinkLabel;
    private Panel myUserNameBackPanel;
    private Panel myPasswordBackPanel;
    private PictureBox myStatusIcon;
    private Label myStatusText;

    #region Windows Form Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TrackerLoginForm));
      this.mySignUpLinkLabel = new System.Windows.Forms.LinkLabel();
      System.Windows.Forms.Label label5 = new System.Windows.Forms.Label();
      this.label6 = new System.Windows.Forms.Label();
      this.mySubmitLabel = new System.Windows.Forms.Label();
      this.myCancelButton = new System.Windows.Forms.Button();
      this.myUseAccountInformationRadio = new System.Windows.Forms.RadioButton();
      this.mySubmitAnonymouslyRadio = new System.Windows.Forms.RadioButton();
      this.label2 = new System.Windows.Forms.Label();
      this.myOkButton = new System.Windows.Forms.Button();
      this.myUserNameBackPanel = new System.Windows.Forms.Panel();
      this.myPasswordBackPanel = new System.Windows.Forms.Panel();
      this.myStatusIcon = new System.Windows.Forms.PictureBox();
      this.myStatusText = new System.Windows.Forms.Label();
      ((System.ComponentModel.ISupportInitialize)(this.myStatusIcon)).BeginInit();
      this.SuspendLayout();
      // 
      // label5
      // 
      label5.AutoSize = true;
      label5.Location = new System.Drawing.Point(28, 67);
      label5.Name = "label5";
      label5.Size = new System.Drawing.Size(61, 13);
      label5.TabIndex = 7;
      label5.Text = "&User name:";
      // 
      // label6
      // 
      this.label6.AutoSize = true;
      this.label6.Location = new System.Drawing.Point(28, 95);
      this.label6.Name = "label6";
      this.label6.Size = new System.Drawing.Size(56, 13);
      this.label6.TabIndex = 10;
      this.label6.Text = "&Password:";
      // 
      // mySubmitLabel
      // 
      this.mySubmitLabel.AutoSize = true;
      this.mySubmitLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
      this.mySubmitLabel.ForeColor = System.Drawing.SystemColors.ControlText;
      this.mySubmitLabel.Location = new System.Drawing.Point(8, 9);
      this.mySubmitLabel.Name = "mySubmitLabel";
      this.mySubmitLabel.Size = new System.Drawing.Size(444, 20);
      this.mySubmitLabel.TabIndex = 13;
      this.mySubmitLabel.Text = "To submit issues to our tracker you need to be authenticated. ";
      // 
      // myCancelButton
      // 
      this.myCancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.myCancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.myCancelButton.Location = new System.Drawing.Point(494, 219);
      this.myCancelButton.Name = "myCancelButton";
      this.myCancelButton.Size = new System.Drawing.Size(75, 23);
      this.myCancelButton.TabIndex = 14;
      this.myCancelButton.Text = "Cancel";
      this.myCancelButton.UseVisualStyleBackColor = true;
      // 
      // myUseAccountInformationRadio
      // 
      this.myUseAccountInformationRadio.AutoSize = true;
      this.myUseAccountInformationRadio.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
      this.myUseAccountInformationRadio.Location = new System.Drawing.Point(12, 38);
      this.myUseAccountInformationRadio.Name = "myUseAccountInformationRadio";
      this.myUseAccountInformationRadio.Size = new System.Drawing.Size(294, 17);
      this.myUseAccountInformationRadio.TabIndex = 17;
      this.myUseAccountInformationRadio.TabStop = true;
      this.myUseAccountInformationRadio.Text = "Use account &information below to submit issues";
      this.myUseAccountInformationRadio.UseVisualStyleBackColor = true;
      this.myUseAccountInformationRadio.CheckedChanged += new System.EventHandler(this.myUseAccountInformationRadio_CheckedChanged);
      // 
      // mySubmitAnonymouslyRadio
      // 
      this.mySubmitAnonymouslyRadio.AutoSize = true;
      this.mySubmitAnonymouslyRadio.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
      this.mySubmitAnonymouslyRadio.Location = new System.Drawing.Point(12, 146);
      this.mySubmitAnonymouslyRadio.Name = "mySubmitAnonymouslyRadio";
      this.mySubmitAnonymouslyRadio.Size = new System.Drawing.Size(292, 17);
      this.mySubmitAnonymouslyRadio.TabIndex = 18;
      this.mySubmitAnonymouslyRadio.TabStop = true;
      this.mySubmitAnonymouslyRadio.Text = "Submit issues anonymously (&Not recommended)";
      this.mySubmitAnonymouslyRadio.UseVisualStyleBackColor = true;
      // 
      // label2
      // 
      this.label2.Location = new System.Drawing.Point(31, 166);
      this.label2.Name = "label2";
      this.label2.Size = new System.Drawing.Size(499, 52);
      this.label2.TabIndex = 19;
      this.label2.Text = resources.GetString("label2.Text");
      // 
      // myOkButton
      // 
      this.myOkButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.myOkButton.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.myOkButton.Location = new System.Drawing.Point(413, 219);
      this.myOkButton.Name = "myOkButton";
      this.myOkButton.Size = new System.Drawing.Size(75, 23);
      this.myOkButton.TabIndex = 20;
      this.myOkButton.Text = "OK";
      this.myOkButton.UseVisualStyleBackColor = true;
      // 
      // mySignUpLinkLabel
      // 
      this.mySignUpLinkLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.mySignUpLinkLabel.AutoSize = true;
      this.mySignUpLinkLabel.Location = new System.Drawing.Point(28, 224);
      this.mySignUpLinkLabel.Name = "mySignUpLinkLabel";
      this.mySignUpLinkLabel.Size = new System.Drawing.Size(43, 13);
      this.mySignUpLinkLabel.TabIndex = 21;
      this.mySignUpLinkLabel.TabStop = true;
      this.mySignUpLinkLabel.Text = "Sign up";
      this.mySignUpLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.mySignUpLinkLabel_LinkClicked);
      // 
      // myUserNameBackPanel
      // 
      this.myUserNameBackPanel.Location = new System.Drawing.Point(98, 63);
      this.myUserNameBackPanel.Name = "myUserNameBackPanel";
      this.myUserNameBackPanel.Padding = new System.Windows.Forms.Padding(2);
      this.myUserNameBackPanel.Size = new System.Drawing.Size(432, 24);
      this.myUserNameBackPanel.TabIndex = 22;
      // 
      // myPasswordBackPanel
      // 
      this.myPasswordBackPanel.Location = new System.Drawing.Point(98, 91);
      this.myPasswordBackPanel.Name = "myPasswordBackPanel";
      this.myPasswordBackPanel.Padding = new System.Windows.Forms.Padding(2);
      this.myPasswordBackPanel.Size = new System.Drawing.Size(432, 24);
      this.myPasswordBackPanel.TabIndex = 23;
      // 
      // myStatusIcon
      // 
      this.myStatusIcon.Location = new System.Drawing.Point(98, 121);
      this.myStatusIcon.Name = "myStatusIcon";
      this.myStatusIcon.Size = new System.Drawing.Size(16, 16);
      this.myStatusIcon.TabIndex = 26;
      this.myStatusIcon.TabStop = false;
      // 
      // myStatusText
      // 
      this.myStatusText.AutoSize = true;
      this.myStatusText.Location = new System.Drawing.Point(122, 122);
      this.myStatusText.Name = "myStatusText";
      this.myStatusText.Size = new System.Drawing.Size(0, 13);
      this.myStatusText.TabIndex = 27;
      // 
      // TrackerLoginForm
      // 
      this.AcceptButton = this.myOkButton;
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.CancelButton = this.myCancelButton;
      this.ClientSize = new System.Drawing.Size(581, 254);
      this.ControlBox = false;
      this.Controls.Add(this.myStatusText);
      this.Controls.Add(this.myStatusIcon);
      this.Controls.Add(this.myPasswordBackPanel);
      this.Controls.Add(this.myUserNameBackPanel);
      this.Controls.Add(this.mySignUpLinkLabel);
      this.Controls.Add(this.myOkButton);
      this.Controls.Add(this.label2);
      this.Controls.Add(this.mySubmitAnonymouslyRadio);
      this.Controls.Add(this.myUseAccountInformationRadio);
      this.Controls.Add(this.myCancelButton);
      this.Controls.Add(this.mySubmitLabel);
      this.Controls.Add(this.label6);
      this.Controls.Add(label5);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "TrackerLoginForm";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "Login To Issue Tracker";
      ((System.ComponentModel.ISupportInitialize)(this.myStatusIcon)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();

    }
    #endregion
    #endregion

    /// <summary>
    /// Icons for the status line: Success and Error for results, Refresh while verifying.
    /// </summary>
    public class IconSet
    {
      /// <summary>
      /// Each icon is turned into a bitmap with CurrentGdipBitmapNotSure whenever the status line
      /// changes.
      /// </summary>
      public readonly ThemedIconLoader Success;
      public readonly ThemedIconLoader Error;
      public readonly ThemedIconLoader Refresh;

      public IconSet(ThemedIconLoader success, ThemedIconLoader error, ThemedIconLoader refresh)
      {
        Success = success;
        Error = error;
        Refresh = refresh;
      }
    }
  }
}
