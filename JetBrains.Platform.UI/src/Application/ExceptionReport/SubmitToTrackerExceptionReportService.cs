/*
 * Shows a modal form for submitting a reported exception to the application's issue tracker.
 * Notify and RequireAction both queue that prompt on a reentrancy guard, while Log does nothing.
 * When a threading service is given, the prompt is dispatched through it. Each form gets its own
 * lifetime, during which the shared login property is bound both ways to the form's login
 * property, so a login entered in one form carries over to the next. Once a form asks to stop,
 * later exceptions are dropped without a prompt.
 */
using System;
using System.Windows.Forms;
using JetBrains.Application;
using JetBrains.Application.Communication;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.PopupMenu;
using JetBrains.Util;
using JetBrains.UI.Application;
using JetBrains.UI.ExceptionReport;
using JetBrains.UI.Application.ExceptionReport;

namespace JetBrains.Application.ExceptionReport
{
  public class SubmitToTrackerExceptionReportService : IExceptionReportService
  {
    [NotNull]
    private readonly IApplicationDescriptor myApplicationDescriptor;
    [CanBeNull]
    private readonly IThreading myInvocator;
    [CanBeNull]
    private readonly ReentrancyGuard myGuard;
    [CanBeNull]
    private readonly WebProxySettingsReader myProxySettings;
    [CanBeNull]
    private readonly IWin32Window myParentWindow;
    /// <summary>
    /// Set after a form closes with StopShowingExceptions and checked before each later prompt;
    /// nothing here clears it.
    /// </summary>
    private bool myStopShowingExceptions;
    private readonly OpensUri myOpensUri;
    [CanBeNull]
    private readonly JetPopupMenus myJetPopupMenus;
    private readonly ExceptionReportingIconSet myExceptionReportingIconSet;
    /// <summary>
    /// Shared by all forms this service shows; each form is bound to it only for that form's
    /// lifetime.
    /// </summary>
    public readonly IProperty<LoginInformation> LoginInformation = new Property<LoginInformation>("LoginInformation", default(LoginInformation));


    public SubmitToTrackerExceptionReportService([NotNull] IApplicationDescriptor applicationDescriptor, [CanBeNull] IThreading invocator,
                                                 [CanBeNull] ReentrancyGuard guard, [CanBeNull] IWin32Window parentwin, [NotNull] OpensUri opensUri,
                                                 [CanBeNull]WebProxySettingsReader proxySettings, [CanBeNull]JetPopupMenus jetPopupMenus,
                                                 [NotNull]ExceptionReportingIconSet exceptionReportingIconSet)
    {
      if (applicationDescriptor == null) throw new ArgumentNullException("applicationDescriptor");
      myApplicationDescriptor = applicationDescriptor;
      myInvocator = invocator;
      myGuard = guard;
      myParentWindow = parentwin;
      myOpensUri = opensUri;
      myProxySettings = proxySettings;
      myJetPopupMenus = jetPopupMenus;
      myExceptionReportingIconSet = exceptionReportingIconSet;
    }

    public virtual void Log(ExceptionData exception)
    {
    }

    public virtual void Notify(ExceptionData exception)
    {
      RequireAction(exception);
    }

    /// <summary>
    /// Uses the injected guard, or ReentrancyGuard.Current when none was given; the prompt runs
    /// when the guard processes its queue.
    /// </summary>
    public virtual void RequireAction(ExceptionData exception)
    {
      (myGuard ?? ReentrancyGuard.Current).Queue("RequireAction", () => SubmitExceptionWithPromptInternal(exception));
    }

    private void SubmitExceptionWithPromptInternal(ExceptionData exception)
    {
      if (myStopShowingExceptions) return;
      try
      {
        // Without a threading service, the form is shown on whatever thread runs the queued
        // action.
        if (myInvocator != null)
          myInvocator.Dispatcher.Invoke("ShowExceptionSubmitForm", () =>
            Lifetimes.Using(lifetimeSubmitForm =>
              ShowForm(exception, lifetimeSubmitForm)));
        else
          Lifetimes.Using(lifetimeSubmitForm =>
            ShowForm(exception, lifetimeSubmitForm));
      }
      catch (Exception ex)
      {
        // Any failure while showing the form is logged and swallowed, so it does not propagate out
        // of the queued action.
        Logger.LogException(ex);
      }
    }

    private void ShowForm(ExceptionData exception, Lifetime lifetimeSubmitForm)
    {
      var form = new ExceptionSubmitForm(lifetimeSubmitForm, exception, myOpensUri, myProxySettings, myJetPopupMenus, myExceptionReportingIconSet)
          {
            IssueTrackerProperty = {Value = myApplicationDescriptor.IssueTracker}
          };
      // The binding ends once ShowDialog returns and Lifetimes.Using terminates the form's
      // lifetime.
      PropertyBinding.CreateBidirectional(lifetimeSubmitForm, LoginInformation, form.LoginInformationProperty);
      // Blocks until the form closes; myParentWindow may be null.
      form.ShowDialog(myParentWindow);
      if (form.StopShowingExceptions)
        myStopShowingExceptions = true;
    }
  }
}
