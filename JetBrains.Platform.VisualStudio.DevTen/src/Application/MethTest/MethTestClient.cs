/*
 * Checks that the product's MEF part was really loaded into Visual Studio. MethTestServer is
 * exported as IMethTestServer. MethTestClient asks the component model for that export a few
 * seconds after it is created and shows an error dialog when the lookup yields nothing.
 */
using System;
using System.ComponentModel.Composition;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Threading;
using JetBrains.Util;
using Microsoft.VisualStudio.ComponentModelHost;

namespace JetBrains.VsIntegration.DevTen.Application.MethTest
{
  /// <summary>
  /// Only the existence of this export matters: finding it through the component model proves the
  /// MEF part was loaded.
  /// </summary>
  [Export(typeof(IMethTestServer))]
  public class MethTestServer: IMethTestServer
  {
    public MethTestServer()
    {
      Kernel32Dll.OutputDebugStringW("MethTest Created.");
    }

    bool IMethTestServer.IsMethLoaded
    {
      get { return true; }
    }
  }

  public class MethTestClient
  {
    public MethTestClient(Lifetime lifetime, IThreading invocator,
      IComponentModel componentModel, IApplicationDescriptor applicationDescriptor)
    {
      // 0.05 minutes is 3 seconds. The check is queued for that delay and bound to the lifetime.
      invocator.QueueAt(lifetime, "MethTestClient", TimeSpan.FromMinutes(0.05),() =>
      {
        // Logger.CatchSilent wraps the lookup, so a failing GetService does not propagate out of
        // the queued action.
        var meth = Logger.CatchSilent(()=>componentModel.GetService<IMethTestServer>());

        if (meth == null)
        {
          MessageBox.ShowError(
            String.Format(
              "The part of {0} registered with Visual Studio Managed Extensions Framework wasn't loaded by Visual Studio.\n\n" +
            "Part of {0} functionality will be unavailable, and random exceptions could be reported.\n\n" +
              "It is recommended that you repair the product installation.", applicationDescriptor.ProductName), "Error in Configuration");
        }
      });
    }
  }
}
