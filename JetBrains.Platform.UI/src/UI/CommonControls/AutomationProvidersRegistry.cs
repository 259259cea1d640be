/*
 * Lets code register, per owner type, a function that supplies a window's client-area
 * accessibility object. TryHandleWindowsMessage keeps only WM_GETOBJECT messages for OBJID_CLIENT.
 * It looks up the owner's runtime type in Items and writes a non-zero provider result into the
 * message.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.UI.CommonControls
{
  /// <summary>
  /// Serves to override automation 
  /// </summary>
  public static class AutomationProvidersRegistry
  {
    [NotNull] public static readonly IDictionaryEvents<Type, Func<AutomationProviderRequest, IntPtr>> Items =
      new DictionaryEvents<Type, Func<AutomationProviderRequest, IntPtr>>(
        "AutomationProvidersRegistry::Items");

      public static bool TryHandleWindowsMessage([NotNull] object owner, ref Message msg)
      {
        if (owner == null) { throw new ArgumentNullException("owner"); }

        try
        {
          const int WM_GETOBJECT = 0x3D;
          const int OBJID_CLIENT = -4;

          if (msg.Msg != WM_GETOBJECT || msg.LParam != (IntPtr) OBJID_CLIENT)
            return false;

          Func<AutomationProviderRequest, IntPtr> provider;
          // The key is the exact runtime type of owner, so the lookup itself does no base-class
          // matching.
          if (!((IDictionary<Type, Func<AutomationProviderRequest, IntPtr>>)Items).TryGetValue(owner.GetType(), out provider))
            return false;

          var result = provider(new AutomationProviderRequest
            {
              Owner = owner,
              Hwnd = msg.HWnd,
              WParam = msg.WParam
            });
          // Zero means the provider declined; msg.Result is then left untouched.
          if (result == IntPtr.Zero)
            return false;

          msg.Result = result;
          return true;
        }
        catch (Exception ex)
        {
          // A provider exception is logged and reported as unhandled rather than escaping this
          // method.
          Logger.LogException(ex);
          return false;
        }
      }

    public struct AutomationProviderRequest
    {
      public IntPtr Hwnd;
      public object Owner;

      public IntPtr WParam;

      public IntPtr LParam
      {
        // Matches the OBJID_CLIENT filter, because only such requests reach a provider.
        get { return (IntPtr) (-4); }
      }
    }
  }
}
