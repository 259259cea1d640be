/*
 * Checks that application-wide settings written in one started product are saved to .DotSettings
 * files and read back when a product starts again. WithFreshApplicationData points XDG_CONFIG_HOME
 * at a new temporary folder for one test and removes the folder afterwards. InProduct starts the
 * test product, runs one function in its composed container and then terminates the product, which
 * saves its settings. Each test calls InProduct twice on the same folder: the first run writes a
 * value and the second reads what the first left on disk.
 */
using System;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Threading;
using JetBrains.Application.ActivityTrackingNew;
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
    /// <summary>
    /// The default "none" is what the first run reads, because the folder starts empty.
    /// </summary>
    [SettingsEntry("none", "A greeting kept between runs")]
    public string Greeting;
  }

  [SettingsKey(typeof(EnvironmentSettings), "Floating settings of the shell tests")]
  public class ShellTestFloatingSettings
  {
    /// <summary>
    /// A default of 0.0 lets a correct read of 1.5 be told apart from a value that was never saved.
    /// </summary>
    [SettingsEntry(0.0, "A ratio kept between runs")]
    public double Ratio;
  }

  [Collection("Environment")]
  public class SettingsTests
  {
    /// <summary>
    /// The environment exists only for this call, and F's result is returned after the product has
    /// been terminated and its settings saved.
    /// </summary>
    private static T InProduct<T>(Func<IComponentContainer, T> F)
    {
      var definition = Lifetimes.Define(EternalLifetime.Instance, "SettingsTests");
      try
      {
        // Single needs exactly one composed product, so a refusing verdict left in
        // TestStartCheck.Verdict would make this throw.
        var running = TestProduct.Start(definition.Lifetime, TestProduct.Create()).Container.GetComponent<RunningProducts>();
        var result = default(T);
        // F runs under the guard, as the start did, and its result leaves the action through the
        // captured local.
        ReentrancyGuard.Current.Execute("UseProduct", () => result = F(running.ProductContainersComposed.Single().Value));
        return result;
      }
      finally
      {
        // Ending the product saves its dirty settings files.
        ReentrancyGuard.Current.Execute("StopTestEnvironment", definition.Terminate);
      }
    }

    // The per-user settings files go under the application data folder, here a fresh one for each test.
    private static void WithFreshApplicationData(Action<string> F)
    {
      // The GUID gives each test its own folder, so no file from an earlier run or another test is
      // read.
      var appData = Path.Combine(Path.GetTempPath(), "ShellTests." + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(appData);
      // The previous value, which may be null, is kept so finally can restore it; setting null
      // removes the variable.
      string savedConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
      Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
      try
      {
        F(appData);
      }
      finally
      {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", savedConfigHome);
        // The recursive delete also removes the settings files the products wrote into subfolders.
        Directory.Delete(appData, true);
      }
    }

    // Needs a composed product (see EnvironmentTests) and the per-user storage.
    [Fact]
    public void ASettingWrittenToTheStoreIsReadBackByANewStoreOnTheSameFile()
    {
      WithFreshApplicationData(appData =>
      {
        string before = InProduct(shell =>
        {
          var store = shell.GetComponent<ISettingsStore>().BindToContextTransient(ContextRange.ApplicationWide);
          // Read before writing, so the test also checks the entry's default in a fresh folder.
          string old = store.GetValue((ShellTestSettings s) => s.Greeting);
          store.SetValue((ShellTestSettings s) => s.Greeting, "hello from the first run");
          return old;
        });
        Assert.Equal("none", before);
        // Checked between the two runs: terminating the first product must have written at least
        // one file somewhere under the folder.
        Assert.NotEmpty(Directory.GetFiles(appData, "*.DotSettings", SearchOption.AllDirectories));

        // The second product starts from the same XDG_CONFIG_HOME folder and binds the same
        // ApplicationWide context, so it loads the first run's value.
        string after = InProduct(shell => shell.GetComponent<ISettingsStore>().BindToContextTransient(ContextRange.ApplicationWide).GetValue((ShellTestSettings s) => s.Greeting));
        Assert.Equal("hello from the first run", after);
      });
    }

    // The file holds the number in the invariant form ("1.5"); under a culture whose group
    // separator is the dot it is read back as the same number.
    [Fact]
    public void AFloatingSettingIsReadBackUnderACultureWithADotGroupSeparator()
    {
      var savedCulture = Thread.CurrentThread.CurrentCulture;
      var savedDefaultCulture = CultureInfo.DefaultThreadCurrentCulture;
      var german = CultureInfo.GetCultureInfo("de-DE");
      Thread.CurrentThread.CurrentCulture = german;
      // The default culture is set as well, so threads created without a culture of their own also
      // use de-DE.
      CultureInfo.DefaultThreadCurrentCulture = german;
      try
      {
        WithFreshApplicationData(appData =>
        {
          InProduct(shell =>
          {
            shell.GetComponent<ISettingsStore>().BindToContextTransient(ContextRange.ApplicationWide).SetValue((ShellTestFloatingSettings s) => s.Ratio, 1.5);
            // The returned value is unused; it is there only to give the Func overload a result.
            return true;
          });
          Assert.NotEmpty(Directory.GetFiles(appData, "*.DotSettings", SearchOption.AllDirectories));

          double after = InProduct(shell => shell.GetComponent<ISettingsStore>().BindToContextTransient(ContextRange.ApplicationWide).GetValue((ShellTestFloatingSettings s) => s.Ratio));
          // Read with de-DE number rules, "1.5" would come back as 15, so an exact 1.5 shows the
          // stored form was read as invariant.
          Assert.Equal(1.5, after);
        });
      }
      finally
      {
        // Restored in finally so that later tests do not run under de-DE.
        Thread.CurrentThread.CurrentCulture = savedCulture;
        CultureInfo.DefaultThreadCurrentCulture = savedDefaultCulture;
      }
    }

    // Log submission turned on and saved is on at the next start, with no further change.
    [Fact]
    public void LogSubmissionStoredAsOnIsOnAtTheNextStart()
    {
      WithFreshApplicationData(appData =>
      {
        InProduct(shell =>
        {
          // Only SendActivityLogs is written; the second start must derive both flags from this
          // one stored value.
          shell.GetComponent<ISettingsStore>().BindToContextTransient(ContextRange.ApplicationWide).SetValue((FeedbackSettings fs) => fs.SendActivityLogs, true);
          return 0;
        });

        bool[] enabled = InProduct(shell =>
        {
          var settings = shell.GetComponent<ActivityTrackingSettings>();
          // Both values are read inside the guarded call, while the product and its component are
          // still alive.
          return new[] {settings.IsSubmittingLogsEnabled.Value, settings.ActivityTrackingEnabled.Value};
        });
        Assert.Equal(new[] {true, true}, enabled);
      });
    }
  }
}
