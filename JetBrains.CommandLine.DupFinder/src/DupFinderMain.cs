/*
 * Entry point of the duplicates finder. The static Main prints a banner, wraps the arguments and
 * runs the instance Main under a lifetime that is terminated on exit. The instance Main parses
 * options, handles the help and version requests, builds a DupFinderHost, and requires exactly one
 * composed product. Run opens a throwaway solution, resolves DupFinderProgram from it, and closes
 * the solution in a finally block. The exit code is 0 for success, help or version, and 1 for a
 * parse error, a missing product, or an exception caught in the static Main.
 */
using System;
using System.IO;
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Env;
using JetBrains.CommandLine.Common;
using JetBrains.CommandLine.Common.Logging;
using JetBrains.CommandLine.Common.Options;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.CommandLine.DupFinder
{
  public class DupFinderMain
  {
    private readonly Lifetime myLifetime;

    private DupFinderMain(Lifetime lifetime)
    {
      myLifetime = lifetime;
    }

    private int Main(ICommandLine cmdline)
    {
      DupFinderOptions options;
      try
      {
        // Malformed options throw OptionException. The message goes to stderr and the method
        // returns 1 before any host is created.
        options = DupFinderOptions.ParseCommandLine(cmdline);
      }
      catch (OptionException e)
      {
        Console.Error.Write("dupFinder: ");
        Console.Error.WriteLine(e.Message);
        Console.Error.WriteLine("Try `{0} /help' for more information.", "dupFinder");
        return 1;
      }

      if (options.ShowHelp)
      {
        ShowHelp();
        return 0;
      }

      DupFinderHost host = null;
      // The command line and options are injected into the host, which lets components such as
      // DupFinderProgram receive DupFinderOptions as a constructor parameter.
      ReentrancyGuard.Current.Execute("InitHost", () =>
        host = new DupFinderHost(myLifetime, ConfiguraionUtils.GetConfigurationName(), cmdline, options));

      var products = host.Environment.Container.GetComponent<RunningProducts>().ProductContainersComposed;
      // No composed product means startup was refused, so nothing can run and the exit code is 1.
      if (products.IsEmpty())
      {
        Console.Error.WriteLine("Failed to start {0}. Likely because of violation of the license agreement.",
          "Example Duplicates Finder for .NET");
        return 1;
      }

      // Single throws if more than one product was composed, so exactly one is expected here. Its
      // key is the descriptor and its value is the shell container.
      var shellContainerComposedProduct = products.Single();
      IComponentContainer shell = shellContainerComposedProduct.Value;

      if (options.ShowVersion)
      {
        var applicationDescriptor = shellContainerComposedProduct.Key;
        Console.WriteLine("Version: {0}", applicationDescriptor.ProductVersion.ToString(4));
        return 0;
      }

      if (options.Debug)
      {
        Console.WriteLine("Running with options: ");
        Console.WriteLine(options.Serialize());
      }

      // Starts at 1, so the result stays a failure code unless the Run delegate assigns it.
      int retcode = 1;
      ReentrancyGuard.Current.Execute("Run", () => retcode = Run(shell));
      return retcode;
    }

    private static int Run(IComponentContainer shell)
    {
      var solutionManager = shell.GetComponent<ISolutionManager>();
      var locks = shell.GetComponent<IShellLocks>();
      var logger = shell.GetComponent<IToolLogger>();

      ISolution solution = null;
      try
      {
        using (locks.UsingWriteLock())
        {
          // The solution is created under the write lock. Its path is a fresh temp file name with
          // .sln appended, so X.tmp becomes X.tmp.sln and each run gets its own solution.
          solution = solutionManager.OpenNewSolution(new FileSystemPath(Path.GetTempFileName() + "." + "sln"));
        }
        DupFinderProgram program = solution.GetComponent<DupFinderProgram>();
        int retcode = program.Run();
        logger.LogDebug = false;
        return retcode;
      }
      finally
      {
        // The solution is still null if OpenNewSolution threw, and then there is nothing to close.
        // A close error is logged rather than rethrown, so it does not replace the returned code
        // or an exception already leaving the try block.
        if (solution != null)
        {
          using (locks.UsingWriteLock())
          {
            try
            {
              solutionManager.CloseSolution(solution);
            }
            catch(Exception ex)
            {
              Logger.LogException(ex);
            }
          }
        }
      }
    }

    private static int Main(string[] args)
    {
      Console.WriteLine("Example Duplicates Finder for .NET");
      // IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one.
      Console.WriteLine("Running in {0}-bit mode, .NET runtime {1} under {2}",
        IntPtr.Size == 4 ? "32" : "64", Environment.Version, Environment.OSVersion);

      var cmdline = new HostCommandLine(args);

      AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

      LifetimeDefinition lifetimeDefinition = Lifetimes.Define(EternalLifetime.Instance);
      try
      {
        var program = new DupFinderMain(lifetimeDefinition.Lifetime);
        try
        {
          return program.Main(cmdline);
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
          return 1;
        }
      }
      finally
      {
        // Terminating the lifetime in finally ends everything bound to it, including the host, on
        // a normal return as well as after an exception.
        ReentrancyGuard.Current.Execute("Shutdown", lifetimeDefinition.Terminate);
      }
    }

    private static void ShowHelp()
    {
      Console.WriteLine("Usage: {0} [OPTIONS]+ list-of-include-patterns", "dupFinder");
      Console.WriteLine();
      Console.WriteLine("Options:");
      OptionsUtils.WriteOptionsDescription<DupFinderOptions>(Console.Out);
    }

    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
      Console.Error.WriteLine("Unhandled exception in app domain:");
      Console.Error.WriteLine(e.ExceptionObject);
    }
  }
}
