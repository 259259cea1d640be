/*
 * Runs a given assembly under a requested processor platform and runtime version. Main wraps Main2
 * in log4net setup and shutdown, and turns any exception into a message on standard error and exit
 * code -1. Main2 reads the platform, the runtime and the assembly path from the first three
 * arguments. If the current process already matches, it loads the assembly and runs it in this
 * process; otherwise it starts a process for the requested runtime. Either way, arguments after
 * the third are passed on and the resulting exit code is returned.
 */
using System;
using System.IO;
using System.Reflection;
using JetBrains.Container;
using JetBrains.SyneLio.Utils;
using JetBrains.SyneLio.Utils.Runtime;
using log4net;

namespace JetBrains.SyneLio.PlatformProcessRunner
{
  public sealed class PlatformSwitchBase
  {
    private static readonly ILog LOG = LogManager.GetLogger(typeof(PlatformSwitchBase));

    public static int Main(string[] args)
    {
      try
      {
        ILoggerInitializer log4NetInitializer = new Log4netDefaultLoggerInitializer();
        log4NetInitializer.InitializeLogging();
        try
        {
          // Logging is shut down in the finally block even when Main2 throws, and the exception
          // then reaches the outer catch.
          return Main2(args);
        }
        finally
        {
          log4NetInitializer.ShutdownLogging();
        }
      }
      catch (Exception e)
      {
        LOG.Error(e.Message, e);
        Console.Error.WriteLine("Failed to start process due to error:");
        Console.Error.WriteLine(ExceptionFormatter.FormatExceptionWithMessage(e));
        return -1;
      }
    }

    private static int Main2(string[] args)
    {
      // With fewer than three arguments, this prints usage and throws, which Main reports as -1.
      // It also keeps ExtractProgramArguments from computing a negative length.
      if (args.Length < 3)
      {
        Console.Out.WriteLine("Usage: ");
        Console.Out.WriteLine("{0} \x28x86|x64|MSIL\x29 \x28v1.1|v2.0|v4.0|mono-1.0|mono-2.0|mono-4.0\x29 <assembly to run> [arguments]", new Uri(typeof(PlatformType).Assembly.CodeBase).LocalPath);
        Console.Out.WriteLine();
        LOG.ErrorFormat("Wrong command line {0}", string.Join("|", args));
        throw new CommandLineParseException("Wrong commandline");
      }

      var requiredPlatform = ParseUtil.ParsePlatform(args[0]);
      var requiredVersion = ParseUtil.ParseEnvironment(args[1]);
      var assembly = ParseUtil.ParseAssembly(args[2]);
      if (CurrentEnvironment.IsMatched(requiredVersion, requiredPlatform))
      {
        LOG.InfoFormat("Load process to the runtime");
        // The assembly file is checked here only on the in-process path, before loading.
        if (!File.Exists(assembly))
        {
          LOG.ErrorFormat("File {0} was not found", assembly);
          throw new CommandLineParseException("Failed to locate assembly file at " + assembly);
        }

        var loadedAssembly = ParseUtil.LoadAssembly(assembly);
        var programArgs = ExtractProgramArguments(args);
        var exitCode = RunInRuntime.RunInDomain(loadedAssembly, programArgs);
        LOG.InfoFormat("Program exited with code {0}", exitCode);
        return exitCode;
      }

      LOG.InfoFormat("Restart to desired runtime: {0} {1}", requiredVersion, requiredPlatform);
      LOG.InfoFormat("Current runtime: {0} {1}", CurrentEnvironment.Platform(), CurrentEnvironment.Version());
      var forwardedArgs = ExtractProgramArguments(args);
      return ProcessRun.RunWithCommandLine(requiredVersion, requiredPlatform, assembly, forwardedArgs);
    }

    private static string[] ExtractProgramArguments(string[] args)
    {
      // Drops the platform, runtime and assembly arguments. For "x86 v4.0 app.exe -a b" the result
      // is {"-a", "b"}, and exactly three arguments give an empty array.
      var programArgs = new string[args.Length - 3];
      Array.Copy(args, 3, programArgs, 0, args.Length - 3);
      return programArgs;
    }
  }
}
