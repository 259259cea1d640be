/*
 * Collects exceptions reported by the application, shows them through a status-bar indicator, a
 * popup notifier and a browser form, and sends them to the product's issue tracker. The
 * constructor keeps settings-store values and the public properties in step. When a main window
 * exists, exceptions are shown to the user and the product has an issue tracker, it also builds
 * the nested report service, an ExceptionReporting pipeline and the status-bar indicator. The
 * nested service's Notify sends exceptions to RegisterException on the dispatcher while IsUiActive
 * is true. Both the manual SubmitExceptions path and the automatic one-minute check go through
 * SubmitExceptionsInternal, which updates statuses, submits on a background task and calls back on
 * the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Communication;
using JetBrains.Application.Components;
using JetBrains.Application.DataContext;
using JetBrains.Application.ExceptionReport;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.Progress;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.UI.Application.Progress;
using JetBrains.UI.CommonControls;
using JetBrains.UI.Icons;
using JetBrains.UI.PopupMenu;
using JetBrains.UI.PopupWindowManager;
using JetBrains.UI.StatusBar;
using JetBrains.Util;
using JetBrains.Util.Special;
using JetBrains.UI;
using JetBrains.Threading;

using JetBrains.Application.Env.Components;
using JetBrains.UI.ExceptionReport;



namespace JetBrains.UI.Application.ExceptionReport
{
  /// <summary>
  /// When no main window is injected, the constructor returns right after storing its dependencies.
  /// That leaves the exception manager and status indicator null, IsUiActive false, and sets up no
  /// settings mirroring or recurring submission check.
  /// </summary>
  [ShellComponent(ProgramConfigurations.VS_ADDIN | ProgramConfigurations.TEST)]
  public class SubmitToTrackerExceptionReportServiceComponent
  {
    /// <summary>
    /// Report service handed to ExceptionReporting; while the owner's UI is active it routes
    /// exceptions to the owner's UI path instead of the base notification.
    /// </summary>
    private sealed class ShellSubmitToTrackerExceptionReportService : SubmitToTrackerExceptionReportService
    {
      [NotNull] private readonly SubmitToTrackerExceptionReportServiceComponent myOwner;
      [NotNull] private readonly IThreading myInvocator;

      public ShellSubmitToTrackerExceptionReportService([NotNull] SubmitToTrackerExceptionReportServiceComponent owner, [NotNull] IApplicationDescriptor applicationDescriptor,[NotNull] IThreading invocator, IWin32Window mainwin, [NotNull] OpensUri opensUri, [NotNull] WebProxySettingsReader proxySettings, [CanBeNull] JetPopupMenus jetPopupMenus, ExceptionReportingIconSet exceptionReportingIconSet)
        : base(applicationDescriptor, invocator, invocator.ReentrancyGuard, mainwin, opensUri, proxySettings, jetPopupMenus, exceptionReportingIconSet)
      {
        myOwner = owner;
        if (owner == null) throw new ArgumentNullException("owner");
        myInvocator = invocator;
      }

      /// <summary>
      /// IsUiActive is checked here and again inside the queued action, because the owner's
      /// lifetime can end between scheduling and running; in that case the exception still reaches
      /// base.Notify. The action goes through the dispatcher and then the reentrancy guard, so
      /// RegisterException runs on the dispatcher thread, which its access assertion requires.
      /// </summary>
      public override void Notify(ExceptionData exception)
      {
        if (myOwner.IsUiActive)
        {
          myInvocator.Dispatcher.BeginInvoke("RegisterException", () => ReentrancyGuard.Current.ExecuteOrQueue("RegisterException", () => { if (myOwner.IsUiActive) myOwner.RegisterException(exception); else base.Notify(exception); }));
        }
        else
        {
          base.Notify(exception);
        }
      }
    }

    /// <summary>
    /// Fired by RegisterException once for each exception it registers.
    /// </summary>
    [NotNull] private readonly ISignal<ExceptionData> myExceptionSignal = new Signal<ExceptionData>("Exception");
    [NotNull] private readonly Lifetime myLifetime;
    /// <summary>
    /// Fired after each submission batch with only the items whose server action reports Success.
    /// </summary>
    [NotNull] private readonly ISignal<IEnumerable<ExceptionData>> myExceptionsSubmittedSignal = new Signal<IEnumerable<ExceptionData>>("ExceptionsSubmitted");
    [NotNull] private readonly IApplicationDescriptor myProduct;
    [NotNull] private readonly IMainWindow myMainWindow;
    [NotNull] private readonly IThreading myInvocator;
    [NotNull] private readonly IIsApplicationActiveState myIsApplicationActiveState;
    [NotNull] private readonly OpensUri myOpensUri;
    [CanBeNull] private readonly WindowsMessageHookManager myWindowsMessageHookManager;
    [CanBeNull] private readonly PopupWindowManager.PopupWindowManager myPopupWindowManager;
    /// <summary>
    /// Stays null unless the reporting branch in the constructor runs, so ExceptionCount then
    /// reports 0.
    /// </summary>
    [CanBeNull] private readonly ExceptionManager myExceptionManager;
    /// <summary>
    /// Assigned only in the same branch as myExceptionManager; the recurring check tests it for
    /// null before use.
    /// </summary>
    private readonly ExceptionStatusBarIndicator myStatusBarIndicator;
    private readonly ExceptionReportingIconSet myExceptionReportingIconSet;
    [NotNull] private readonly IThemedIconManager myIconman;
    [NotNull] private readonly IStatusBar myStatusBar;
    [NotNull] private readonly WebProxySettingsReader myProxySettings;
    private readonly Clipboard myClipboard;

    /// <summary>
    /// Ensures only the first RegisterException call creates a notifier popup for the new
    /// exceptions; later calls only blink the indicator.
    /// </summary>
    private bool myNotifierWindowCreated;

    /// <summary>
    /// Starts with an empty user name and password and is mirrored to and from the settings store;
    /// its Password holds the string produced by EncryptionUtil.GetEncryptedString from the stored
    /// setting.
    /// </summary>
    [NotNull]
    public readonly IProperty<LoginInformation> LoginInformationProperty = new Property<LoginInformation>("LoginInformation", new LoginInformation { UserName = "", Password = "" });

    [NotNull]
    public readonly IProperty<bool> ShowBrowserFormAfterSubmission = new Property<bool>("ShowBrowserFormAfterSubmission", false);

    /// <summary>
    /// When true, the recurring one-minute check submits pending exceptions without the browser
    /// form.
    /// </summary>
    [NotNull]
    public readonly IProperty<bool> SubmitAutomatically = new Property<bool>("SubmitAutomatically", false);

    /// <summary>
    /// Mirrors the PersistExceptions setting and is handed to ProductExceptionStorageLocator.
    /// </summary>
    [NotNull]
    public readonly IProperty<bool> StoreExceptions = new Property<bool>("StoreExceptions", true);

    /// <summary>
    /// Handed to ExceptionReporting. Like SubmitAutomatically and StoreExceptions, it only follows
    /// the store, because the constructor writes no changes back for it.
    /// </summary>
    [NotNull]
    public readonly IProperty<bool> WatchExceptionStorage = new Property<bool>("WatchExceptionStorage", true);

    /// <summary>
    /// True only while the component lifetime is alive, through the bracket set in the constructor;
    /// stays false when there is no main window.
    /// </summary>
    public bool IsUiActive { get; private set; }

    [NotNull]
    public ISignal<ExceptionData> ExceptionSignal
    {
      get { return myExceptionSignal; }
    }

    [NotNull]
    public ISignal<IEnumerable<ExceptionData>> ExceptionsSubmittedSignal
    {
      get { return myExceptionsSubmittedSignal; }
    }

    /// <summary>
    /// Returns 0 when no exception manager was created, so callers need no null check.
    /// </summary>
    public int ExceptionCount
    {
      get { return myExceptionManager == null ? 0 : myExceptionManager.Exceptions.Count; }
    }

    /// <summary>
    /// Order matters here: settings mirroring comes before the lifetime bracket and the reporting
    /// pipeline, so properties already hold stored values when the report service is bound to
    /// LoginInformationProperty.
    /// </summary>
    public SubmitToTrackerExceptionReportServiceComponent(Lifetime lifetime, IThemedIconManager iconman, ExceptionReportingIconSet exceptionReportingIconSet, [Optional] IMainWindow mainwin,
        AnyProductSettingsLocation settingsLocation, IThreading invocator, IApplicationDescriptor product, IStatusBar statusBar, IEnumerable<IExceptionReportDataProvider> exceptionReportDataProviders,
        IIsApplicationActiveState isApplicationActiveState, UITaskExecutor uiTaskExecutor, OpensUri opensUri, JetPopupMenus jetPopupMenus, WindowsMessageHookManager windowsMessageHookManager,
        PopupWindowManager.PopupWindowManager popupWindowManager, ISettingsStore settingsStore, WebProxySettingsReader proxySettings, IFileSystemTracker fileSystemTracker, [Optional] IExceptionStorageBehavior exceptionStorageBehavior, Clipboard clipboard)
    {
      myLifetime = lifetime;
      myProduct = product;
      myMainWindow = mainwin;
      myInvocator = invocator;
      myIsApplicationActiveState = isApplicationActiveState;
      myOpensUri = opensUri;
      myWindowsMessageHookManager = windowsMessageHookManager;
      myPopupWindowManager = popupWindowManager;
      myProxySettings = proxySettings;
      myClipboard = clipboard;
      myExceptionReportingIconSet = exceptionReportingIconSet;
      myIconman = iconman;
      myStatusBar = statusBar;

      if (mainwin == null)
      {
        IsUiActive = false; 
        return;
      }

      // Always yields the empty data context, so every read, write and live value below uses the
      // same context-free scope.
      Func<Lifetime, DataContexts, IDataContext> fDataContext = (l, c) => c.Empty;

      // Each live setting is copied into its property only when the value differs. A store change
      // echoed back by a property handler therefore stops here instead of looping: if the setting
      // becomes true while the property is already true, nothing is assigned.
      settingsStore.GetValueLive(lifetime, fDataContext, (SubmitToTrackerExceptionReportServiceSettings s) => s.ShowBrowserFormAfterSubmission)
        .Change.Advise(lifetime, args => { var current = ShowBrowserFormAfterSubmission.Value; if (args.HasNew && args.New != current) ShowBrowserFormAfterSubmission.Value = args.New; });

      settingsStore.GetValueLive(lifetime, fDataContext, (SubmitToTrackerExceptionReportServiceSettings s) => s.SubmitAutomatically)
        .Change.Advise(lifetime, args => { var current = SubmitAutomatically.Value; if (args.HasNew && args.New != current) SubmitAutomatically.Value = args.New; });

      settingsStore.GetValueLive(lifetime, fDataContext, (SubmitToTrackerExceptionReportServiceSettings s) => s.PersistExceptions)
        .Change.Advise(lifetime, args => { var current = StoreExceptions.Value; if (args.HasNew && args.New != current) StoreExceptions.Value = args.New; });

      settingsStore.GetValueLive(lifetime, fDataContext, (SubmitToTrackerExceptionReportServiceSettings s) => s.WatchExceptionStorage)
        .Change.Advise(lifetime, args => { var current = WatchExceptionStorage.Value; if (args.HasNew && args.New != current) WatchExceptionStorage.Value = args.New; });

      // Null user names from the store are ignored. A new LoginInformation is built with the other
      // fields copied, so the property sees a whole new value and raises its change.
      settingsStore.GetValueLive(lifetime, fDataContext, (SubmitToTrackerExceptionReportServiceSettings s) => s.Username)
        .Change.Advise(lifetime, args => { var loginInformation = LoginInformationProperty.Value; if (args.HasNew && args.New != null && args.New != loginInformation.UserName) LoginInformationProperty.Value = new LoginInformation { UserName = args.New, Password = loginInformation.Password, SubmitAnonymously = loginInformation.SubmitAnonymously }; });

      // The stored value passes through GetEncryptedString before being compared with the
      // property's Password. The write-back handler below stores values produced by
      // SetEncryptedString instead.
      settingsStore.GetValueLive(lifetime, fDataContext, (SubmitToTrackerExceptionReportServiceSettings s) => s.Password)
        .Change.Advise(lifetime, args =>
                                      {
                                        var loginInformation = LoginInformationProperty.Value;
                                        if (!args.HasNew || args.New == null) return;
                                        var encrypted = EncryptionUtil.GetEncryptedString(args.New);
                                        if (encrypted != loginInformation.Password) LoginInformationProperty.Value = new LoginInformation { UserName = loginInformation.UserName, Password = encrypted, SubmitAnonymously = loginInformation.SubmitAnonymously };
                                      });

      settingsStore.GetValueLive(lifetime, fDataContext, (SubmitToTrackerExceptionReportServiceSettings s) => s.SubmitAnonymously)
        .Change.Advise(lifetime, args => { var loginInformation = LoginInformationProperty.Value; if (args.HasNew && args.New != loginInformation.SubmitAnonymously) LoginInformationProperty.Value = new LoginInformation { UserName = loginInformation.UserName, Password = loginInformation.Password, SubmitAnonymously = args.New }; });

      // Writes property changes back to the store field by field. Acknowledging notifications and
      // changes without both an old and a new value are skipped. Each setting is read first and
      // written only when it differs, so the live-value handlers above are not triggered
      // needlessly.
      LoginInformationProperty.Change.Advise(lifetime, args =>
                                                         {
                                                           if (args.IsAcknowledging) return;

                                                           var haveOld = args.HasOld;
                                                           var haveNew = args.HasNew;

                                                           if (!haveOld || !haveNew) return;

                                                           bool submitAnonymouslyValue;
                                                           string usernameValue;
                                                           string passwordValue;
                                                           string encryptedPasswordValue;

                                                           // Only fields that actually changed between old and
                                                           // new are touched; for example, a user-name edit
                                                           // leaves the stored password untouched.
                                                           if (args.Old.SubmitAnonymously != args.New.SubmitAnonymously)
                                                           {
                                                             submitAnonymouslyValue = settingsStore.GetValue(fDataContext, (SubmitToTrackerExceptionReportServiceSettings s) => s.SubmitAnonymously);
                                                             if (submitAnonymouslyValue != args.New.SubmitAnonymously)
                                                             {
                                                               settingsStore.SetValue(fDataContext, (SubmitToTrackerExceptionReportServiceSettings s) => s.SubmitAnonymously, args.New.SubmitAnonymously);
                                                             }
                                                           }

                                                           if (args.Old.UserName != args.New.UserName)
                                                           {
                                                             usernameValue = settingsStore.GetValue(fDataContext, (SubmitToTrackerExceptionReportServiceSettings s) => s.Username);
                                                             if (usernameValue != args.New.UserName)
                                                             {
                                                               settingsStore.SetValue(fDataContext, (SubmitToTrackerExceptionReportServiceSettings s) => s.Username, args.New.UserName);
                                                             }
                                                           }

                                                           if (args.Old.Password != args.New.Password)
                                                           {
                                                             passwordValue = settingsStore.GetValue(fDataContext, (SubmitToTrackerExceptionReportServiceSettings s) => s.Password);
                                                             // The new password is converted before the
                                                             // comparison because the store holds the converted
                                                             // form, not the property's form.
                                                             encryptedPasswordValue = EncryptionUtil.SetEncryptedString(args.New.Password);
                                                             if (passwordValue != encryptedPasswordValue)
                                                             {
                                                               settingsStore.SetValue(fDataContext, (SubmitToTrackerExceptionReportServiceSettings s) => s.Password, encryptedPasswordValue);
                                                             }
                                                           }
                                                         });

      // Only ShowBrowserFormAfterSubmission gets a property-to-store handler among the boolean
      // properties; it skips acknowledgements, partial changes and equal values.
      ShowBrowserFormAfterSubmission.Change.Advise(lifetime, args =>
                                                               {
                                                                 if (args.IsAcknowledging) return;

                                                                 var haveOld = args.HasOld;
                                                                 var haveNew = args.HasNew;

                                                                 if (!haveOld || !haveNew) return;
                                                                 if (args.Old == args.New) return;

                                                                 settingsStore.SetValue(fDataContext, (SubmitToTrackerExceptionReportServiceSettings s) => s.ShowBrowserFormAfterSubmission, args.New);
                                                               });

      // Sets IsUiActive to true now and back to false when the lifetime terminates, which is what
      // Notify checks before routing exceptions to the UI.
      myLifetime.AddBracket(() => IsUiActive = true, () => IsUiActive = false);

      // The reporting pipeline, exception manager and status-bar indicator exist only when
      // exceptions are shown to the user and the product defines an issue tracker.
      if (ExceptionReporting.IsShowingExceptionsToUser && (product.IssueTracker != null))
      {
        var exceptionReportService = new ShellSubmitToTrackerExceptionReportService(this, myProduct, invocator, mainwin, opensUri, proxySettings, jetPopupMenus, exceptionReportingIconSet);
        // Keeps the report service's login data and this component's property equal in both
        // directions for the lifetime.
        PropertyBinding.CreateBidirectional(myLifetime, LoginInformationProperty, exceptionReportService.LoginInformation);

        var location = new ProductExceptionStorageLocator(settingsLocation, product, StoreExceptions);

        // The product's own report strategy is used when set; otherwise a
        // SmartExceptionReportStrategy over the settings store.
        var exceptionReporting = new ExceptionReporting(myLifetime, exceptionReportService, uiTaskExecutor.SingleThreaded, exceptionReportDataProviders,
          product, location, fileSystemTracker, myProduct.DefaultExceptionReportStrategy ?? new SmartExceptionReportStrategy(settingsStore),
          WatchExceptionStorage, exceptionStorageBehavior);

        myExceptionManager = exceptionReporting.ExceptionManager;

        // Clicking the indicator opens the exception browser via OnStatusBarIndicatorClick.
        myStatusBarIndicator = new ExceptionStatusBarIndicator(lifetime, myExceptionManager, statusBar, invocator, exceptionReportService, OnStatusBarIndicatorClick, iconman);
        // Changes to the exception collection are accumulated, and each resulting notification
        // schedules an indicator refresh on the dispatcher with the argument false.
        myExceptionManager.Exceptions.AccumulateChange(lifetime, data => data.Changed).Advise(myLifetime, () => invocator.Dispatcher.BeginInvoke("UpdateStatusIndicator", () => myStatusBarIndicator.UpdateIndicatorState(false)));

        // Whatever AttachToLogger returns is added to the lifetime, so it is released when the
        // component lifetime ends.
        myLifetime.Add(exceptionReporting.AttachToLogger());
      }

      // Runs every minute for the component lifetime. It skips the pass when automatic submission
      // is off, the reporting pipeline was not built, nothing is pending, or the browser form is
      // open.
      myInvocator.QueueRecurring(myLifetime, "CheckSubmitExceptions", TimeSpan.FromMinutes(1), () =>
        {
          if (!this.SubmitAutomatically.Value)
            return;
          if (myExceptionManager == null || myStatusBarIndicator == null)
            return;
          if (myExceptionManager.PendingCountProperty == 0)
                return;
          if (ExceptionBrowserForm.Instance != null)
            return;
          // Pending items are copied while the collection is locked, so the submission works on a
          // snapshot rather than the live list.
          List<ExceptionData> toSubmit = new List<ExceptionData>();
          lock (myExceptionManager.Exceptions)
            myExceptionManager.Exceptions.ForEach(data => 
            {
              if (IsPending(data))
                toSubmit.Add(data);
            });
		  // A plain progress indicator with no status-bar progress display, unlike the manual
		  // SubmitExceptions path.
		  var indicator = new ProgressIndicator(myLifetime);          
          // Passes true here, while the manual path passes false for the same call.
          myStatusBarIndicator.SetSubmissionInProgressState(toSubmit.Count, true);
          SubmitExceptionsInternal(null, string.Empty, myProduct.IssueTracker, myInvocator, myProxySettings, LoginInformationProperty.Value, toSubmit.ToArray(),
					indicator, datas =>
                       {
                         // Items without a server action or with a non-Success status are left out
                         // of the popup, the signal and the success count.
                         List<ExceptionData> submitted = datas.Where(d => (d != null) && (d.ServerActionProperty.Value != null) && d.ServerActionProperty.Value.Status == ExceptionSubmissionStatus.Success).ToList();
                         myLifetime.AddDispose( new ExceptionNotifierPopupWindow(this, myProduct, myMainWindow, myIsApplicationActiveState, myWindowsMessageHookManager, myPopupWindowManager, submitted, myIconman));
                         ExceptionsSubmittedSignal.Fire(submitted);
                         myStatusBarIndicator.SetSubmissionSuccessfulState(submitted.Count);

                         // One minute after the result is shown, the indicator is refreshed with
                         // true.
                         IThreadingEx.QueueAt(myInvocator, myLifetime, "RemoveStatusBarIndicator", TimeSpan.FromMinutes(1), () => myStatusBarIndicator.UpdateIndicatorState(true));
                       });
        });
    }

    /// <summary>
    /// Delegates to the status-bar indicator, which is null when the reporting pipeline was not
    /// built.
    /// </summary>
    public void StopBlinking()
    {
      myStatusBarIndicator.StopBlinking();
    }

    /// <summary>
    /// Blinks the indicator, creates the notifier popup once for all new exceptions in the manager,
    /// then fires ExceptionSignal. It asserts dispatcher access, so callers must already be on the
    /// UI thread, as Notify arranges.
    /// </summary>
    public void RegisterException([NotNull] ExceptionData exception)
    {
      myInvocator.Dispatcher.AssertAccess();

      if (exception == null) throw new ArgumentNullException("exception");

      myStatusBarIndicator.BlinkIndicatorIfNecessary();

      if (!myNotifierWindowCreated)
      {
        myNotifierWindowCreated = true;
        myLifetime.AddDispose(new ExceptionNotifierPopupWindow(this, myProduct, myMainWindow, myIsApplicationActiveState, myWindowsMessageHookManager, myPopupWindowManager, myExceptionManager.GetNewExceptions(), myIconman));
      }

      ExceptionSignal.Fire(exception);
    }

    /// <summary>
    /// Pending means Created, Muted or Read. An item set to SubmissionInProgress, Submited or
    /// SubmittedMuted is not pending, so a batch in flight is not picked up again by the recurring
    /// check.
    /// </summary>
    public static bool IsPending(ExceptionData exceptionData)
    {
      return exceptionData.StatusProperty.Value.IsAnyOf(ExceptionDataStatus.Created, ExceptionDataStatus.Muted, ExceptionDataStatus.Read);
    }

    private void OnStatusBarIndicatorClick()
    {
      ShowExceptionBrowser();
    }

    /// <summary>
    /// Tells the indicator first, then waits until execution is not guarded before touching UI. It
    /// does nothing when there are no exceptions or no issue tracker, and reuses the open form
    /// instance instead of creating a second one.
    /// </summary>
    public void ShowExceptionBrowser()
    {
      myStatusBarIndicator.OnExceptionBrowserShown();

      myInvocator.ExecuteOrQueueWhenNotGuarded(myLifetime, "ShowExceptionBrowser", () =>
                                   {
                                     if (myExceptionManager.Exceptions.Count == 0) return;

                                     var issueTracker = myProduct.IssueTracker;

                                     if (issueTracker == null) return;

                                     if(ExceptionBrowserForm.Instance == null)
                                     {
                                       var form = new ExceptionBrowserForm(myMainWindow, myExceptionManager.Exceptions, issueTracker, myOpensUri, myProxySettings, myInvocator, this, myProduct, myExceptionReportingIconSet, myStatusBar, myIconman, myClipboard)
                                                    {
                                                      StartPosition = FormStartPosition.CenterParent
                                                    };
                       
                                       // Both two-way bindings are disposed with the form's
                                       // lifetime, so closing the form unlinks its login and flag
                                       // properties from this component.
                                       form.Disposables.Lifetime.AddDispose(new PropertyBinding<LoginInformation, LoginInformation>(myLifetime, LoginInformationProperty, form.LoginInformationProperty, DataFlowDirection.Both));
                                       form.Disposables.Lifetime.AddDispose(new PropertyBinding<bool, bool>(myLifetime, ShowBrowserFormAfterSubmission, form.ShowBrowserFormAfterSubmission, DataFlowDirection.Both));
                                       form.Show(myMainWindow);
                                     }
                                     else
                                     {
                                       var form = ExceptionBrowserForm.Instance;
                                       form.Visible = true;
                                     }
                                   });
    }

    /// <summary>
    /// Manual submission path: it shows status-bar progress for the batch, submits through
    /// SubmitExceptionsInternal and then reports results the same way as the automatic path before
    /// calling the caller's continuation.
    /// </summary>
    public void SubmitExceptions(IWin32Window parentWindow, string description, Lifetime formLifetime, IIssueTracker issueTracker, IThreading threading, WebProxySettingsReader proxySettingsReader, LoginInformation loginInformation, ExceptionData[] exceptions, Action<ICollection<ExceptionData>> continuation, Action<MouseEventArgs> statusBarClickHandler, ExceptionReportingIconSet iconset, IStatusBar statusbar, IThemedIconManager iconman)
    {
      myStatusBarIndicator.SetSubmissionInProgressState(exceptions.Length, false);

      // The progress lifetime hangs off the eternal lifetime, not the component's, so it ends only
      // when the continuation terminates it.
      var lifetimeDefinition = Lifetimes.Define(EternalLifetime.Instance, "StatusBarIndicatorLifetime");
      var lifetime = lifetimeDefinition.Lifetime;
      var progressIndicator = new ProgressIndicator(lifetime);
      var indicator = new StatusBarProgressIndicator(lifetime, iconman, statusbar, myProduct) { Icon = { Value = iconset.SubmittingExceptionInProgress.IconId } };
      progressIndicator.Fraction.FlowInto(lifetime, indicator.Value);
      progressIndicator.StepName.FlowInto(lifetime, indicator.Text);
      indicator.IsVisible.SetValue(lifetime, true);
      indicator.Click.Advise(lifetime, statusBarClickHandler);
      
      // The wrapper takes the threading object along with the progress indicator passed to the
      // background submission task.
      var progressIndicatorWrapper = new UIProgressIndicatorWrapper(progressIndicator, threading);

      SubmitExceptionsInternal(parentWindow, description, issueTracker, threading, proxySettingsReader, loginInformation, exceptions, progressIndicatorWrapper, datas =>
                                                           {
                                                             // Terminated first so the status-bar progress is
                                                             // removed even when the component lifetime has
                                                             // already ended.
                                                             lifetimeDefinition.Terminate();
                                                             List<ExceptionData> submitted = datas.Where(d => (d != null) && (d.ServerActionProperty.Value != null) && d.ServerActionProperty.Value.Status == ExceptionSubmissionStatus.Success).ToList();

                                                             // When the component lifetime has ended, no popup,
                                                             // signal or indicator update happens, and the
                                                             // caller's continuation is not invoked either.
                                                             if (myLifetime.IsTerminated)
                                                             {
                                                               return;
                                                             }

                                                             myLifetime.AddDispose(new ExceptionNotifierPopupWindow(this, myProduct, myMainWindow, myIsApplicationActiveState, myWindowsMessageHookManager, myPopupWindowManager, submitted, myIconman));

                                                             ExceptionsSubmittedSignal.Fire(submitted);
                                                             myStatusBarIndicator.SetSubmissionSuccessfulState(submitted.Count);

                                                             IThreadingEx.QueueAt(myInvocator, myLifetime, "RemoveStatusBarIndicator", TimeSpan.FromMinutes(1), () => myStatusBarIndicator.UpdateIndicatorState(true));
                                                             continuation(datas);
                                                           });
    }

    /// <summary>
    /// Marks every item SubmissionInProgress on the calling thread, then submits the items one by
    /// one on a background task. Successful items become Submited, or SubmittedMuted if they were
    /// Muted before. Items whose server action does not report Success keep SubmissionInProgress.
    /// The continuation receives the whole input array on the dispatcher.
    /// </summary>
    private static void SubmitExceptionsInternal(IWin32Window parentWindow, string description, IIssueTracker issueTracker, IThreading threading, WebProxySettingsReader proxySettingsReader, LoginInformation loginInformation, ExceptionData[] exceptions, IProgressIndicator progressIndicator, Action<ICollection<ExceptionData>> continuation)
    {
      // Taken before the statuses are overwritten below, since that overwrite would erase which
      // items were Muted.
      var mutedExceptions = exceptions.Where(e => e.StatusProperty.Value == ExceptionDataStatus.Muted).ToArray();
      // Set before the task starts, so IsPending already excludes these items when the next
      // recurring check runs.
      exceptions.ForEach(e => e.StatusProperty.Value = ExceptionDataStatus.SubmissionInProgress);

      ThreadManager.Instance.ExecuteTask(() =>
                                           {
                                             // One progress unit per exception, and each
                                             // submission gets a sub-progress of 1; with 4
                                             // exceptions the fraction advances by a quarter per
                                             // item.
                                             progressIndicator.Start(exceptions.Length, "Submitting");

                                             foreach (var exceptionData in exceptions)
                                             {
                                               issueTracker.SubmitException(exceptionData, loginInformation, description, proxySettingsReader.GetProxySettings(ContextRange.ApplicationWide), parentWindow, progressIndicator.CreateSubProgress(1));
                                               if (exceptionData.ServerActionProperty.Value != null && exceptionData.ServerActionProperty.Value.Status == ExceptionSubmissionStatus.Success)
                                                 exceptionData.StatusProperty.Value = mutedExceptions.Contains(exceptionData) ? ExceptionDataStatus.SubmittedMuted : ExceptionDataStatus.Submited;
                                             }

                                             progressIndicator.Stop();

                                             // Marshalled to the dispatcher because continuations
                                             // update UI; callers filter the successful items
                                             // themselves.
                                             threading.Dispatcher.BeginInvoke("Exceptions submitted", () => continuation(exceptions));
                                           }, System.Threading.ApartmentState.Unknown);
    }
  }
}
