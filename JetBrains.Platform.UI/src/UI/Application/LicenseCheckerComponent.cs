/*
 * Decides whether the product may run under its license, and keeps two observable properties, the
 * current license information and the product edition, in step with that decision. Each time
 * IsCheckAllowed turns true, the constructor's handler reads the stored license state through
 * GetLicenseInformation and runs CheckLicense for the stored mode: local user license, free
 * evaluation, floating license from a server, or permanent ticket. It then either publishes the
 * result through SaveNewLicense or passes the failure reason to LicenseWentOff, which opens the
 * EnterLicense dialog loop on the invocator. Each accepted license owns a temporary lifetime that
 * bounds its background work, such as daily evaluation rechecks and license server retries on
 * separate threads. SaveNewLicense ties that lifetime to the next slot of myLicenseLifetimes, so
 * accepting another license or calling ShutdownProduct ends the previous license's work.
 */
using System;
using System.ComponentModel;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Env;
using JetBrains.Application.Env.Components;
using JetBrains.Application.License;
using JetBrains.CommonControls.Validation;
using JetBrains.DataFlow;
using JetBrains.Extension;
using JetBrains.Interop.WinApi;
using JetBrains.UI.Application.LicenseServerSupport;
using JetBrains.UI.Application.License;
using JetBrains.UI.License;
using JetBrains.UI.src.Shell.License;
using JetBrains.Util;
using JetBrains.Util.DataStructures;
using JetBrains.Util.Lazy;
using Microsoft.Win32;
using JetBrains.Threading;
using Lazy = JetBrains.Util.Lazy.Lazy;

namespace JetBrains.UI.Application
{
  [EnvironmentComponent(Sharing.Product)]
  public class LicenseCheckerComponent : ILicenseCheckerComponent
  {
    #region Preferences keys

    /// <summary>
    /// Names of values in the per-user settings table. GetLicenseInformation and
    /// ShowLicenseAgreement read them and SaveNewLicense writes them, so renaming a key leaves
    /// values that are already stored unread.
    /// </summary>
    protected const string LICENSE_MODE = "LicenseMode";
    protected const string USE_CUSTOM_LICENSE_SERVER_URL = "UseCustomLicenseServer";
    protected const string CUSTOM_LICENSE_SERVER_URL = "CustomLicenseServerUrl";
    protected const string LICENSE_AGREEMENT_SHOWN_USER = "LicenseAgreementShownToUser";
    protected const string LICENSE_AGREEMENT_SHOWN_TYPE = "LicenseAgreementShownForType";
    /// <summary>
    /// These two values go through EncryptionUtil on both read and write, never through plain
    /// GetString/SetString.
    /// </summary>
    protected const string PERMANENT_TICKET = "PermanentTicket";
    protected const string PERMANENT_TICKET_EMAIL = "PermanentTicketEmail";
    protected const string UNKNOWN_USER = "<UNKNOWN USER>";
    /// <summary>
    /// Passed to every FreeEvaluationInfo read and write in this class, so an override moves where
    /// the evaluation start and notification state are kept.
    /// </summary>
    protected virtual string TrialRootKeyName { get { return FreeEvaluationInfo.ROOT_KEY; } }
    
    /// <summary>
    /// ExecuteLicenseServer puts this prefix on failures to detect a server.
    /// RetryFloatingLicenseCheck tests for it with StartsWith to tell an unreachable server, which
    /// is retried, from a rejection, which ends the license at once.
    /// </summary>
    private const string LICENSE_SERVER_NOT_FOUND = "License server not found: ";

    #endregion

    [NotNull] private readonly IApplicationDescriptor myDescriptor;
    /// <summary>
    /// When null the product has no licensing: CheckLicense passes at once and
    /// GetLicenseInformation returns ANONYMOUS information without touching the settings table.
    /// </summary>
    [CanBeNull] private readonly ILicenseSupport myLicenseSupport;
    [NotNull] private readonly IThreading myInvocator;
    /// <summary>
    /// Optional dependency; it is read only through MainWindow, which copes with null.
    /// </summary>
    [CanBeNull] private readonly JetBrains.Util.Lazy.Lazy<IMainWindow> myMainWindow;
    private readonly OpensUri myOpensUri;
    private readonly FileSystemPath myUserSettingsRoamingDir;
    private readonly string myFullProductRegistryKey;
    private readonly string myEnvironmentSuffix;
    private readonly FileSystemPath myInstallDir;

    /// <summary>
    /// Created lazily on the first GetLicenseInformation call that has license support. The
    /// constructor makes that call, so the table exists after construction unless myLicenseSupport
    /// is null.
    /// </summary>
    private RegistrySettingsTable mySettingsTable;
    /// <summary>
    /// Set after a successful floating check or permanent ticket operation, and null before that.
    /// GetCurrentLicenseServerInfo reports null as a pending connection.
    /// </summary>
    private ILicenseServerClient myLicenseServerClient;

    // determines whether license check is allowed during component's lifetime
    public readonly Property<bool> IsCheckAllowed;

    /// <summary>
    /// Starts as LicenseCheckFailed and changes to a licensed value only in SaveNewLicense.
    /// ShutdownProduct puts it back to LicenseCheckFailed.
    /// </summary>
    private readonly Property<ProductEditionValue> myProductEditionValue;

    public IProperty<ProductEditionValue> ProductEditionValue { get { return myProductEditionValue; } }

    /// <summary>
    /// Initialized from GetLicenseInformation in the constructor, before any check has run, so it
    /// can hold stored but unverified data.
    /// </summary>
    private readonly Property<ILicenseInformation> myLicenseInformation;

    public IProperty<ILicenseInformation> LicenseInformation { get { return myLicenseInformation; } }


