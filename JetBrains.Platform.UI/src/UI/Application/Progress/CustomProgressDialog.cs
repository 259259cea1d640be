/*
 * Presents a progress dialog to callers as a set of observable properties that are checked to be
 * used on their creating thread, and shows a JetProgressWnd only while IsRunningEffective is true.
 * A change of IsRunning reaches IsRunningEffective through a deferred binding with a half-second
 * delay. While that is true, the window is created, the settable properties flow into it, and its
 * handle and cancel state flow back out. Ending that run disposes the window and freezes
 * IsRunning. Dispose terminates the root lifetime that owns every binding.
 */
using System;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using StandardPreconditions = JetBrains.DataFlow.StandardPreconditions;


namespace JetBrains.UI.Application.Progress
{
  public class CustomProgressDialog: IDisposable
  {
    /// <summary>
    /// Root lifetime that owns the deferred binding and the IsRunningEffective subscription; only
    /// Dispose terminates it.
    /// </summary>
    private readonly ObsoleteLifetimeAndDefinitionAtTheSameTime DisposablesGlobal = (ObsoleteLifetimeAndDefinitionAtTheSameTime)Lifetimes.Define(EternalLifetime.Instance);
    /// <summary>
    /// The token is static, so it is shared by all dialogs, and only code holding it can write
    /// IsUserCanceled and WindowHandle. Outside callers can only read those two properties.
    /// </summary>
    [NotNull]
    private static readonly StandardPreconditions.ReadonlyToken myReadonly = new StandardPreconditions.ReadonlyToken("CustomProgressDialog");
    public readonly IProperty<string> DescriptionLine1 = new Property<string>("DescriptionLine1", "Calculating…").EnsureThisThread();
    public readonly IProperty<string> DescriptionLine2 = new Property<string>("DescriptionLine2", "").EnsureThisThread();
    public readonly IProperty<bool> IsCancelable = new Property<bool>("IsCancelable", false).EnsureThisThread();
    public readonly IProperty<bool> IsRunning = new Property<bool>("IsRunning").EnsureThisThread();
    private readonly IProperty<bool> IsRunningEffective = new Property<bool>("IsRunningEffective").EnsureThisThread();
    public readonly IProperty<bool> IsUserCanceled = new Property<bool>("IsUserCanceled").EnsureThisThread().EnsureReadonly(myReadonly);
    public readonly IProperty<string> Title = new Property<string>("Title", "Progress").EnsureThisThread();
    /// <summary>
    /// Progress is a fraction, so values outside 0 to 1 are refused; for example, 0.5 means half
    /// done.
    /// </summary>
    public readonly IProperty<double> Value = new Property<double>("Value").EnsureThisThread().EnsureNotOutside(0, 1);
    public readonly IProperty<IntPtr> WindowHandle = new Property<IntPtr>("WindowHandle").EnsureThisThread().EnsureReadonly(myReadonly);

    #region Constructors

    public CustomProgressDialog([NotNull] IApplicationDescriptor product, [CanBeNull] IWin32Window parentwin)
    {
      InitRunning(product, parentwin);
    }

    #endregion

    #region Private Methods

    private void InitRunning([NotNull] IApplicationDescriptor product, [CanBeNull] IWin32Window parentwin)
    {
      // IsRunning feeds IsRunningEffective after a 0.5 second delay, so the window is not created
      // at once for short work.
      var debouncedRunningInit = new PropertyBindingDeferred<bool>(DisposablesGlobal, IsRunning, IsRunningEffective, TimeSpan.FromSeconds(0.5));
      // Each change of IsRunning is sent to the deferred binding's commit input as the negation of
      // the new value: a change to false sends true, and a change to true sends false.
      IsRunning.Change.FlowInto(DisposablesGlobal, debouncedRunningInit.IncomingCommit, args => !args.GetNewOrNull());
      IsRunningEffective.WhenTrue(DisposablesGlobal, lifetimeRun =>
      {
        // When the run ends, IsRunning is frozen, so a dialog instance can run at most once.
        lifetimeRun.AddAction(() => IsRunning.Freeze("This implementation could not be reused."));
        var wnd = new JetProgressWnd(parentwin, product);
        lifetimeRun.Add(wnd);
        // Cancelability is locked only for this run, because the window reads it when shown.
        IsCancelable.Freeze(lifetimeRun, "This setting cannot be changed when the progress is running.");
        Title.FlowInto(lifetimeRun, wnd.Title);
        DescriptionLine1.FlowInto(lifetimeRun, wnd.DescriptionLine1);
        DescriptionLine2.FlowInto(lifetimeRun, wnd.DescriptionLine2);
        Value.FlowInto(lifetimeRun, wnd.Value);
        IsCancelable.FlowInto(lifetimeRun, wnd.IsCancelable);
        // Creates the native control now, so the Handle read on the next line is a real window
        // handle.
        wnd.CreateControl();
        WindowHandle.SetValue(lifetimeRun, wnd.Handle, myReadonly);
        // The canceled flag is reset to false before the window's flag is bound back into it.
        IsUserCanceled.SetValue(false, myReadonly);
        wnd.IsUserCanceled.FlowIntoReadonly(lifetimeRun, IsUserCanceled, myReadonly);
        wnd.Show(parentwin);
      });
    }

    #endregion

    #region IDisposable Members

    public void Dispose()
    {
      DisposablesGlobal.Terminate();
    }

    #endregion
  }
}
