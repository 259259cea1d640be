/*
 * Extension methods get COM services from an OLE service provider by service GUID and interface
 * GUID, and wrap the raw interface pointer as a managed object. The generic forms take both GUIDs
 * from the type arguments and then cast the result. GetService throws when no pointer comes back.
 * TryGetService goes through GetService, logs any exception and returns null.
 */
#region Using Directives

using System;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Util;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

#endregion

namespace JetBrains.VsIntegration.Application
{
  public static class IServiceProviderEx
  {
    [NotNull]
    public static TInterface GetService<TService, TInterface>([NotNull] this IServiceProvider sp)
      where TInterface : class
    {
      return (TInterface)GetService(sp, typeof(TService).GUID, typeof(TInterface).GUID);
    }

    [NotNull]
    public static object GetService([NotNull] this IServiceProvider sp, Guid ssid, Guid iid)
    {
      if (sp == null)
        throw new ArgumentNullException("sp");
      if (ssid == Guid.Empty)
        throw new ArgumentNullException("ssid");
      if (iid == Guid.Empty)
        throw new ArgumentNullException("iid");

      IntPtr pInterface;
      sp.QueryService(ref ssid, ref iid, out pInterface);

      // If the requested interface gives no pointer, the query is retried for IUnknown. A service
      // that exists but lacks that interface still comes back as a COM object, and the caller's
      // cast or "as" then decides.
      if (pInterface == IntPtr.Zero)
      {
        var iidIUnknown = VSConstants.IID_IUnknown;
        sp.QueryService(ref ssid, ref iidIUnknown, out pInterface);
      }

      if (pInterface == IntPtr.Zero)
      {
        var e = new InvalidOperationException(
          string.Format("Could not query the service provider for the service ID {0}.",
                        ssid.ToString("B").ToUpperInvariant()));

        throw e;
      }

      try
      {
        return Marshal.GetObjectForIUnknown(pInterface);
      }
      finally
      {
        // GetObjectForIUnknown keeps its own reference for the wrapper, so the reference returned
        // by QueryService is released here, even when wrapping throws.
        Marshal.Release(pInterface);
      }
    }

    [CanBeNull]
    public static TInterface TryGetService<TService, TInterface>([NotNull] this IServiceProvider sp)
      where TInterface : class
    {
      // "as" turns an object that lacks TInterface into null rather than an exception.
      return TryGetService(sp, typeof(TService).GUID, typeof(TInterface).GUID) as TInterface;
    }

    [CanBeNull]
    public static object TryGetService([NotNull] this IServiceProvider sp, Guid serviceGuid, Guid interfaceGuid)
    {
      try
      {
        return GetService(sp, serviceGuid, interfaceGuid);
      }
      catch (Exception e)
      {
        Logger.LogExceptionSilently(e);
        return null;
      }
    }
  }
}
