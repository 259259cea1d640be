/*
 * Runs an exception submission on a background thread while a modal dialog shows a marquee
 * progress bar and a Cancel button. ShowDialog creates the worker, but it is started from the
 * Shown handler, so the form already has a window handle when the worker posts back through
 * BeginInvoke. Progress events from the submitter are marshalled to the UI thread and written into
 * the title bar. The worker stores either the result or the exception, sets DialogResult to OK or
 * Abort and posts Close. Cancel aborts and joins the worker. Callers read Result and Exception
 * after ShowDialog returns.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using JetBrains.Application.ExceptionReport;

namespace JetBrains.UI.Application.ExceptionReport
{
  public class SubmitterProgressWindow : Form
  {
    private readonly IExceptionSubmitter mySubmitter;
    private readonly SubmitterParams myParams;
    private Thread myThread;
    /// <summary>
    /// Written by the worker thread; stays null after a cancel or a failed submission.
    /// </summary>
    private SubmissionResult myResult;
    /// <summary>
    /// Set only when submission throws something other than a thread abort.
    /// </summary>
    private Exception myException;
    private delegate void OnProgressDelegate(object sender, SubmitProgressEventArgs e);
    private delegate void VoidDelegate();

    public Exception Exception
    {
      get { return myException; }
    }


    public SubmissionResult Result
    {
      get { return myResult; }
    }

    public SubmitterProgressWindow(IExceptionSubmitter submitter, SubmitterParams @params)
    {
      InitializeComponent();
      myBtnCancel.Click += OnCancelClick;
      myParams = @params;
      mySubmitter = submitter;

      // Progress may be raised on the worker thread, which is why OnProgress checks
      // InvokeRequired.
      mySubmitter.SubmitProgress += OnProgress;
    }

    public DialogResult ShowDialog(IWin32Window owner)
    {
      // The thread starts once the dialog has been shown. As a background thread it does not keep
      // the process alive.
      myThread = new Thread(() => JetBrains.Util.Logger.Catch(Submit)) { IsBackground = true, Name = "SubmitterProgressWindow.Submit" };
      Shown += OnShownStartSubmit;


      return base.ShowDialog(owner);
    }

    private void OnShownStartSubmit(object sender, EventArgs e)
    {
      // Detaching keeps a later Shown from calling Start again on an already started thread, which
      // would throw.
      Shown -= OnShownStartSubmit;
      myThread.Start();
    }

    private void Submit()
    {
      try
      {
        myResult = mySubmitter.SubmitException(myParams.Exception, myParams.Description,
                                               myParams.UserName, myParams.Password,
                                               myParams.BuildNumber, myParams.proxy, myParams.PreviousExceptionText);
        DialogResult = DialogResult.OK;
        // Close is posted to the UI thread instead of being called here, because this runs on the
        // worker thread.
        this.BeginInvoke(new VoidDelegate(Close));
      }
      catch (ThreadAbortException)
      {
        myResult = null;
        // Without ResetAbort the abort would be rethrown at the end of this catch; with it the
        // worker ends quietly while OnCancelClick waits in Join.
        Thread.ResetAbort();
      }
      catch (Exception ex)
      {
        myException = ex;
        DialogResult = DialogResult.Abort;
        this.BeginInvoke(new VoidDelegate(Close));
      }
    }

    private void OnProgress(object sender, SubmitProgressEventArgs e)
    {
      // When raised on the worker, the call re-posts itself with the same arguments, and that
      // second call runs on the UI thread and sets the title.
      if (this.InvokeRequired)
      {
        this.BeginInvoke(new OnProgressDelegate(OnProgress), new object[] { sender, e });
        return;
      }

      Text = "Submit progress - " + e.Message;
    }

    

    private void OnCancelClick(object sender, System.EventArgs e)
    {
      myThread.Abort();

      // Join makes the worker finish before the dialog closes with Cancel.
      myThread.Join();

      DialogResult = DialogResult.Cancel;
    }

    /// <summary> 
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary> 
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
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

    private ProgressBar myProgressBar;
    private Button myBtnCancel;

    #region Windows Form Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      myProgressBar = new System.Windows.Forms.ProgressBar();
      myBtnCancel = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // myProgressBar
      // 
      myProgressBar.Location = new System.Drawing.Point(12, 12);
      myProgressBar.Name = "myProgressBar";
      myProgressBar.Size = new System.Drawing.Size(328, 23);
      myProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
      myProgressBar.TabIndex = 0;
      // 
      // myBtnCancel
      // 
      myBtnCancel.Location = new System.Drawing.Point(346, 12);
      myBtnCancel.Name = "myBtnCancel";
      myBtnCancel.Size = new System.Drawing.Size(75, 23);
      myBtnCancel.TabIndex = 1;
      myBtnCancel.Text = "Cancel";
      myBtnCancel.UseVisualStyleBackColor = true;
      // 
      // ProgressWindow
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(433, 49);
      this.ControlBox = false;
      this.Controls.Add(this.myBtnCancel);
      this.Controls.Add(this.myProgressBar);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "ProgressWindow";
      this.Text = "ProgressWindow";
      this.StartPosition = FormStartPosition.CenterParent;
      this.ResumeLayout(false);
    }
    #endregion
  }
}