    [NotNull] private readonly Lifetime myComponentLifetime;
    /// <summary>
    /// Non-null only while IsCheckAllowed is true, because of the bracket in the constructor.
    /// Lifetimes.Define calls and LicenseWentOff nest their work under it.
    /// </summary>
    [CanBeNull] private Lifetime myCheckAllowedLifetime;
    /// <summary>
    /// Exists only while checks are allowed. Each SaveNewLicense moves to the next slot and so
    /// terminates the slot of the license before it.
    /// </summary>
    private SequentialLifetimes myLicenseLifetimes;

    /// <summary>
    /// Main window of the product. It may be null (e.g.: utility programs) or invalid (are not shown within lifetime of the component)
    /// </summary>
    protected IMainWindow MainWindow
    {
      get
      {
        // Utility hosts may supply no main window at all.
        if (myMainWindow == null) return null;

        var mainWindow = myMainWindow.Value;

        // A window that is not valid yields null, so dialogs passed this value open without an
        // owner instead of failing on a dead window.
        return mainWindow.IsValidWindow() ? mainWindow : null;
      }
    }

    public LicenseCheckerComponent(
      [NotNull] Lifetime componentLifetime,
      IApplicationDescriptor descriptor, IThreading invocator,
      [NotNull] ProductSettingsLocation productSettingsLocation,
      [NotNull] LicenseSettingsLocation licenseSettingsLocation,
      [System.Runtime.InteropServices.Optional] JetBrains.Util.Lazy.Lazy<IMainWindow> mainWindow,
      [NotNull] OpensUri opensUri)
    {

      // Only componentLifetime is checked here; the other arguments are used as given.
      if (componentLifetime == null) throw new ArgumentNullException("componentLifetime");

      myDescriptor = descriptor;
      myLicenseSupport = descriptor.LicenseSupport;
      myInvocator = invocator;
      myMainWindow = mainWindow;
      myOpensUri = opensUri;

      myComponentLifetime = componentLifetime;
      myUserSettingsRoamingDir = licenseSettingsLocation.UserSettingsRoamingDir;
      myFullProductRegistryKey = licenseSettingsLocation.ProductRegistryKey;
      myEnvironmentSuffix = licenseSettingsLocation.EnvironmentSuffix;
      myInstallDir = productSettingsLocation.InstallDir;

      // No edition is licensed until SaveNewLicense publishes one.
      myProductEditionValue = new Property<ProductEditionValue>(componentLifetime,
        "LicenseCheckerComponent.ProductEditionValue", JetBrains.UI.Application.ProductEditionValue.LicenseCheckFailed);
      // GetLicenseInformation reads myFullProductRegistryKey, myEnvironmentSuffix and
      // myInstallDir. Those fields are assigned above, so this call has to stay after them.
      myLicenseInformation = new Property<ILicenseInformation>(componentLifetime,
        "LicenseCheckerComponent.LicenseInformation", GetLicenseInformation());

      // Starts false, so no license check or dialog happens until the host sets this to true.
      IsCheckAllowed = new Property<bool>(myComponentLifetime, "LicenseCheckerComponent.IsCheckAllowed", false);

      // The handler runs on every change to true, and lifetimeWhenTrue ends when the value goes
      // false again or the component lifetime ends.
      IsCheckAllowed.WhenTrue(myComponentLifetime, lifetimeWhenTrue =>
      {
        // These brackets give both fields a value for exactly the period in which checks are
        // allowed and clear them when it ends.
        lifetimeWhenTrue.AddBracket(() => myCheckAllowedLifetime = lifetimeWhenTrue, () => myCheckAllowedLifetime = null);
        lifetimeWhenTrue.AddBracket(() => myLicenseLifetimes = new SequentialLifetimes(lifetimeWhenTrue), () => myLicenseLifetimes = null);

        // When checks stop being allowed, ShutdownProduct resets both properties and terminates
        // the current license slot.
        lifetimeWhenTrue.AddAction(ShutdownProduct);
        // Nested under lifetimeWhenTrue, so any rechecks or retries the check queues end no later
        // than the period in which checks are allowed.
        var temporaryLifetime = Lifetimes.Define(lifetimeWhenTrue);
        LicenseInformation licenseInfo = GetLicenseInformation();
        string ignoredReason;
        // Passing false lets floating mode accept without contacting the server when the server
        // was reached in the last 48 hours.
        if (CheckLicense(temporaryLifetime, licenseInfo, false, out ignoredReason))
          SaveNewLicense(temporaryLifetime, licenseInfo);
        else
        {
          // Releases anything the failed check bound to this lifetime before the user is asked for
          // another license.
          temporaryLifetime.Terminate();
          LicenseWentOff(ignoredReason);
        }
      });
    }

    [StringFormatMethod("format")]
    protected void Log(string format, params object[] args)
    {
      // Every entry carries the product name, for example "[LCC for Product] Evaluation check ok".
      Logger.LogMessage("[LCC for {0}] {1}", myDescriptor.ProductName, string.Format(format, args));
    }

