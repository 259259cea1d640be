/*
 * Shows an unhandled exception's message and details in a dialog, collects a description and
 * tracker login, and submits the report through the issue tracker. The constructor builds the
 * layout and binds shared properties: the description text box, the login control and the tracker
 * all feed properties that SubmitException reads. Submit asks for a login if none is set, runs the
 * submission on an executor from GetExecutor, then refreshes the submit-info control and locks the
 * inputs on success. The task manager's current executor drives which controls are enabled.
 * Closing cancels a running task, and Dispose tears down every binding held in myDisposables. A
 * shell component also marks the application's issue tracker as internal according to the product
 * configuration.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Env;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.ExceptionReport;
using Exception = System.Exception;
using JetBrains.Util.Special;
using JetBrains.Application.Settings;
using JetBrains.UI.PopupMenu;
using JetBrains.UI.Services;
using JetBrains.Util;
using JetBrains.ActionManagement;
using JetBrains.Application.Communication;
using JetBrains.DataFlow;
using JetBrains.UI.Application.Progress;
using JetBrains.Application.Progress;
using JetBrains.UI.ExceptionReport;
using TextBox = System.Windows.Forms.TextBox;

namespace JetBrains.UI.Application.ExceptionReport
{
  /// <summary>
  /// A modal-style dialog whose result and StopShowingExceptions flag tell the caller how the user
  /// left it.
  /// </summary>
  public class ExceptionSubmitForm : Form
  {
    /// <summary>
    /// This lifetime is defined under the eternal lifetime, not under lifetimeSubmitForm, so it
    /// ends only when Dispose terminates it; it owns the bindings and the task manager.
    /// </summary>
    readonly ObsoleteLifetimeAndDefinitionAtTheSameTime myDisposables;
    AuxiliaryTaskExecutor.Manager myTaskManager;
    public ExceptionData Exception { get; private set; }
    public string SampleErrorReport { get; set; }
    /// <summary>
    /// Starts true; only the Mute and close buttons clear it, so a dialog closed any other way
    /// leaves it true.
    /// </summary>
    public bool StopShowingExceptions { get; private set; }

    public readonly IProperty<LoginInformation> LoginInformationProperty = new Property<LoginInformation>("LoginInformation");
    public readonly IProperty<IIssueTracker> IssueTrackerProperty = new Property<IIssueTracker>("IssueTracker");
    /// <summary>
    /// Fed one-way from the description text box and read only when submitting.
    /// </summary>
    readonly IProperty<string> DescriptionProperty = new Property<string>("Description");
    SubmitInfoControl mySubmitInfoControl;
    /// <summary>
    /// Stays null when no proxy settings reader is given or reading them throws.
    /// </summary>
    readonly IWebProxy myWebProxy;


    public ExceptionSubmitForm(
      [NotNull] Lifetime lifetimeSubmitForm,
      [NotNull] ExceptionData exceptionData,
      [NotNull] OpensUri opensUri,
      WebProxySettingsReader proxySettings,
      [CanBeNull] JetPopupMenus jetPopupMenus,
      [NotNull] ExceptionReportingIconSet exceptionReportingIconSet)
    {
      myDisposables = (ObsoleteLifetimeAndDefinitionAtTheSameTime)Lifetimes.Define(EternalLifetime.Instance, "ExceptionSubmitForm").EnsureEverTerminated_FreeThreaded("ExceptionSubmitForm");
      // Any failure while reading proxy settings is swallowed, and submission then proceeds
      // without a proxy.
      try
      {
        if (proxySettings!=null)
          myWebProxy = proxySettings.GetProxySettings(ContextRange.ApplicationWide);
      } 
      catch
      {}

      if (lifetimeSubmitForm == null)
        throw new ArgumentNullException("lifetimeSubmitForm");

      if (exceptionData == null)
        throw new ArgumentNullException("exceptionData");

      Exception = exceptionData;
      StopShowingExceptions = true;
      // Registers the form with the caller's lifetime, unlike the internal bindings, which live in
      // myDisposables.
      lifetimeSubmitForm.Add(this);

      Text = "Submit Exception";
      UiUtil.InitializeForm(this);
      
      AutoSize = true;
      Controls.Add(new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true }.With(panel =>
      {
        // The outer table has two rows: row 0 takes all remaining height for the report content,
        // and row 1 auto-sizes to the button strip.
        panel.RowStyles.Add(new RowStyle
        {
          SizeType = SizeType.Percent,
          Height = 100
        });

        panel.RowStyles.Add(new RowStyle
        {
          SizeType = SizeType.AutoSize
        });

        var topPanel = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        panel.Controls.Add(topPanel, 0, 0);
        topPanel.RowStyles.Add(new RowStyle { SizeType = SizeType.AutoSize });
        topPanel.RowStyles.Add(new RowStyle { SizeType = SizeType.AutoSize });
        topPanel.RowStyles.Add(new RowStyle { SizeType = SizeType.AutoSize });
        topPanel.RowStyles.Add(new RowStyle { SizeType = SizeType.AutoSize });
        topPanel.RowStyles.Add(new RowStyle { SizeType = SizeType.AutoSize });

        topPanel.Controls.Add(new Label { AutoSize = true, Dock = DockStyle.Fill }.With(label =>
          {
            label.Text = "An unhandled exception has occured. Please report it along with description of your recent actions.";
          }), 0, 0);

        // Fixed 600x50 with ellipsis so a long exception message cannot grow the dialog.
        topPanel.Controls.Add(new Label { Margin = new Padding(0, 5, 0, 5), AutoSize = false, Dock = DockStyle.Fill, AutoEllipsis = true, Width = 600, Height = 50 }.With(label =>
        {
          label.Text = exceptionData.Message;
        }), 0, 1);

        topPanel.Controls.Add(new ExceptionInfoControl(lifetimeSubmitForm) { AutoSize = true, Dock = DockStyle.Fill, ExceptionProperty = { Value = Exception }, TabStop = false }, 0, 2);

        var example = string.IsNullOrEmpty(SampleErrorReport) ? "" : " (example: " + SampleErrorReport + ")";
        topPanel.Controls.Add(new Label { AutoSize = true, Dock = DockStyle.Fill, Text = "Please describe your recent actions" + example + ":" }, 0, 3);

        topPanel.Controls.Add(new TextBox { Height = 200, Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true }.With(descriptionTextBox =>
        {
          // One-way flow: typing updates DescriptionProperty, but setting the property does not
          // change the text box.
          WinFormsProperty.Create(descriptionTextBox, _ => _.Text, true).FlowInto(DescriptionProperty);
        }), 0, 4);

        topPanel.Controls.Add(new LoginControl(this, exceptionReportingIconSet.GetTrackerLoginFormIconSet()) { AutoSize = true, Dock = DockStyle.Fill }.With(loginControl =>
        {
          // Login is bound both ways so a login entered in the pop-up form at submit time also
          // shows in the login control; the tracker flows only into the control.
          myDisposables.Add(PropertyBinding.CreateBidirectional(LoginInformationProperty, loginControl.LoginInformationProperty));
          myDisposables.Add(IssueTrackerProperty.FlowInto(loginControl.IssueTrackerProperty));
        }), 0, 5);

        var bottomPanel = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        panel.Controls.Add(bottomPanel, 0, 1);

        {
          bottomPanel.ColumnStyles.Add(new ColumnStyle { SizeType = SizeType.Percent, Width = 100 });
          bottomPanel.ColumnStyles.Add(new ColumnStyle { SizeType = SizeType.AutoSize });
          bottomPanel.ColumnStyles.Add(new ColumnStyle { SizeType = SizeType.AutoSize });
          bottomPanel.ColumnStyles.Add(new ColumnStyle { SizeType = SizeType.AutoSize });

          var submitButton = new Button { Text = "&Submit" };
          {
            AcceptButton = submitButton;
            submitButton.Click += delegate
            {
              try
              {
                // With no login yet, a separate login form is shown; cancelling it or leaving it
                // empty aborts the click without submitting.
                if (LoginInformationProperty.Value.IsEmpty)
                {
                  using (var form = new TrackerLoginForm(IssueTrackerProperty.Value, exceptionReportingIconSet.GetTrackerLoginFormIconSet()) { LoginInformation = LoginInformationProperty.Value })
                  {
                    if (form.ShowDialog(this) != DialogResult.OK || form.LoginInformation.IsEmpty)
                      return;

                    LoginInformationProperty.Value = form.LoginInformation;
                  }
                }

                SubmitException();

                // Clearing to null before assigning the new one-element array makes subscribers
                // see a change on every click, even on a repeated submission of the same
                // exception.
                mySubmitInfoControl.ExceptionDataProperty.Value = null;
                mySubmitInfoControl.ExceptionDataProperty.Value = new[] { Exception };
                mySubmitInfoControl.Visible = true;

                // AFTER SubmitException call, cause we need to know the SubmissionStatus
                topPanel.Enabled = submitButton.Enabled = Exception.ServerActionProperty.Value == null || Exception.ServerActionProperty.Value.Status != ExceptionSubmissionStatus.Success;
              }
              catch(Exception ex)
              {
                // Any failure is logged and the form stays open, so the user can retry.
                Logger.LogException(ex);
              }
            };
          }

          // DialogResult OK makes this button close the dialog after its click handler runs.
          var muteButton = new Button { Text = "&Mute", DialogResult = DialogResult.OK };
          muteButton.Click += delegate {
                                try
                                {
                                  exceptionData.StatusProperty.Value = ExceptionDataStatus.Muted;
                                }
                                catch(Exception ex)
                                {
                                  Logger.LogException(ex);
                                }
                                // Cleared even when setting the Muted status threw.
                                StopShowingExceptions = false;
                              };

          bottomPanel.Controls.Add(submitButton, 1, 0);
          bottomPanel.Controls.Add(muteButton, 2, 0);

          var closeButton = new Button { Text = "D&o Not Submit", AutoSize = true, DialogResult = DialogResult.Cancel };
          {
            // custom way to bind text to close button
            Exception.ServerActionProperty.Change.Advise_NoAcknowledgement(lifetimeSubmitForm, args =>
            {
              // ReSharper disable once SuspiciousTypeConversion.Global
              if (args.New == null)
                return;

              // The server action can change on the submission task's thread, so the caption
              // change is marshalled to the button's UI thread.
              closeButton.Invoke(new System.Action(() =>
              {
                closeButton.Text = "Cl&ose";
                return;
              }));
            });
            
          }
          bottomPanel.Controls.Add(closeButton, 3, 0);

          CancelButton = closeButton;
          // Cancel both closes the dialog and clears StopShowingExceptions; OnClosing then cancels
          // any running submission.
          closeButton.Click += delegate {
                                 DialogResult = DialogResult.Cancel;
                                 StopShowingExceptions = false;
                               };

          var taskProgressControl = new TaskProgressControl { Dock = DockStyle.Fill };

          // Registered in myDisposables so Dispose also disposes the manager and its link to the
          // progress control.
          myDisposables.Add(myTaskManager = new AuxiliaryTaskExecutor.Manager(taskProgressControl));
          bottomPanel.Controls.Add(taskProgressControl, 0, 0);

          mySubmitInfoControl = new SubmitInfoControl(opensUri, jetPopupMenus) { AutoSize = true, Dock = DockStyle.Fill, Visible = false };
          bottomPanel.Controls.Add(mySubmitInfoControl, 0, 0);

          // While an executor is current, the whole content panel, Mute and Submit are disabled
          // and the progress control is shown; when it becomes null, the reverse holds.
          myTaskManager.CurrentExecutorProperty.FlowInto(WinFormsProperty.Create(panel, _ => _.Enabled, false), executor => executor == null);
          myTaskManager.CurrentExecutorProperty.FlowInto(WinFormsProperty.Create(muteButton, _ => _.Enabled, false), executor => executor == null);
          myTaskManager.CurrentExecutorProperty.FlowInto(WinFormsProperty.Create(submitButton, _ => _.Enabled, false), executor => executor == null);
          myTaskManager.CurrentExecutorProperty.FlowInto(WinFormsProperty.Create(taskProgressControl, _ => _.Visible, false), executor => executor != null);
        }
      }));
    }

    /// <summary>
    /// Runs a cancellable "Submitting" task that hands the exception, login, description, proxy and
    /// this form as owner to the current tracker. The exception is marked Submited only when the
    /// server action reports Success. The executor is disposed afterwards if it implements
    /// IDisposable.
    /// </summary>
    void SubmitException()
    {
      var executor = GetExecutor();
      using(executor as IDisposable)
        executor.ExecuteTask("Submitting", TaskCancelable.Yes, indicator =>
        {
          indicator.TaskName = "Submitting";
          IssueTrackerProperty.Value.SubmitException(Exception, LoginInformationProperty.Value, DescriptionProperty.Value, myWebProxy, this, indicator);

          if (Exception.ServerActionProperty.Value != null && Exception.ServerActionProperty.Value.Status == ExceptionSubmissionStatus.Success)
            Exception.StatusProperty.Value = ExceptionDataStatus.Submited;
        });
    }

    /// <summary>
    /// Without a platform instance it falls back to the simple executor. Otherwise it creates a
    /// primary-thread executor from the manager built around the progress control, which drives the
    /// enabled and visible bindings set up in the constructor.
    /// </summary>
    ITaskExecutor GetExecutor()
    {
      if (!PlatformObsoleteStatics.HasInstance)
      {
        // FOR TESTING STANALONE COMPONENTS !!!
        return SimpleTaskExecutor.Instance;
      }
      return myTaskManager.CreateExecutor(TaskThreadAffinity.Primary, this);
    }

    /// <summary>
    /// Cancels only a submission still in progress; the close itself is not vetoed.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
      var executor = myTaskManager.CurrentExecutorProperty.Value;
      if(executor!=null)
        executor.Cancel();
    }

    /// <summary>
    /// The internal lifetime is terminated after the base disposal, whatever the disposing flag is.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
      myDisposables.Terminate();
    }
  }

  /// <summary>
  /// Sets the tracker's IsInternal flag once, when the component is constructed, from the product
  /// configuration's internal mode; an application without an issue tracker is left untouched.
  /// </summary>
  [ShellComponent]
  public class IsInternalDetectionComponent
  {
    public IsInternalDetectionComponent(IApplicationDescriptor applicationDescriptor, ProductConfigurations productConfigurations)
    {
      var issueTracker = applicationDescriptor.IssueTracker;
      if (issueTracker != null)
        issueTracker.IsInternal = productConfigurations.IsInternalMode();
    }
  }
}
