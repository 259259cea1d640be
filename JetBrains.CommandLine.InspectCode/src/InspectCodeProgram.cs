/*
 * Entry point that prints runtime details, parses the arguments, and then prints help, prints the
 * version, dumps platforms or runs the inspection component. Main owns a lifetime that the host
 * and its components live under, and it terminates that lifetime in a finally block. Exit code 0
 * means success and 1 means a parsing, startup or unexpected failure. Otherwise the inspection's
 * own result is returned.
 */
using System;
using System.Linq;
using System.Security.Principal;
using JetBrains.Util;
using JetBrains.Application;
using JetBrains.Application.Env;
using JetBrains.Threading;
using JetBrains.Application.Components;
using JetBrains.CommandLine.Common.Options;
using JetBrains.CommandLine.InspectCode.Settings;
using JetBrains.DataFlow;
using JetBrains.CommandLine.Common;


namespace JetBrains.CommandLine.InspectCode
{
	class InspectCodeProgram
	{
    private readonly Lifetime myLifetime;

    private InspectCodeProgram(Lifetime lifetime)
    {
      myLifetime = lifetime;
    }

    public static int Main(string[] args)
    {
      // Registered before any other work, so exceptions not caught below, such as those on other
      // threads, are still printed to stderr.
      AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
      var lifetime = Lifetimes.Define(EternalLifetime.Instance);
      try
      {
        var program = new InspectCodeProgram(lifetime.Lifetime);
        try 
        {
          return program.DoMain(new HostCommandLine(args));          
        }
        catch (Exception ex)
        {
          // Any exception from DoMain is logged and turned into exit code 1 instead of
          // propagating.
          Logger.LogException(ex);
          return 1;
        }
      }
      finally
      {
        // Runs in finally, so the lifetime and everything bound to it is terminated even after an
        // error or an early return.
        ReentrancyGuard.Current.Execute("Shutdown", lifetime.Terminate);
      }
    }


    private int DoMain(ICommandLine cmdline)
    {
      Console.WriteLine("JetBrains InspectCode for .NET");

      // A 4-byte pointer means a 32-bit process, and any other size prints 64.
      Console.WriteLine("Running in {0}-bit mode, .NET runtime {1} under {2}", IntPtr.Size == 4 ? "32" : "64",
                        Environment.Version, Environment.OSVersion);

      InspectCodeSettingsData opt = null;
      try 
      {
        opt = InspectCodeSettingsData.ParseCommandLine(cmdline);
      }
      catch (OptionException ex)
      {
        Console.Error.Write(InspectCodeConstants.PRODUCT_NAME + ": ");
        Console.Error.WriteLine(ex.Message);

        Console.Error.WriteLine("Try `{0} /help' for more information.", InspectCodeConstants.PRODUCT_NAME);

        return 1;
      }

      // Help is handled before the host is built, so it needs no environment to start.
      if (opt.ShowHelp)
      {
        ShowHelp();
        return 0;
      }

      InspectCodeHost host = null;
      // The host receives the lifetime, the raw command line and the parsed options.
      ReentrancyGuard.Current.Execute("InitHost", () => host = new InspectCodeHost(myLifetime,
        ConfiguraionUtils.GetConfigurationName(), cmdline, opt));

      var productContainers = host.Environment.Container.GetComponent<RunningProducts>().ProductContainersComposed;
      // An empty set of composed product containers means the product did not start, which is
      // reported as exit code 1.
      if (productContainers.IsEmpty())
      {
        Console.Error.WriteLine("Failed to start {0}. Likely because of violation of the license agreement.",
                        InspectCodeConstants.PRODUCT_FULL_NAME);
        return 1;
      }    

      // Single throws if more than one container is present; that exception reaches Main and
      // becomes exit code 1.
      var singleProduct = productContainers.Single();
      var container = singleProduct.Value;

      // version case
      if (opt.ShowVersion)
      {
        Console.WriteLine("Version: {0}", singleProduct.Key.ProductVersion.ToString(4));
        return 0;
      }
      else
      if (opt.DumpPlatforms)
      {
        FileSystemPath path = null;
        if (DumpUtils.DumpPlatformsToFile(container, ref path))
        {
          Console.WriteLine("Dumped platforms to file {0}", path.QuoteIfNeeded());
          return 0;
        }

        Console.WriteLine("Failed to dump platforms");
        return 1;
      }


      // log
      if (opt.Debug)
      {
        Console.WriteLine("Running with options: ");
        Console.WriteLine(opt.Serialize());
      }
      return container.GetComponent<InspectCode>().Run();
    }

    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
      Console.Error.WriteLine("Unhandled exception in app domain:");
      Console.Error.WriteLine(e.ExceptionObject);
    }



    private static void ShowHelp()
    {
      Console.WriteLine("Usage: {0} [options] SolutionFile", InspectCodeConstants.PRODUCT_NAME);
      Console.WriteLine();

      Console.WriteLine("Options:");
      OptionsUtils.WriteOptionsDescription<InspectCodeSettingsData>(Console.Out);
    }

	}
}