    /// <summary>
    /// Checks license and starts licese check
    /// </summary>
    /// <param name="temporaryLifetimeDefinition">Lifetime of check process</param>
    /// <param name="licenseInfo">License information</param>
    /// <param name="checkLicenseServerImmediately">In floating license mode: check license server even if it has been used recently</param>
    /// <param name="checkFailedReason">Reason of fail (non-empty strin g)</param>
    /// <returns>true if license check passed</returns>
    protected virtual bool CheckLicense(LifetimeDefinition temporaryLifetimeDefinition, [NotNull] LicenseInformation licenseInfo, bool checkLicenseServerImmediately, out string checkFailedReason)
    {
      // Without license support every check passes, with a null reason.
      if (myLicenseSupport == null)
      {
        checkFailedReason = null;
        return true;
      }

      switch (licenseInfo.LicenseMode)
      {
        // With no stored mode, the check fails so that the license dialog asks the user to pick
        // one.
        case LicenseMode.NONE:
        case LicenseMode.CHOOSE_MODE:
          checkFailedReason = "Choose type of license to use";
          return false;

        case LicenseMode.LOCAL:

          // User license
          if (!CheckUserLicense(licenseInfo.UserLicense, myUserSettingsRoamingDir, out checkFailedReason))
            return false;

          // The agreement is offered only after the key itself has validated.
          if (!ShowLicenseAgreement(licenseInfo))
          {
            checkFailedReason = "License agreement is not accepted";
            return false;
          }

          return true;

        case LicenseMode.EVALUATION:

          if (!CheckEvaluation(temporaryLifetimeDefinition.Lifetime, out checkFailedReason))
            return false;
          // A value of -3 means GetLicenseInformation found the trial not yet started.
          // CheckEvaluation has just started it, so the status becomes the full period; with
          // FreeTrialPeriod 30 it becomes 30.
          if(licenseInfo.EvaluationStatus == -3)
            licenseInfo.EvaluationStatus = myLicenseSupport.FreeTrialPeriod;
          return true;

        case LicenseMode.PERMANENT_TICKET:
        {
          // Accepted at once and verified in the background. A server rejection later reaches
          // LicenseWentOff through ExecutePermanentLicenseCheck.
          QueuePermanentLicenseCheck(temporaryLifetimeDefinition, licenseInfo, TimeSpan.Zero);
          checkFailedReason = null;
          return true;
        }

        case LicenseMode.FLOATING:

          // DateTime.MinValue stands for no recorded access. If the server was reached 20 hours
          // ago and the check is not forced, this accepts now and confirms in the background. At
          // 50 hours, or when forced, it contacts the server synchronously.
          DateTime lastSuccessfulLicenseServerInteraction = LicenseServerClient.GetLicenseServerAccessTime(mySettingsTable);
          if (!checkLicenseServerImmediately && (DateTime.Now - lastSuccessfulLicenseServerInteraction).TotalHours < 48 &&
              lastSuccessfulLicenseServerInteraction != DateTime.MinValue)
          {
            QueueFloatingLicenseCheck(temporaryLifetimeDefinition.Lifetime, licenseInfo, TimeSpan.Zero);
            checkFailedReason = null;
            return true;
          }

          // Synchronous path: failure rejects the license, and success keeps the client for later
          // ticket operations.
          ILicenseServerClient licenseServer = ExecuteFloatingLicenseCheck(temporaryLifetimeDefinition.Lifetime, licenseInfo, out checkFailedReason);
          if (licenseServer == null)
            return false;

          myLicenseServerClient = licenseServer;
          return true;

        default:
          checkFailedReason = string.Format("Unknown license mode: {0}", licenseInfo.LicenseMode);
          return false;
      }
    }

    /// <summary>
    /// Builds a client bound to lifetime, detects the server (the custom URL when the user chose
    /// one), then runs clientAction on it. It returns the client only if both steps succeed. On a
    /// detection failure rejectReason is LICENSE_SERVER_NOT_FOUND followed by the server's message;
    /// otherwise it is the action's message, on success as well.
    /// </summary>
    protected ILicenseServerClient ExecuteLicenseServer(Lifetime lifetime, ILicenseInformation licenseInfo, out string rejectReason,
                                                        Func<ILicenseServerClient, LicenseServerResult> clientAction)
    {
      var client = new LicenseServerClient(lifetime, mySettingsTable, this, myDescriptor, myInvocator);
      LicenseServerResult res = licenseInfo.UseCustomLicenseServerUrl ? client.DetectLicenseServer(licenseInfo.CustomLicenseServerUrl) : client.DetectLicenseServer();
      if (!res.Successful)
      {
        rejectReason = string.Format("{0}{1}", LICENSE_SERVER_NOT_FOUND, res.Message);
        return null;
      }

      res = clientAction(client);
      rejectReason = res.Message;
      return res.Successful ? client : null;
    }

    protected void QueueFloatingLicenseCheck(Lifetime lifetime, ILicenseInformation licenseInfo, TimeSpan delay)
    {
      // delay.Minutes is only the minutes component, so a 15-minute delay logs 15.
      Log("QueueFloatingLicenseCheck in {0} min", delay.Minutes);

      // Runs RetryFloatingLicenseCheck on a separate thread, handing it a 15-minute delay for any
      // next attempt. The second delegate ends the license with "No license server found".
      Action action =
        () => new SeparateThreadRunner(lifetime, "QueueFloatingLicenseCheck", _ => RetryFloatingLicenseCheck(lifetime, licenseInfo, TimeSpan.FromMinutes(15)),
                                                _ => LicenseWentOff("No license server found"), TimeSpan.FromMinutes(5));
      // A zero delay starts the runner at once; any other delay is scheduled through the invocator
      // under the same lifetime.
      if (delay == TimeSpan.Zero)
        action();
      else
        myInvocator.QueueAt(lifetime, "RetryAccessToLicenseServer", delay, action);
    }

    /// <summary>
    /// Success stores the client through the invocator. When the server cannot be found, retries
    /// continue until 48 hours have passed since the last successful access: at 47 hours another
    /// attempt is queued after the delay, at 48 the license goes off. Any other rejection ends the
    /// license right away.
    /// </summary>
    protected void RetryFloatingLicenseCheck(Lifetime lifetime, ILicenseInformation licenseInfo, TimeSpan delay)
    {
      string rejectReason;
      ILicenseServerClient client = ExecuteFloatingLicenseCheck(lifetime, licenseInfo, out rejectReason);
      if (client != null)
        myInvocator.ExecuteOrQueue(lifetime, "OnLicenseServerFound", () => myLicenseServerClient = client);
      else if (rejectReason.StartsWith(LICENSE_SERVER_NOT_FOUND))
      {
        DateTime lastSuccessfulLicenseServerInteraction = LicenseServerClient.GetLicenseServerAccessTime(mySettingsTable);

        if ((DateTime.Now - lastSuccessfulLicenseServerInteraction).TotalHours >= 48)
          LicenseWentOff("No license server found");
        else
          QueueFloatingLicenseCheck(lifetime, licenseInfo, delay);
      }
      else
        LicenseWentOff(rejectReason);
    }

