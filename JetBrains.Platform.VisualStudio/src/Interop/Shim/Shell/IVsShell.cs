/*
 * Wraps the shell's COM interface in a value type that checks each call's HRESULT and exposes
 * typed shell properties. Edition, SubEdition and InstallDir read through GetProperty, which casts
 * the returned variant to the requested type. The two Advise methods create private sink objects
 * that subscribe to shell broadcast messages or property changes for the span of a Lifetime. Each
 * sink passes every callback on to a handler supplied by the caller.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Util;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.Interop.Shim.Shell
{
  /// <summary>
  /// A default instance, such as default(IVsShell), has a null Raw. Members that talk to the shell
  /// go through RawNotNull, so such an instance fails with a NullReferenceException whose message
  /// names the type.
  /// </summary>
  public struct IVsShell
  {
    [CanBeNull]
    public readonly Microsoft.VisualStudio.Shell.Interop.IVsShell Raw;

    public IVsShell([NotNull] Microsoft.VisualStudio.Shell.Interop.IVsShell raw)
    {
      if (raw == null) throw new ArgumentNullException("raw");
      Raw = raw;
    }

    [NotNull]
    public Microsoft.VisualStudio.Shell.Interop.IVsShell RawNotNull
    {
      get
      {
        if (Raw == null)
          throw new NullReferenceException(string.Format("The raw {0} interface is Null.", GetType().Name));
        return Raw;
      }
    }

    /// <summary>
    /// Gets the Visual Studio edition.
    /// Use VSCONSTANTS.VsProductEdition.<c>xxx</c>.
    /// </summary>
    public int Edition
    {
      get { return GetProperty<int>(VSSPROPID.VSSPROPID_SKUEdition); }
    }

    /// <summary>
    /// Gets the Visual Studio sub edition.
    /// </summary>
    public int SubEdition
    {
      get { return GetProperty<int>(VSSPROPID.VSSPROPID_SubSKUEdition); }
    }

    /// <summary>
    /// Gets the Visual Studio installation directory.
    /// </summary>
    public string InstallDir
    {
      get { return GetProperty<string>(VSSPROPID.VSSPROPID_InstallDirectory); }
    }

    public void AdviseBroadcastMessages(
      [NotNull] Lifetime lifetime,
      [NotNull] Action<uint, IntPtr, IntPtr> handler)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (handler == null) throw new ArgumentNullException("handler");
      // The sink is not stored here. The advise and unadvise closures it registers on the lifetime
      // reference it, and the shell is handed the sink itself when it advises.
      new BroadcastMessageSink(lifetime, RawNotNull, handler);
    }

    public void AdviseShellPropertyChanges(
      [NotNull] Lifetime lifetime,
      [NotNull] Action<VSSPROPID, object> handler)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");

      if (handler == null) throw new ArgumentNullException("handler");
      new ShellPropertyChangesSink(lifetime, RawNotNull, handler);
    }

    /// <summary>
    /// This unboxes the variant with a direct cast, so TValue must match the runtime type the shell
    /// returns. Asking for int from a property that comes back as a string throws
    /// InvalidCastException.
    /// </summary>
    public TValue GetProperty<TValue>(VSSPROPID prop)
    {
      object result;
      HResultHelpers.Assert(RawNotNull.GetProperty((int)prop, out result),
        "Could not get the VS Shell property.");
      return (TValue)result;
    }

    /// <summary>
    /// The guid is a by-value parameter, so passing it by ref to the shell cannot change the
    /// caller's copy. The "B" format writes it in braces with hyphens in the error message.
    /// </summary>
    public Microsoft.VisualStudio.Shell.Interop.IVsPackage LoadPackage(Guid guid)
    {
      Microsoft.VisualStudio.Shell.Interop.IVsPackage result;
      HResultHelpers.Assert(RawNotNull.LoadPackage(ref guid, out result),
        string.Format("Could not load the package {0}.", guid.ToString("B")));
      return result;
    }

    /// <summary>
    /// Bridges IVsBroadcastMessageEvents to a delegate, and sets up its whole subscription in the
    /// constructor.
    /// </summary>
    private class BroadcastMessageSink : IVsBroadcastMessageEvents
    {
      private readonly Action<uint, IntPtr, IntPtr> myHandler;

      public BroadcastMessageSink(
        [NotNull] Lifetime lifetime,
        [NotNull] Microsoft.VisualStudio.Shell.Interop.IVsShell shell,
        [NotNull] Action<uint, IntPtr, IntPtr> handler)
      {
        if (lifetime == null) throw new ArgumentNullException("lifetime");
        if (shell == null) throw new ArgumentNullException("shell");
        if (handler == null) throw new ArgumentNullException("handler");

        myHandler = handler;

        // The cookie is a local captured by both closures. The opening closure receives it from
        // AdviseBroadcastMessages and the closing one passes the same value to
        // UnadviseBroadcastMessages, so unadvising depends on advising having run first.
        uint cookie = 0;
        lifetime.Add(Disposable.CreateBracket_FinalizableSingleThreaded("IVsBroadcastMessageEvents",
                  () => HResultHelpers.Assert(
                          shell.AdviseBroadcastMessages(this, out cookie),
                          "Could not listen to VS Shell broadcast messages."),
                  () => HResultHelpers.Assert(
                          shell.UnadviseBroadcastMessages(cookie),
                          "Could not stop listening to VS Shell broadcast messages."),
                  null));
      }

      int IVsBroadcastMessageEvents.OnBroadcastMessage(
        uint msg, IntPtr wParam, IntPtr lParam)
      {
        // Handler exceptions are logged and S_OK is still returned, so a failing subscriber never
        // raises an exception back into the shell's COM call.
        try
        {
          myHandler(msg, wParam, lParam);
        }
        catch (Exception ex)
        {
          JetBrains.Util.Logger.LogException(ex);
        }
        return VSConstants.S_OK;
      }
    }


    /// <summary>
    /// Mirrors BroadcastMessageSink for IVsShellPropertyEvents, with the same advise/unadvise
    /// pairing bound to the lifetime and the same shared cookie.
    /// </summary>
    private class ShellPropertyChangesSink : IVsShellPropertyEvents
    {
      private readonly Action<VSSPROPID, object> myFHandler;

      public ShellPropertyChangesSink(
        [NotNull] Lifetime lifetime,
        [NotNull] Microsoft.VisualStudio.Shell.Interop.IVsShell shell,
        [NotNull] Action<VSSPROPID, object> FHandler)
      {
        if (lifetime == null)
          throw new ArgumentNullException("lifetime");
        if (shell == null)
          throw new ArgumentNullException("shell");
        if (FHandler == null)
          throw new ArgumentNullException("FHandler");

        myFHandler = FHandler;
        uint cookie = 0;
        lifetime.Add(Disposable.CreateBracket_FinalizableSingleThreaded("IVsShellPropertyEvents",
                  () => HResultHelpers.Assert(
                          shell.AdviseShellPropertyChanges(this, out cookie),
                          "Could not listen to VS Shell property changes."),
                  () => HResultHelpers.Assert(
                          shell.UnadviseShellPropertyChanges(cookie),
                          "Could not stop listening to VS Shell property changes."),
                  null));
      }

      int IVsShellPropertyEvents.OnShellPropertyChange(int propid, object var)
      {
        try
        {
          // The raw int property id is cast to VSSPROPID without a check. An id with no named
          // member still reaches the handler as that numeric enum value.
          myFHandler((VSSPROPID)propid, var);
        }
        catch (Exception ex)
        {
          JetBrains.Util.Logger.LogException(ex);
        }
        return VSConstants.S_OK;
      }
    }
  }
}
