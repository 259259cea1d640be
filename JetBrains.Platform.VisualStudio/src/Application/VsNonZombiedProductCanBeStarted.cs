/*
 * Tracks whether the Visual Studio shell offers a usable, non-zombie site and turns this into a
 * start-up verdict. An unguarded property is set on the constructing thread when the lifetime
 * starts and each time the shell's zombie property changes. Its changes flow into a guarded
 * property through the threading reentrancy guard. CreateCanBeStarted maps the guarded value to a
 * verdict. Only holders of the private read-only token can set either property.
 */
using System;
using EnvDTE;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Env;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.VsIntegration.Interop.Declarations;
using Microsoft.VisualStudio.Shell.Interop;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;
using DataFlowEx = JetBrains.Application.DataFlowEx;
using StandardPreconditions = JetBrains.DataFlow.StandardPreconditions;
using VsShell = JetBrains.VsIntegration.Interop.Declarations.VsShell;

namespace JetBrains.VsIntegration.Application
{
  [EnvironmentComponent(Sharing.Common)]
  public class VsNonZombiedProductCanBeStarted : IProductCanBeStarted
  {
    [NotNull]
    public readonly IProperty<IServiceProvider> SiteNonZombiedUnguarded;

    [NotNull]
    public readonly IProperty<IServiceProvider> SiteNonZombiedGuarded;

    public VsNonZombiedProductCanBeStarted([NotNull] Lifetime lifetime, [NotNull] RawVsServiceProvider rsp, [NotNull] IThreading threading)
    {
      if(lifetime == null)
        throw new ArgumentNullException("lifetime");
      if(rsp == null)
        throw new ArgumentNullException("rsp");
      if(threading == null)
        throw new ArgumentNullException("threading");

      IServiceProvider sp = rsp.Value;

      // The value can be set only from the constructing thread and only with myReadonlyToken.
      SiteNonZombiedUnguarded = PropertyValidatorFluent.EnsureReadonly(PropertyValidatorFluent.EnsureThisThread(new Property<IServiceProvider>(lifetime, "SiteNonZombied")), myReadonlyToken);
      SiteNonZombiedGuarded = PropertyValidatorFluent.EnsureReadonly(DataFlowEx.EnsureGuarded(new Property<IServiceProvider>(lifetime, "SiteNonZombied(Guarded("), lifetime, threading.ReentrancyGuard), myReadonlyToken);
      // Forwards changes from the unguarded property into the guarded one through the reentrancy
      // guard, so that subscribers of the guarded property are notified under the guard.
      DataFlowEx.FlowIntoGuarded_NoReplay(SiteNonZombiedUnguarded, lifetime, SiteNonZombiedGuarded, threading.ReentrancyGuard, myReadonlyToken, true);

      // The site counts as present only while the shell is not a zombie and DTE can be obtained;
      // otherwise the value becomes null.
      Action FSync = () => SiteNonZombiedUnguarded.SetValue(!(IVsServiceProviderEx.IVsShell(sp).GetProperty<bool>(VsShell.VSSPROPID.VSSPROPID_Zombie) || IServiceProviderEx.TryGetService<SDTE, DTE>(sp) == null) ? sp : null, myReadonlyToken);
      // Evaluates the site now and sets it back to null when the lifetime ends, so consumers see
      // it disappear.
      lifetime.AddBracket(FSync, () => SiteNonZombiedUnguarded.SetValue(null, myReadonlyToken));

      // Re-evaluates the site when the zombie property changes, for example when the shell leaves
      // the zombie state after startup.
      IVsServiceProviderEx.IVsShell(sp).AdviseShellPropertyChanges(lifetime, (vsspropid, o) =>
      {
        if(vsspropid == VsShell.VSSPROPID.VSSPROPID_Zombie)
          FSync();
      });
    }

    double IProductCanBeStarted.Priority
    {
      get { return ProductCanBeStartedPriorityThresholds.EnvironmentReady; }
    }

    IProperty<ProductCanBeStartedVerdict> IProductCanBeStarted.CreateCanBeStarted(Lifetime lifetime)
    {
      // A null site gives a temporary negative verdict, and the verdict turns affirmative once the
      // site becomes available.
      return IPropertyEx.Select(SiteNonZombiedGuarded, lifetime, "ToVerdict", (IServiceProvider site) => site != null ? ProductCanBeStartedVerdict.Affirmative("VS Site OK.") : ProductCanBeStartedVerdict.NegativeTemporary("VS Site Object Missing"));
    }

    /// <summary>
    /// Shared by all instances and used in every SetValue call above.
    /// </summary>
    private static readonly StandardPreconditions.ReadonlyToken myReadonlyToken = new StandardPreconditions.ReadonlyToken("VsNonZombiedProductCanBeStarted");
  }
}