    protected ILicenseServerClient ExecuteFloatingLicenseCheck(Lifetime lifetime, ILicenseInformation licenseInfo, out string rejectReason)
    {
      Log("ExecuteFloatingLicenseCheck");
      // Requests a floating ticket for the product family, version and the server-side name of the
      // edition. Any mode other than FLOATING gives an error result without asking the server.
      return ExecuteLicenseServer(lifetime, licenseInfo, out rejectReason, client =>
        licenseInfo.LicenseMode != LicenseMode.FLOATING
          ? LicenseServerResult.Error(string.Format("Unexpected mode {0}", licenseInfo.LicenseMode))
          : client.ObtainFloatingTicket(myLicenseSupport.ProductFamily, myLicenseSupport.Version, myLicenseSupport.GetLicenseServerEdition(licenseInfo.Edition)));
    }


    protected ILicenseServerClient ExecutePermanentLicenseCheck(Lifetime lifetime, ILicenseInformation licenseInfo, out string rejectReason)
    {
      Log("ExecutePermanentLicenseCheck");
      // Verifies the stored permanent ticket with the server. A rejection calls LicenseWentOff
      // here, in addition to returning a null client.
      return ExecuteLicenseServer(lifetime, licenseInfo, out rejectReason, client =>
      {
        if (licenseInfo.LicenseMode == LicenseMode.PERMANENT_TICKET)
        {
          var retVal = client.CheckPermanentTicket(myLicenseSupport.ProductFamily, myLicenseSupport.Version,
            myLicenseSupport.GetLicenseServerEdition(licenseInfo.Edition), licenseInfo.PermanentTicket);

          if (!retVal.Successful)
            LicenseWentOff(retVal.Message);
          return retVal;
        }

        return LicenseServerResult.Error(string.Format("Unexpected mode {0}", licenseInfo.LicenseMode));
      });
    }

    protected void RetryPermanentLicenseCheck(LifetimeDefinition temporaryLifetimeDefinition, ILicenseInformation licenseInfo, TimeSpan delay)
    {
      string rejectReason;
      // Stops the retry chain once the license information is no longer in permanent ticket mode.
      if (licenseInfo.LicenseMode != LicenseMode.PERMANENT_TICKET) 
        return;
      
      var client = ExecutePermanentLicenseCheck(temporaryLifetimeDefinition.Lifetime, licenseInfo, out rejectReason);
      // On success the client is stored and the license saved again on the invocator, inside the
      // temporary lifetime.
      if (client != null)
        myInvocator.ExecuteOrQueue(temporaryLifetimeDefinition.Lifetime, "OnLicenseServerFound", () =>
        {
          myLicenseServerClient = client;
          SaveNewLicense(temporaryLifetimeDefinition, licenseInfo);
        });
      else
        QueuePermanentLicenseCheck(temporaryLifetimeDefinition, licenseInfo, delay);
    }

    protected void QueuePermanentLicenseCheck(LifetimeDefinition temporaryLifetimeDefinition, ILicenseInformation licenseInfo, TimeSpan delay)
    {
      Log("QueuePermanentLicenseCheck in {0} min", delay.Minutes);

      // Both delegates lead to RetryPermanentLicenseCheck with a 15-minute delay, so this chain
      // sets no attempt limit of its own, unlike the floating one.
      Action action =
        () => new SeparateThreadRunner(temporaryLifetimeDefinition.Lifetime, "QueuePermanentLicenseCheck",
                                       _ => RetryPermanentLicenseCheck(temporaryLifetimeDefinition, licenseInfo, TimeSpan.FromMinutes(15)),
                                       _ => RetryPermanentLicenseCheck(temporaryLifetimeDefinition, licenseInfo, TimeSpan.FromMinutes(15)),
                                       TimeSpan.FromMinutes(5));
      if (delay == TimeSpan.Zero)
        action();
      else
        myInvocator.QueueAt(temporaryLifetimeDefinition.Lifetime, "RetryAccessToLicenseServer", delay, action);
    }

    /// <summary>
    /// Return permanent ticket to floating license pool
    /// </summary>
    public virtual void ReturnPermanentTicket()
    {
      // Expects a server client from an earlier server operation and checks to be allowed, since
      // myCheckAllowedLifetime is used as the parent just below.
      myLicenseServerClient.ReleasePermanentTicket();
      LifetimeDefinition temporaryLifetimeDefinition = Lifetimes.Define(myCheckAllowedLifetime);
      // Reloads the stored state, clears the ticket and switches to floating mode. A normal,
      // unforced check then runs, which can accept on a recent server access.
      LicenseInformation newLicense = GetLicenseInformation();
      newLicense.PermanentTicket = String.Empty;
      newLicense.LicenseMode = LicenseMode.FLOATING; // return it to floating
      string rejectReason;
      if (CheckLicense(temporaryLifetimeDefinition, newLicense, false, out rejectReason))
        SaveNewLicense(temporaryLifetimeDefinition, newLicense);
      else
      {
        temporaryLifetimeDefinition.Terminate();
        LicenseWentOff(rejectReason);
      }
    }

