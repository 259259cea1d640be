using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security;
using JetBrains.Application;
using JetBrains.Application.Env.Components;
using JetBrains.Interop.WinApi;
using JetBrains.Util;
using Xunit;

namespace VsHost.Tests
{
  /// <summary>
  /// The IDE's one-time initialization when the registry refuses access to the product's key.
  /// </summary>
  public class OneTimeInitializationTests
  {
    /// <summary>
    /// Its product's registry key cannot be had: asking for it fails as a refused registry access does.
    /// </summary>
    private class RefusedRegistryLocation : AnyProductSettingsLocation
    {
      public override string GetSettingsPathSuffix(string nameProduct, Version version, IList<JetTuple<string, string>> additionalParameters)
      {
        throw new SecurityException("Requested registry access is not allowed.");
      }
    }

    [Fact]
    public void ARefusedRegistryIsReportedWithTheProductName()
    {
      var product = new TestProductDescriptor();
      var shown = new List<string>();
      Func<IntPtr, string, string, MessageBoxFlags, DialogBoxCommandId?> handler = (window, text, caption, flags) =>
      {
        shown.Add(text);
        return DialogBoxCommandId.IDOK;
      };
      MessageBox.MessageBoxHandlers.Add(handler);
      try
      {
        var type = Assembly.Load("JetBrains.Platform.VisualStudio").GetType("JetBrains.VsIntegration.Application.VSOneTimeInitializationManager", true);
        // no command line: a failed check already asks for the initialization
        Activator.CreateInstance(type, new object[] {new IOneTimeInitializationHandler[0], new ProductSettingsLocation(new RefusedRegistryLocation(), product), product, null});
      }
      finally
      {
        MessageBox.MessageBoxHandlers.Remove(handler);
      }
      Assert.NotEmpty(shown);
      Assert.All(shown, text => Assert.Contains("VsHostTests writes a flag to the Current User Registry hive", text));
    }
  }
}
