using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Env;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.Threading;
using Xunit;

namespace Shell.Tests
{
  [SettingsKey(typeof(EnvironmentSettings), "Floating settings of the shell tests")]
  public class ShellTestFloatingSettings
  {
    [SettingsEntry(0.0, "A ratio kept between runs")]
    public double Ratio;
  }

  [Collection("Environment")]
  public class EntriesReaderTests
  {
    private static T InProduct<T>(Func<IComponentContainer, T> F)
    {
      var definition = Lifetimes.Define(EternalLifetime.Instance, "EntriesReaderTests");
      try
      {
        var running = TestProduct.Start(definition.Lifetime, TestProduct.Create()).Container.GetComponent<RunningProducts>();
        var result = default(T);
        ReentrancyGuard.Current.Execute("UseProduct", () => result = F(running.ProductContainersComposed.Single().Value));
        return result;
      }
      finally
      {
        ReentrancyGuard.Current.Execute("StopTestEnvironment", definition.Terminate);
      }
    }

    // The file holds the number in the invariant form ("1.5"); under a culture whose group
    // separator is the dot it is read back as the same number.
    [Fact]
    public void AFloatingSettingIsReadBackUnderACultureWithADotGroupSeparator()
    {
      var appData = Path.Combine(Path.GetTempPath(), "ShellTests." + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(appData);
      string savedConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
      var savedCulture = Thread.CurrentThread.CurrentCulture;
      var savedDefaultCulture = CultureInfo.DefaultThreadCurrentCulture;
      Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
      var german = CultureInfo.GetCultureInfo("de-DE");
      Thread.CurrentThread.CurrentCulture = german;
      CultureInfo.DefaultThreadCurrentCulture = german;
      try
      {
        InProduct(shell =>
        {
          shell.GetComponent<ISettingsStore>().BindToContextTransient(ContextRange.ApplicationWide).SetValue((ShellTestFloatingSettings s) => s.Ratio, 1.5);
          return true;
        });
        Assert.NotEmpty(Directory.GetFiles(appData, "*.DotSettings", SearchOption.AllDirectories));

        double after = InProduct(shell => shell.GetComponent<ISettingsStore>().BindToContextTransient(ContextRange.ApplicationWide).GetValue((ShellTestFloatingSettings s) => s.Ratio));
        Assert.Equal(1.5, after);
      }
      finally
      {
        Thread.CurrentThread.CurrentCulture = savedCulture;
        CultureInfo.DefaultThreadCurrentCulture = savedDefaultCulture;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", savedConfigHome);
        Directory.Delete(appData, true);
      }
    }
  }
}
