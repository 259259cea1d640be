#pragma warning disable 618
using System;
using System.Collections.Generic;
using System.IO;
using JetBrains.Application.Env.Components;
using JetBrains.Application.ExceptionReport;
using JetBrains.Application.PluginSupport;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Util;
using Xunit;

namespace Shell.Tests
{
  public class PluginManagerTests
  {
    /// <summary>
    /// The install folder's Plugins folder holds an assembly without a plugin title ("Untitled"), and its subfolder
    /// Untitled holds another: the second is refused with a message and not added.
    /// </summary>
    [Fact]
    public void APluginFolderNamedAfterALoadedPluginIsRefusedAndNotAdded()
    {
      var location = new ProductSettingsLocation(new AnyProductSettingsLocation(), TestProduct.Create());
      var plugins = location.InstallDir.Combine("Plugins");
      var annotations = typeof(JetBrains.Annotations.NotNullAttribute).Assembly.Location;
      // This also creates the Plugins folder itself.
      Directory.CreateDirectory(plugins.Combine("Untitled").FullPath);
      // Both files are copies of the annotations assembly; overwrite true lets the test run again
      // over leftovers.
      File.Copy(annotations, plugins.Combine("First.dll").FullPath, true);
      File.Copy(annotations, plugins.Combine("Untitled").Combine("Second.dll").FullPath, true);
      var shown = new List<string>();
      // Stands in for the message box: it records the text and answers OK, so no dialog waits for
      // a user.
      Func<IntPtr, string, string, MessageBoxFlags, DialogBoxCommandId?> handler = (window, text, caption, flags) =>
      {
        shown.Add(text);
        return DialogBoxCommandId.IDOK;
      };
      MessageBox.MessageBoxHandlers.Add(handler);
      try
      {
        var manager = new PluginManager(EternalLifetime.Instance, new IExceptionReportDataProvider[0], location.Product, null, location);
        // Only First.dll's plugin is kept.
        Assert.Single(manager.Plugins);
        Assert.Contains("Cannot load the Untitled plugin because a plugin with the same name has already been loaded.", shown);
      }
      finally
      {
        MessageBox.MessageBoxHandlers.Remove(handler);
        // Removing the handler and the folder even on failure keeps later tests from meeting them.
        Directory.Delete(plugins.FullPath, true);
      }
    }
  }
}
