using System;
using System.IO;
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.ActivityTrackingNew;
using JetBrains.Application.Components;
using JetBrains.Application.Env;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.Threading;
using Xunit;

namespace Shell.Tests
{
  [Collection("Environment")]
  public class ActivityTrackingSettingsTests
  {
    private static T InProduct<T>(Func<IComponentContainer, T> F)
    {
      var definition = Lifetimes.Define(EternalLifetime.Instance, "ActivityTrackingSettingsTests");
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

    [Fact]
    public void LogSubmissionStoredAsOnIsOnAtTheNextStart()
    {
      var appData = Path.Combine(Path.GetTempPath(), "ShellTests." + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(appData);
      string savedConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
      Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
      try
      {
        // The user turns log submission on; the product saves it on exit.
        InProduct(shell =>
        {
          shell.GetComponent<ISettingsStore>().BindToContextTransient(ContextRange.ApplicationWide).SetValue((FeedbackSettings fs) => fs.SendActivityLogs, true);
          return 0;
        });

        // The next start reads it without any further change.
        bool[] enabled = InProduct(shell =>
        {
          var settings = shell.GetComponent<ActivityTrackingSettings>();
          return new[] {settings.IsSubmittingLogsEnabled.Value, settings.ActivityTrackingEnabled.Value};
        });
        Assert.Equal(new[] {true, true}, enabled);
      }
      finally
      {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", savedConfigHome);
        Directory.Delete(appData, true);
      }
    }
  }
}