    /// <summary>
    /// Obtain permanent ticket for floating license pool
    /// </summary>
    public virtual void ObtainPermanentTicket(FormValidators formValidators)
    {
      ILicenseSupport licenseSupport = myLicenseSupport;
      // The current permanent ticket is released before any dialog is shown, so cancelling later
      // does not restore it.
      myLicenseServerClient.ReleasePermanentTicket();
      LicenseInformation licenseInfo = GetLicenseInformation();

      string email;
      // First step: ask for the e-mail address, prefilled with the one stored last time.
      // Cancelling returns with nothing else changed.
      using (var form = new ObtainPermanentLicenseForm(myDescriptor, myLicenseInformation.Value, myProductEditionValue.Value.Edition, "Enter e-mail address", "Enter e-mail address to send activation code to", formValidators))
      {
        form.TextBoxValue = licenseInfo.PermanentTicketEmail;
        if (form.ShowDialog(MainWindow) != System.Windows.Forms.DialogResult.OK)
          return;
        email = form.TextBoxValue;
      }

      string rejectReason;

      // From here each failure or cancel terminates this temporary lifetime, so the client created
      // for the request does not outlive the attempt.
      LifetimeDefinition temporaryLifetimeDefinition = Lifetimes.Define(myCheckAllowedLifetime);
      // Asks the server to mail an activation code to the address; the same client is reused below
      // to redeem it.
      ILicenseServerClient licenseServer = ExecuteLicenseServer(temporaryLifetimeDefinition.Lifetime, licenseInfo, out rejectReason, client =>
        client.RequestPermanentActivationCode(licenseSupport.ProductFamily, email));
      if (licenseServer == null)
      {
        temporaryLifetimeDefinition.Terminate();
        MessageBox.ShowError(string.Format("Failed to obtain permanent activation code: {0}", rejectReason), "License server error");
        return;
      }

      string activationCode;
      string productEdition = licenseSupport.GetLicenseServerEdition(licenseInfo.Edition);
      // Second step: the user types the code received by mail.
      using (var form = new ObtainPermanentLicenseForm(myDescriptor, myLicenseInformation.Value, myProductEditionValue.Value.Edition, "Enter activation code", string.Format("Enter activation code that is mailed to {0}", email), formValidators))
      {
        if (form.ShowDialog(MainWindow) != System.Windows.Forms.DialogResult.OK)
        {
          temporaryLifetimeDefinition.Terminate();
          return;
        }
        activationCode = form.TextBoxValue;
      }

      // Exchanges address and code for a permanent ticket. Failures are reported in a message box,
      // not through LicenseWentOff.
      var res = licenseServer.ObtainPermanentTicket(licenseSupport.ProductFamily, licenseSupport.Version,
                      productEdition, email, activationCode);
      if (!res.Successful)
      {
        temporaryLifetimeDefinition.Terminate();
        MessageBox.ShowError(string.Format("Failed to obtain permanent ticket: {0}", res.Message), "License server error");
        return;
      }

      // Stores the issued ticket id and e-mail, switches to PERMANENT_TICKET and publishes the
      // result, which also writes both values encrypted to the settings table.
      myLicenseServerClient = licenseServer;
      licenseInfo.PermanentTicketEmail = email;
      licenseInfo.PermanentTicket = licenseServer.TicketId;
      licenseInfo.LicenseMode = LicenseMode.PERMANENT_TICKET;
      SaveNewLicense(temporaryLifetimeDefinition, licenseInfo);
    }

    /// <summary>
    /// Checks license
    /// </summary>
    /// <param name="temporaryLifetime">lifetime of check process</param>
    /// <param name="checkFailedReason">Reason of fail (non-empty string)</param>
    /// <returns>true if license check passed</returns>
    protected virtual bool CheckEvaluation(Lifetime temporaryLifetime, out string checkFailedReason)
    {
      ILicenseSupport licenseSupport = myLicenseSupport;
      // A period of zero or less means the product has no evaluation mode.
      if (licenseSupport == null || licenseSupport.FreeTrialPeriod <= 0)
      {
        checkFailedReason = "No free evaluation period available";
        Log("Evaluation check failed: {0}", checkFailedReason);
        return false;
      }
      // One timestamp is used for the start, the elapsed days and the notification date, so all
      // three agree.
      DateTime curDate = DateTime.Now;
      FreeEvaluationInfo freeTrialInfo = FreeEvaluationInfo.GetFreeTrialInfo(licenseSupport.ProductGuid, TrialRootKeyName);
      // Missing trial info fails with a hint about the installation, not with an expiry message.
      if (freeTrialInfo == null)
      {
        checkFailedReason = "No free evaluation period available.\nInstallation may be corrupted";
        Log("Evaluation check failed: {0}", checkFailedReason);
        return false;
      }

      if (freeTrialInfo.IsNotStarted)
      {
        // First evaluation run: the trial starts now and is stored at once.
        freeTrialInfo.TrialStart = curDate;
        FreeEvaluationInfo.SetFreeTrialInfo(licenseSupport.ProductGuid, freeTrialInfo, TrialRootKeyName);
      }
      else
      {
        // .Days counts whole days and drops the rest, so 29 days and 23 hours gives 29.
        int daysPassed = (curDate - freeTrialInfo.TrialStart).Days;
        if (daysPassed >= licenseSupport.FreeTrialPeriod)
        {
          checkFailedReason = "Free evaluation period has expired.";
          Log("Evaluation check failed: {0}", checkFailedReason);
          return false;
        }

        // A negative count means the clock is now earlier than the stored start.
        if (daysPassed < 0)
        {
          checkFailedReason = "Evaluation time check failed.";
          Log("Evaluation check failed: {0}", checkFailedReason);
          return false;
        }

        // Expiry notice window: with FreeTrialPeriod 30 and LeftDaysNotification 5 it starts at
        // day 25, showing 5 days left and then fewer. The stored date check limits it to one
        // notice per calendar day.
        if (licenseSupport.FreeTrialPeriod - licenseSupport.LeftDaysNotification <= daysPassed)
        {
          if (!curDate.Date.Equals(freeTrialInfo.RecentExipartionNotification.Date))
          {
            NotifyOfExpiration(licenseSupport.FreeTrialPeriod - daysPassed);
            freeTrialInfo.RecentExipartionNotification = curDate;
            FreeEvaluationInfo.SetFreeTrialInfo(licenseSupport.ProductGuid, freeTrialInfo, TrialRootKeyName);
          }
        }
        else if (daysPassed >= licenseSupport.FeedbackRequestPeriod && !freeTrialInfo.IsFeedbackRequested)
        {
          RequestFeedback(daysPassed);
          freeTrialInfo.IsFeedbackRequested = true;
          FreeEvaluationInfo.SetFreeTrialInfo(licenseSupport.ProductGuid, freeTrialInfo, TrialRootKeyName);
        }
      }

      // Each successful check schedules one more after a day under the same lifetime, so rechecks
      // repeat daily until that lifetime ends or a check fails.
      myInvocator.QueueAt(temporaryLifetime, "RecheckEvaluation", TimeSpan.FromDays(1), () => RecheckEvaluation(temporaryLifetime));

      checkFailedReason = null;
      Log("Evaluation check ok");
      return true;
    }

