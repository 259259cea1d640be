/*
 * Keeps a single suspended flag for the product, stores it in the current user's registry and lets
 * command-line keys set it at start-up; a companion component turns the flag into a start-up
 * verdict. The constructor builds the guarded property first, then binds it to the registry, then
 * applies the command line, so a command-line value overrides the stored one and is written back
 * through the binding. Suspend, Resume and ToggleSuspended only change that same property.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using JetBrains.Application.Env;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Annotations;

namespace JetBrains.Application.Env.Components
{
  /// <summary>
  /// All the actions (affect) that modify the <see cref="IsSuspended"/> go through here.
  /// </summary>
  [EnvironmentComponent(Sharing.Product)]
  public class SuspendResume
  {
    /// <summary>
    /// Starts false, but after construction holds the registry value and any command-line override.
    /// </summary>
    [NotNull] public readonly Property<bool> IsSuspended;


    internal const string CmdLineResumeInternal = "Resume";
    public static readonly string CmdLineResume = CmdLineResumeInternal;

    internal const string CmdLineSuspendInternal = "Suspend";
    public static readonly string CmdLineSuspend = CmdLineSuspendInternal;

    public static readonly string RegistryDataName_IsSuspended = "IsSuspended";


    public SuspendResume(
      Lifetime lifetime,
      [Optional, CanBeNull] IProductCommandLine productCommandLine,
      [NotNull] ProductSettingsLocation productSettingsLocation,
      [NotNull] IThreading threading)
    {
      if (productSettingsLocation == null) throw new ArgumentNullException("productSettingsLocation");
      if (threading == null) throw new ArgumentNullException("threading");

      IsSuspended = new Property<bool>(lifetime, "IsSuspended", false).EnsureGuarded(lifetime, threading.ReentrancyGuard);

      Init_Registry(lifetime, productSettingsLocation);

      if (productCommandLine != null)
        Init_CommandLine(productCommandLine);
    }


    private void Init_Registry([NotNull] Lifetime lifetime, [NotNull] ProductSettingsLocation productSettingsLocation)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (productSettingsLocation == null) throw new ArgumentNullException("productSettingsLocation");

      var propertyRegistry = RegistryValueProperty.CreatePassive(lifetime, Registry.CurrentUser,
        productSettingsLocation.GetProductRegistryKey(ProductSettingsLocationFlag.ThisProductThisVersionThisEnvironment),
        RegistryDataName_IsSuspended, false);

      // Bidirectional: a stored true suspends the product at start-up, and every later change,
      // including Suspend or Resume, is written back to the registry.
      PropertyBinding.CreateBidirectional(lifetime, propertyRegistry, IsSuspended);
    }


    private void Init_CommandLine([NotNull] IProductCommandLine productCommandLine)
    {
      if (productCommandLine == null) throw new ArgumentNullException("productCommandLine");

      // Both keys may be given; Resume is applied last, so for example Suspend plus Resume leaves
      // the flag false.
      if (productCommandLine.IsKeyDefined(CmdLineSuspend, false))
        IsSuspended.SetValue(true, null);

      if (productCommandLine.IsKeyDefined(CmdLineResume, false))
        IsSuspended.SetValue(false, null);
    }


    [Guard(Rgc.Guarded)] public void Suspend()
    {
      // Setting the property also updates the registry through the binding made in Init_Registry.
      IsSuspended.Value = true;
    }

    [Guard(Rgc.Guarded)] public void Resume()
    {
      IsSuspended.Value = false;
    }

    [Guard(Rgc.Guarded)] public void ToggleSuspended()
    {
      IsSuspended.Value = !IsSuspended.Value;
    }
  }


  /// <summary>
  /// Monitors the <see cref="SuspendResume.IsSuspended"/>.
  /// </summary>
  [EnvironmentComponent(Sharing.Product)]
  public class SuspendResumeProductCanBeStarted : IProductCanBeStarted
  {
    private readonly SuspendResume mySuspendResume;


    public SuspendResumeProductCanBeStarted([NotNull] SuspendResume suspendResume)
    {
      if (suspendResume == null) throw new ArgumentNullException("suspendResume");
      mySuspendResume = suspendResume;
    }

    double IProductCanBeStarted.Priority
    {
      get
      {
        // after other initial settings but before anything else is done in the product
        return ProductCanBeStartedPriorityThresholds.UserSuspend; 
      }
    }


    IProperty<ProductCanBeStartedVerdict> IProductCanBeStarted.CreateCanBeStarted(Lifetime lifetime)
    {
      // Derived property: it is recomputed on each flag change, so suspending turns the verdict
      // negative and resuming turns it affirmative again.
      return mySuspendResume.IsSuspended.Select(lifetime, "CanBeStarted", (bool isSuspended) =>
      {
        return isSuspended
          ? ProductCanBeStartedVerdict.NegativePermanentGraceful("The product has been suspended.")
          : ProductCanBeStartedVerdict.Affirmative("The product is not suspended.");
      });
    }
  }
}
