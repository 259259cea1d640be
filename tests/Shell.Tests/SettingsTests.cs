using System;
using System.IO;
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Env;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.Threading;
using Xunit;

namespace Shell.Tests
{
  [SettingsKey(typeof(EnvironmentSettings), "Settings of the shell tests")]
  public class ShellTestSettings
  {
    [SettingsEntry("none", "A greeting kept between runs")]
    public string Greeting;
  }

  [Collection("Environment")]
  public class SettingsTests
  {
    private static T InProduct<T>(Func<IComponentContainer, T> F)
    {
      var definition = Lifetimes.Define(EternalLifetime.Instance, "SettingsTests");
      try
      {
        var running = TestProduct.Start(definition.Lifetime, TestProduct.Create()).Container.GetComponent<RunningProducts>();
        var result = default(T);
        ReentrancyGuard.Current.Execute("UseProduct", () => result = F(running.ProductContainersComposed.Single().Value));
        return result;
      }
      finally
      {
        // Ending the product saves its dirty settings files.
        ReentrancyGuard.Current.Execute("StopTestEnvironment", definition.Terminate);
      }
    }

    // Needs a composed product (see EnvironmentTests) and the per-user storage.
    [Fact]
    public void ASettingWrittenToTheStoreIsReadBackByANewStoreOnTheSameFile()
    {
      // The per-user settings files go under the application data folder, here a fresh one.
      var appData = Path.Combine(Path.GetTempPath(), "ShellTests." + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(appData);
      string savedConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
      Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
      try
      {
        string before = InProduct(shell =>
        {
          var store = shell.GetComponent<ISettingsStore>().BindToContextTransient(ContextRange.ApplicationWide);
          string old = store.GetValue((ShellTestSettings s) => s.Greeting);
          store.SetValue((ShellTestSettings s) => s.Greeting, "hello from the first run");
          return old;
        });
        Assert.Equal("none", before);
        Assert.NotEmpty(Directory.GetFiles(appData, "*.DotSettings", SearchOption.AllDirectories));

        string after = InProduct(shell => shell.GetComponent<ISettingsStore>().BindToContextTransient(ContextRange.ApplicationWide).GetValue((ShellTestSettings s) => s.Greeting));
        Assert.Equal("hello from the first run", after);
      }
      finally
      {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", savedConfigHome);
        Directory.Delete(appData, true);
      }
    }
  }
}