    protected void RecheckEvaluation(Lifetime lifetime)
    {
      Log("Evaluation recheck");
      // Uses the published license, so a switch away from evaluation ends the daily chain quietly.
      ILicenseInformation licenseInfo = myLicenseInformation.Value;
      if (licenseInfo == null || licenseInfo.LicenseMode != LicenseMode.EVALUATION)
        return;

      string checkFailedReason;
      if (!CheckEvaluation(lifetime, out checkFailedReason))
        LicenseWentOff(checkFailedReason);
    }

    public virtual string GetSubmitFeedbackUrl()
    {
      // The query carries product name, build, the standard time zone name and an eval flag. The
      // flag is true unless published license information exists in a non-evaluation mode.
      string curTimeZone = TimeZone.CurrentTimeZone.StandardName;
      ILicenseInformation licenseInfo = myLicenseInformation.Value;
      bool isUserLicense = licenseInfo != null && !(licenseInfo.LicenseMode == LicenseMode.EVALUATION);

      return string.Format("http://www.vendor.example/feedback/feedback.jsp?product={0}&build={1}&timezone={2}&eval={3}",
        myDescriptor.ProductName, myDescriptor.ProductVersion.ToString(), curTimeZone, isUserLicense ? false : true);
    }

    protected virtual void RequestFeedback(int nDays)
    {
      using (var form = new ProductBaseForm(new EvaluationFeedbackControl(myDescriptor.ProductName, nDays), myDescriptor))
      {
        // The feedback page opens only when the dialog returns OK.
        if (form.ShowDialog(MainWindow) == System.Windows.Forms.DialogResult.OK)
          OpenUrl(GetSubmitFeedbackUrl());
      }
    }

    protected virtual void NotifyOfExpiration(int daysLeft)
    {
      using (var form = new ProductBaseForm(new EvaluationExpirationControl(daysLeft, this, myDescriptor), myDescriptor))
      {
        // Confirming the expiry notice opens the product's purchase URL.
        if (form.ShowDialog(MainWindow) == System.Windows.Forms.DialogResult.OK)
          OpenUrl(myDescriptor.BuyURL);
      }
    }

    protected void OpenUrl(string url)
    {
      // Null, empty or non-absolute URLs are ignored without error.
      if (string.IsNullOrEmpty(url)) return;

      Uri uri;
      if (Uri.TryCreate(url, UriKind.Absolute, out uri))
        myOpensUri.OpenUri(uri);
    }

    protected virtual bool CheckUserLicense(LicenseData data, FileSystemPath licenseLocation, out string rejectReason)
    {
      LicenseCheckResult checkResult;
      // Check() runs once and its result is reused below; when data is null the assignment is
      // skipped and the same "no valid license" reason is given.
      if (data == null || (checkResult = data.Check()) == LicenseCheckResult.LICENSE_INVALID)
      {
        rejectReason = string.Format("No valid license for {0} found at {1}", myDescriptor.ProductName, licenseLocation);
        Log("User license check failed: {0}", rejectReason);
        return false;
      }

      if (checkResult == LicenseCheckResult.LICENSE_EXPIRED)
      {
        rejectReason = string.Format("User license expired on {0}", data.ExpirationDate);
        Log("User license check failed: {0}", rejectReason);
        return false;
      }

      // Results other than valid, invalid and expired fail with the message carried by the result.
      if (checkResult != LicenseCheckResult.LICENSE_VALID)
      {
        rejectReason = checkResult.Message;
        Log("User license check failed: {0}", rejectReason);
        return false;
      }

      rejectReason = null;
      Log("User license check ok");
      return true;
    }

    protected virtual bool ShowLicenseAgreement(ILicenseInformation licenseInfo)
    {
      // Only local user licenses have an agreement to show.
      if (licenseInfo.LicenseMode != LicenseMode.LOCAL) return true;

      LicenseData data = licenseInfo.UserLicense;
      string licenseAgreementUserName = mySettingsTable.GetString(LICENSE_AGREEMENT_SHOWN_USER);
      string licenseAgreementType = mySettingsTable.GetString(LICENSE_AGREEMENT_SHOWN_TYPE);

      // Skipped when this user name and license type were recorded before. SaveNewLicense writes
      // that record, so acceptance is remembered only once the license has been saved.
      if (licenseAgreementUserName == data.UserName && licenseAgreementType == data.LicenseType.ToString())
        return true;

      string agreementContent = myLicenseSupport.GetLicenseAgreement(data.LicenseType);
      // A license type without agreement text counts as accepted.
      if (agreementContent == null) return true;

      using (var licenseAgreement = new LicenseAgreementForm(myDescriptor, data.LicenseType.ToString(), agreementContent, myOpensUri))
      {
        return licenseAgreement.ShowDialog(MainWindow) == System.Windows.Forms.DialogResult.OK;
      }
    }

