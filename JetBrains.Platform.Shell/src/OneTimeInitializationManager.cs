/*
 * Abstract base that decides at construction, without writing anything, whether the current user
 * needs one-time initialization, and logs when the answer is yes. Derived classes call
 * OneTimeInitialize. It repeats the check with marking enabled, so the registry records the user
 * as done, or it honours the ReInit command-line key. It then runs every handler, logging and
 * swallowing each handler's exception so later handlers still run. Subclasses decide whether
 * initialization is allowed and how a failed registry check is handled.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.Env.Components;
using JetBrains.Util;

namespace JetBrains.Application
{
  public abstract class OneTimeInitializationManager
  {
    public const string CommandLineForceReinitKey = "ReInit";
    [NotNull] private readonly IEnumerable<IOneTimeInitializationHandler> myHandlers;
    [NotNull] private readonly ProductSettingsLocation myProductSettingsLocation;
    [NotNull] protected readonly IApplicationDescriptor myProduct;
    [NotNull] private readonly IProductCommandLine myProductCommandLine;
    /// <summary>
    /// Captured before any marking happens, so it stays true for the whole session even after
    /// OneTimeInitialize records the user as initialized.
    /// </summary>
    private readonly bool myIsOneTimeInitializationRequiredForCurrentUser;

    protected OneTimeInitializationManager(
      [NotNull] IEnumerable<IOneTimeInitializationHandler> handlers,
      [NotNull] ProductSettingsLocation productSettingsLocation,
      [NotNull] IApplicationDescriptor product,
      [NotNull] IProductCommandLine productCommandLine)
    {
      myHandlers = handlers;
      myProductSettingsLocation = productSettingsLocation;
      myProduct = product;
      myProductCommandLine = productCommandLine;

      string identity = OneTimeInitializationChecker.GetActualIdentity(product);
      myIsOneTimeInitializationRequiredForCurrentUser = OneTimeInitializationChecker.IsInitializationNeeded(
        identity, false, OnCheckFailed, productSettingsLocation);

      if (myIsOneTimeInitializationRequiredForCurrentUser)
        Logger.LogMessage("OneTimeInitializationManager: doing one time initialization");
    }

    public bool IsOneTimeInitializationRequiredForCurrentUser
    {
      get { return myIsOneTimeInitializationRequiredForCurrentUser; }
    }

    protected abstract bool IsOneTimeInitAllowed { get; }

    protected void OneTimeInitialize()
    {
      if (!IsOneTimeInitAllowed)
        return;

      string identity = OneTimeInitializationChecker.GetActualIdentity(myProduct);
      // The registry check runs first and marks the user as done when it reports a need. Because
      // || short-circuits, the ReInit key is read only when the check returns false.
      bool bInitialize = OneTimeInitializationChecker.IsInitializationNeeded(identity, true, OnCheckFailed, myProductSettingsLocation) || myProductCommandLine.IsKeyDefined(CommandLineForceReinitKey);
      if (!bInitialize)
        return;

      Logger.LogMessage("OneTimeInitializationManager: First Start Initialization");
      // Handlers run in the order the enumerable yields them; a throwing handler does not stop the
      // rest.
      foreach (var handler in myHandlers)
      {
        try
        {
          handler.PerformOneTimeInitialization();
        }
        catch (Exception e)
        {
          Logger.LogException("One Time Initialization failed", e);
        }
      }
    }

    /// <summary>
    /// Passed as the failure callback during the base constructor, so an override can run before
    /// the derived constructor body has run.
    /// </summary>
    protected abstract void OnCheckFailed([NotNull] Exception exception);
  }
}
