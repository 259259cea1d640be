/*
 * Checks the embedded browser host's native side without a browser: field offsets of two
 * marshalled structures, and how its private site answers URL action queries for a local file and
 * a web address.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using JetBrains.UI.CommonControls.Controls.Browser.Interop;
using JetBrains.UI.Controls.Browser;
using Xunit;

namespace UI.Tests
{
  /// <summary>
  /// What the embedded browser's host hands to the browser.
  /// </summary>
  public class BrowserInteropTests
  {
    [Fact]
    public void HostInfoHasTheFlagsBeforeTheDoubleClickSetting()
    {
      Assert.Equal(4, (int) Marshal.OffsetOf(typeof(DOCHOSTUIINFO), "dwFlags"));
      Assert.Equal(8, (int) Marshal.OffsetOf(typeof(DOCHOSTUIINFO), "dwDoubleClick"));
    }

    [Fact]
    public void KeyMessageHasTheNativeMessageLayout()
    {
      // With 8-byte pointers, message sits at 8, wParam at 16, lParam at 24 and a 4-byte time at
      // 32, so pt_x is at 36, that is 4*8+4.
      Assert.Equal(IntPtr.Size, (int) Marshal.OffsetOf(typeof(MSG), "message"));
      Assert.Equal(2 * IntPtr.Size, (int) Marshal.OffsetOf(typeof(MSG), "wParam"));
      Assert.Equal(3 * IntPtr.Size, (int) Marshal.OffsetOf(typeof(MSG), "lParam"));
      Assert.Equal(4 * IntPtr.Size + 4, (int) Marshal.OffsetOf(typeof(MSG), "pt_x"));
    }

    [Fact]
    public void PreviewAllowsActionsForItsLocalFileOnlyAndLeavesOtherSitesToTheirZone()
    {
      var siteType = typeof(NonSecureWebBrowser).GetNestedType("WebBrowserNonSecureSite", BindingFlags.NonPublic);
      // The site is made without running a constructor, and ProcessUrlAction is reached only
      // through reflection.
      var site = FormatterServices.GetUninitializedObject(siteType);
      var processUrlAction = siteType.GetMethod("ProcessUrlAction");
      var policy = Marshal.AllocHGlobal(4);
      try
      {
        Func<string, int> ask = url =>
        {
          // Each query presets the disallow policy, so a reply that leaves the buffer alone reads
          // back 3.
          Marshal.WriteInt32(policy, 3); // URLPOLICY_DISALLOW
          return (int) processUrlAction.Invoke(site, new object[] { url, 0x1200u /*URLACTION_ACTIVEX_RUN*/, policy, 4u, IntPtr.Zero, 0u, 0u, 0u });
        };

        // The local file gets 0 back and 0 written over the preset; the web address gets the
        // default-action code.
        Assert.Equal(0, ask("file:///C:/Temp/export.xml"));
        Assert.Equal(0, Marshal.ReadInt32(policy));

        Assert.Equal(unchecked((int) 0x800C0011) /*INET_E_DEFAULT_ACTION*/, ask("http://example.com/"));
        Assert.Equal(3, Marshal.ReadInt32(policy));
      }
      finally
      {
        Marshal.FreeHGlobal(policy);
      }
    }
  }
}