    /// <summary>
    /// The most important method. This method is called after <see cref="CheckLicense"/> to
    /// accept new license and save all changes.
    /// </summary>
    /// <param name="temporaryLifetimeDefinition">Lifetime of check process</param>
    /// <param name="newLicense">New license information</param>
    protected virtual void SaveNewLicense(LifetimeDefinition temporaryLifetimeDefinition, ILicenseInformation newLicense)
    {
      // The old edition is read before the information is replaced; the edition comparison below
      // needs it.
      ProductEdition oldPe = myLicenseInformation.Value.Edition;
      ProductEdition newPe = newLicense.Edition;

      Log("Save new license. oldEdition: {0}, newEdition: {1}", oldPe, newPe);

      // Moving to the next slot terminates the previous license's slot and the temporary lifetime
      // chained to it. This lifetime is then ended when the new slot ends.
      myLicenseLifetimes.Next(lifetime => lifetime.AddAction(temporaryLifetimeDefinition.Terminate));

      myLicenseInformation.SetValue(newLicense);

      // The table is null only without license support; in that case only the in-memory properties
      // change.
      if (mySettingsTable != null)
      {
        mySettingsTable.SetString(LICENSE_MODE, newLicense.LicenseMode.ToString());
        LicenseData userLicense = newLicense.UserLicense;
        if (myLicenseSupport != null && userLicense != null)
        {
          myLicenseSupport.SaveLicense(userLicense, mySettingsTable);

          mySettingsTable.SetString(LICENSE_AGREEMENT_SHOWN_USER, userLicense.UserName);
          mySettingsTable.SetString(LICENSE_AGREEMENT_SHOWN_TYPE, userLicense.LicenseType.ToString());
        }

        mySettingsTable.SetString(CUSTOM_LICENSE_SERVER_URL, newLicense.CustomLicenseServerUrl);
        mySettingsTable.SetBoolean(USE_CUSTOM_LICENSE_SERVER_URL, newLicense.UseCustomLicenseServerUrl);
        EncryptionUtil.SetEncryptedString(mySettingsTable, PERMANENT_TICKET, newLicense.PermanentTicket);
        EncryptionUtil.SetEncryptedString(mySettingsTable, PERMANENT_TICKET_EMAIL, newLicense.PermanentTicketEmail);

        // All keys above are written first and then saved together.
        mySettingsTable.Save();
      }

      // On an edition change the edition is stored under the product registry key. A null old
      // edition skips this step.
      if (oldPe != newPe && oldPe != null)
      {
        newPe.RegistrySaveProductEdition(myFullProductRegistryKey);
        // Drop the edition (and possibly fire property change) for a moment, so that all components,
        // depending on this property, will be reinitialized. 
        myProductEditionValue.SetValue(JetBrains.UI.Application.ProductEditionValue.LicenseCheckFailed);
      }
      // Runs on every save, so subscribers always see a licensed value afterwards.
      myProductEditionValue.SetValue(JetBrains.UI.Application.ProductEditionValue.CreateLicensedValue(newPe));
    }

    public virtual string GetCurrentLicenseServerInfo()
    {
      // A floating license accepted because of a recent server access has no client until the
      // background check succeeds.
      if (myLicenseServerClient == null)
        return "License server was used less than 48hrs ago. Connecting...";

      return string.Format("License server at {0} is used", myLicenseServerClient.LicenseServerUrl);
    }

    /// <summary>
    /// Builds a new object on each call from the stored settings, trial state and license data;
    /// callers change the copy they get.
    /// </summary>
    protected virtual LicenseInformation GetLicenseInformation()
    {
      ILicenseSupport licenseSupport = myLicenseSupport;
      if (licenseSupport == null)
      {
        return new LicenseInformation(this) { LicenseMode = LicenseMode.ANONYMOUS };
      }

      if (mySettingsTable == null)
      {
        // Opened under HKEY_CURRENT_USER with the product key and environment suffix, and loaded
        // once; later calls reuse it.
        var st = new RegistrySettingsTable(Registry.CurrentUser, myFullProductRegistryKey, myEnvironmentSuffix, new SettingsTable());
        st.Load();
        mySettingsTable = st;
      }

      var retVal = new LicenseInformation(this);

      // A missing stored mode reads as NONE.
      string licenseModeStr = mySettingsTable.GetString(LICENSE_MODE, LicenseMode.NONE.ToString());
      retVal.LicenseMode = licenseModeStr.ToEnumSafe(retVal.LicenseMode);

      // EvaluationStatus holds a negative code or the days left: -1 no trial period, -2 trial info
      // missing, -3 not started, -4 used up. With a period of 30 days and a start 12 days ago it
      // is 18; after 30 days it is 0, stored as -4.
      if (licenseSupport.FreeTrialPeriod <= 0)
        retVal.EvaluationStatus = -1;
      else
      {
        FreeEvaluationInfo freeTrialInfo = FreeEvaluationInfo.GetFreeTrialInfo(licenseSupport.ProductGuid, TrialRootKeyName);
        if (freeTrialInfo == null)
          retVal.EvaluationStatus = -2;
        else if (freeTrialInfo.IsNotStarted)
          retVal.EvaluationStatus = -3;
        else
        {
          DateTime curDate = DateTime.Now;
          int freeEvaluationDaysLeft = licenseSupport.FreeTrialPeriod - (curDate - freeTrialInfo.TrialStart).Days;
          if (freeEvaluationDaysLeft <= 0)
            retVal.EvaluationStatus = -4;
          else
            retVal.EvaluationStatus = freeEvaluationDaysLeft;
        }
      }

      retVal.UserLicense = licenseSupport.LoadLicense(mySettingsTable, myInstallDir);
      // When no mode has been chosen but a user license is stored, local mode is assumed.
      if (retVal.LicenseMode == LicenseMode.NONE || retVal.LicenseMode == LicenseMode.CHOOSE_MODE)
      {
        if (retVal.UserLicense != null)
          retVal.LicenseMode = LicenseMode.LOCAL;
      }

      retVal.CustomLicenseServerUrl = mySettingsTable.GetString(CUSTOM_LICENSE_SERVER_URL, "");
      retVal.UseCustomLicenseServerUrl = mySettingsTable.GetBoolean(USE_CUSTOM_LICENSE_SERVER_URL, false);

      // A local license defines the edition itself; any other mode reads the edition last stored
      // in the registry.
      if (retVal.LicenseMode == LicenseMode.LOCAL && retVal.UserLicense != null)
        retVal.Edition = retVal.UserLicense.GetEdition(licenseSupport, myDescriptor);
      else
        retVal.Edition = ProductEdition.RegistryLoadProductEdition(myFullProductRegistryKey, myDescriptor.AllAssembliesXml);
       
      retVal.PermanentTicket = EncryptionUtil.GetEncryptedString(mySettingsTable, PERMANENT_TICKET, "");
      retVal.PermanentTicketEmail = EncryptionUtil.GetEncryptedString(mySettingsTable, PERMANENT_TICKET_EMAIL, "");
      return retVal;
    }

