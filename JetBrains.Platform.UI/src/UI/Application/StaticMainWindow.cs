/*
 * Wraps a fixed native window handle as an IMainWindow, taking it from an IntPtr, a raw pointer or
 * an IWin32Window. Equality and hashing depend only on that handle.
 */
using System;
using System.Windows.Forms;
using JetBrains.Annotations;

namespace JetBrains.UI.Application
{
  public class StaticMainWindow : IMainWindow
  {
    private readonly IntPtr _handle;

    public StaticMainWindow(IntPtr handle)
    {
      _handle = handle;
    }

    public unsafe StaticMainWindow(void* handle)
    {
      _handle = new IntPtr(handle);
    }

    public StaticMainWindow([CanBeNull] IWin32Window window)
    {
      // A null window gives IntPtr.Zero.
      _handle = window != null ? window.Handle : IntPtr.Zero;
    }

    #region IWin32Window Members

    /// <summary>
    /// Equal only to another StaticMainWindow with the same handle. Any other IMainWindow type
    /// compares unequal.
    /// </summary>
    public override bool Equals(object obj)
    {
      if (!(obj is StaticMainWindow))
        return false;

      var window = (StaticMainWindow) obj;
      return _handle.Equals(window._handle);
    }

    public override int GetHashCode()
    {
      return _handle.GetHashCode();
    }

    public IntPtr Handle
    {
      get { return _handle; }
    }

    #endregion
  }
}
