/*
 * Wraps a shell window frame COM interface in a nullable value type whose equality compares the
 * wrapped reference. Calls to the frame pass through RawNotNull, which runs AssertNotNull first,
 * and their HRESULTs are checked through HResultsEx. TryGetWindowObjectKind and
 * TryQueryViewInterface return null on failure instead. AdviseInternal ties a frame event
 * subscription to a Lifetime.
 */
using System;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.UI.Interop;
using JetBrains.Util;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using JetBrains.VsIntegration.Interop.Events;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.Interop.Shim.Shell
{
  public struct IVsWindowFrame : IEquatable<IVsWindowFrame>
  {
    /// <summary>
    /// This field is left at its default, so its Raw is null. IsNull is true for it, and it equals
    /// any other instance whose Raw is null.
    /// </summary>
    public static readonly IVsWindowFrame Null;

    [CanBeNull]
    public Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame Raw;

    public IVsWindowFrame([NotNull] Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame raw)
    {
      if (raw == null) throw new ArgumentNullException("raw");
      Raw = raw;
    }

    /// <summary>
    /// Is the frame valid?
    /// </summary>
    public bool IsNotNull
    {
      get { return Raw != null; }
    }

    /// <summary>
    /// Is the frame not valid?
    /// </summary>
    public bool IsNull
    {
      get { return Raw == null; }
    }

    [NotNull]
    public Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame RawNotNull
    {
      get
      {
        AssertNotNull();
        return Raw;
      }
    }

    public static bool operator ==(IVsWindowFrame left, IVsWindowFrame right)
    {
      return left.Equals(right);
    }

    public static bool operator !=(IVsWindowFrame left, IVsWindowFrame right)
    {
      return !left.Equals(right);
    }

    [NotNull]
    public JetBrains.VsIntegration.Interop.Events.IVsWindowFrameNotify Advise([NotNull] Lifetime lifetime)
    {
      return new JetBrains.VsIntegration.Interop.Events.IVsWindowFrameNotify(lifetime, this);
    }

    /// <summary>
    /// Raise an exception if <see cref="Raw"/> is Null.
    /// </summary>
    public void AssertNotNull()
    {
      if (Raw == null)
        throw new NullReferenceException(string.Format("The raw {0} interface is Null.", GetType().Name));
    }

    public void CloseFrame(FRAMECLOSE grfSaveOptions)
    {
      HResultsEx.AssertSucceeded(RawNotNull.CloseFrame((uint)grfSaveOptions));
    }

    public Guid GetGuidProperty(VSFPROPID propid)
    {
      Guid result;
      HResultsEx.AssertSucceeded(RawNotNull.GetGuidProperty((int)propid, out result));
      return result;
    }

    /// <summary>
    /// This is a direct unboxing cast of the returned variant, so TValue must match its runtime
    /// type. Reading an int property as long throws InvalidCastException.
    /// </summary>
    public TValue GetProperty<TValue>(VSFPROPID propid)
    {
      object value;
      HResultsEx.AssertSucceeded(RawNotNull.GetProperty((int)propid, out value));
      return (TValue)value;
    }

    public void Hide()
    {
      HResultsEx.AssertSucceeded(RawNotNull.Hide(), "Could not hide the window frame.");
    }

    /// <summary>
    /// Is the frame on screen?
    /// </summary>
    public bool IsOnScreen()
    {
      int onScreen;
      HResultsEx.AssertSucceeded(RawNotNull.IsOnScreen(out onScreen));

      // The shell reports the state as an int flag, and any nonzero value, not only 1, counts as
      // on screen.
      return onScreen != 0;
    }

    /// <summary>
    /// Query if the view is visible
    /// </summary>
    /// <returns>True if visible</returns>
    public bool IsVisible()
    {
      // The HRESULT itself carries the answer. S_OK means visible, and any other code that gets
      // past the assertion, such as S_FALSE, returns false.
      var result = (HResults)RawNotNull.IsVisible();
      HResultsEx.Assert(result);
      return result == HResults.S_OK;
    }

    public void SetProperty<TValue>(VSFPROPID propid, TValue var)
    {
      HResultsEx.AssertSucceeded(RawNotNull.SetProperty((int)propid, var));
    }

    public void Show()
    {
      HResultsEx.AssertSucceeded(RawNotNull.Show(), "Could not show the window frame.");
    }

    public void ShowNoActivate()
    {
      HResultsEx.AssertSucceeded(RawNotNull.ShowNoActivate());
    }

    public Guid? TryGetWindowObjectKind()
    {
      try
      {
        // The frame type decides which guid names the frame: 1 (document) reads the editor type, 2
        // (tool) reads the persistence slot, and any other value gives null. An exception from any
        // of these property reads is logged and also yields null.
        var editorFactoryType = GetProperty<int>(VSFPROPID.VSFPROPID_Type);
        switch (editorFactoryType)
        {
          case 1: // document frame
            return GetGuidProperty(VSFPROPID.VSFPROPID_guidEditorType);
          case 2: // tool frame
            return GetGuidProperty(VSFPROPID.VSFPROPID_GuidPersistenceSlot);
          default:
            return null;
        }
      }
      catch (Exception e)
      {
        Logger.LogException(e);
        return null;
      }
    }

    [CanBeNull]
    public TInterface TryQueryViewInterface<TInterface>() where TInterface : class
    {
      var guid = typeof(TInterface).GUID;

      IntPtr ptr;
      if (HResultHelpers.FAILED(RawNotNull.QueryViewInterface(ref guid, out ptr)))
        return null;

      if (ptr == IntPtr.Zero)
        return null;

      // GetObjectForIUnknown returns a runtime wrapper that holds its own reference. The reference
      // returned by QueryViewInterface is therefore released in finally whether or not the cast
      // succeeds, and a failed cast still throws after that release.
      try
      {
        return (TInterface)Marshal.GetObjectForIUnknown(ptr);
      }
      finally
      {
        Marshal.Release(ptr);
      }
    }

    internal void AdviseInternal(Lifetime lifetime, [NotNull] Microsoft.VisualStudio.Shell.Interop.IVsWindowFrameNotify sink)
    {
      if (sink == null) throw new ArgumentNullException("sink");

      // Event advising exists only on IVsWindowFrame2. A frame that implements only the base
      // interface throws InvalidOperationException rather than skipping the subscription.
      var frame2 = RawNotNull as IVsWindowFrame2;
      if (frame2 == null)
        throw new InvalidOperationException(
          string.Format("Cannot advise window frame events because it's not an IVsWindowFrame2."));

      // The cookie written by Advise is captured and handed to Unadvise when the bracket closes,
      // so each subscription undoes the one it made.
      uint dwCookie = 0;
      lifetime.AddBracket(
        () => HResultsEx.AssertSucceeded(frame2.Advise(sink, out dwCookie)),
        () => frame2.Unadvise(dwCookie));
    }

    #region Implementation of IEquatable<IVsWindowFrame>

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      if (!(obj is IVsWindowFrame)) return false;
      return Equals((IVsWindowFrame)obj);
    }

    public override int GetHashCode()
    {
      // Hashes the wrapped reference, with 0 for a null Raw, matching Equals, which compares Raw
      // through object.Equals.
      return Raw != null ? Raw.GetHashCode() : 0;
    }

    public bool Equals(IVsWindowFrame other)
    {
      return Equals(other.Raw, Raw);
    }

    #endregion
  }
}