    /// <summary>
    /// Terminates all license lifetimes (all pending threads and the floating license)
    /// Equals to logoff and exit
    /// </summary>
    public virtual void ShutdownProduct()
    {
      // Registered on the end of the allowed period and also called when the user cancels a
      // required license dialog.
      Log("Shutdown product");
      myLicenseInformation.SetValue(new LicenseInformation(this));
      myProductEditionValue.SetValue(JetBrains.UI.Application.ProductEditionValue.LicenseCheckFailed);

      // Terminating the current slot ends the license's temporary lifetime, and with it pending
      // retries, rechecks and the server client bound there.
      if (myLicenseLifetimes != null)
        myLicenseLifetimes.TerminateCurrent();
    }

    /// <summary>
    /// Something went wrong. Propmpt user to re-enter license
    /// </summary>
    public virtual void LicenseWentOff(string licenseWentOffReason)
    {
      // Background threads call this, so the dialog is marshalled through the invocator and
      // dropped once checks are no longer allowed.
      myInvocator.ExecuteOrQueue(myCheckAllowedLifetime, "LicenseWentOff", () =>
      {
        Log("License went off: {0}", licenseWentOffReason);
        EnterLicense(false, licenseWentOffReason);
      });
    }

    /// <summary>
    /// Launch license UI
    /// </summary>
    public virtual bool ShowLicense()
    {
      // Opens the dialog as informational and returns true only if a changed license was checked
      // and saved.
      return EnterLicense(true, null);
    }

    [CanBeNull]
    protected virtual
    LicenseInformation ShowLicenseInformation(bool isLicenseValid, string reason, LicenseInformation licenseInfo)
    {
      // Returns null on cancel. Otherwise it returns fresh stored information overlaid with the
      // dialog's mode, edition, server settings and the input's evaluation status.
      using (var form = new ProductBaseForm(myDescriptor))
      {
        var control = new LicenseInformationControl(isLicenseValid, reason, licenseInfo, licenseInfo.IsEvaluationAvailable,
                                                    myDescriptor, myOpensUri);
        form.InnerControl = control;
        if (form.ShowDialog(MainWindow) != System.Windows.Forms.DialogResult.OK)
          return null;

        var newLicense = GetLicenseInformation();
        newLicense.LicenseMode = control.LicenseMode;
        newLicense.Edition = control.Edition;
        newLicense.EvaluationStatus = licenseInfo.EvaluationStatus;

        string licenseKey = control.LicenseString;
        string userName = control.UserName;

        // A new user license is built only when both a name and a key were entered; otherwise the
        // stored one is kept.
        if (!string.IsNullOrEmpty(userName) && !string.IsNullOrEmpty(licenseKey))
        {
          newLicense.UserLicense = myLicenseSupport.CreateLicenseData(licenseKey, userName, string.Empty);
        }

        newLicense.CustomLicenseServerUrl = control.CustomServerUrl;
        newLicense.UseCustomLicenseServerUrl = control.UseCustomServerUrl;
        
        return newLicense;
      }
    }

    // returns false if license check was canceled
    protected virtual bool EnterLicense(bool isInformational, string reason)
    {
      var cur = (LicenseInformation) myLicenseInformation.Value;

      // Because of this default, message is never empty here, so informational calls always take
      // the switch. Modes outside the four cases keep the default text.
      string message = string.IsNullOrEmpty(reason) ? "Modify license information": reason;
      if (isInformational && !string.IsNullOrEmpty(message))
      {
        switch (cur.LicenseMode)
        {
          case LicenseMode.EVALUATION:
            message = string.Format("Using free evaluation, {0}", cur.GetEvaluationLicenseInfo());
            break;
          case LicenseMode.LOCAL:
            message = "Using valid license for specified user name";
            break;
          case LicenseMode.FLOATING:
            message = "Using valid license from license server";
            break;
          case LicenseMode.PERMANENT_TICKET:
            message = string.Format("Using permanent license issued for {0}", cur.PermanentTicketEmail);
            break;
        }
      }

      // Only the first dialog of an informational call shows the license as valid; after a failed
      // check it is shown as invalid.
      bool isLicenseValid = isInformational;
      LicenseInformation newLicense = cur;
      while (true)
      {
        newLicense = ShowLicenseInformation(isLicenseValid, message, newLicense);
        // Cancelling an informational dialog leaves everything running. Cancelling a required one
        // shuts the product down.
        if (newLicense == null)
        {
          if (isInformational)
          {
            return false;
          }
          ShutdownProduct();
          return false;
        }

        // An unchanged informational dialog does nothing. An unchanged required one with the same
        // local user license opens the dialog again instead of checking a license that already
        // failed.
        if (cur.Equals(newLicense))
        {
          if (isInformational)
            return false;

          if (cur.LicenseMode == LicenseMode.LOCAL && cur.UserLicense != null && cur.UserLicense.Equals(newLicense.UserLicense))
          {
            if (message == null)
              message = "You have to enter another license or switch to license server";
            continue;
          }
        }

        isLicenseValid = false;
        LifetimeDefinition temporaryLifetimeDefinition = Lifetimes.Define(myCheckAllowedLifetime);
        // Passing true forces floating mode to contact the server now. The failure reason becomes
        // the next dialog's message, and the loop repeats.
        if (CheckLicense(temporaryLifetimeDefinition, newLicense, true, out message))
        {
          SaveNewLicense(temporaryLifetimeDefinition, newLicense);
          return true;
        }
        temporaryLifetimeDefinition.Terminate();
        
      }
    }



  }
}
