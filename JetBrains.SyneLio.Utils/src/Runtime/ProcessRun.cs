using System;
using System.Diagnostics;
using System.IO;
using JetBrains.Container;
using JetBrains.SyneLio.Utils.PE;
using log4net;

namespace JetBrains.SyneLio.Utils.Runtime
{
  /// <summary>
  /// Starts a program under a requested runtime and waits for it. A .NET assembly runs under Mono
  /// through the mono launcher when this process runs under Mono or Mono is asked for; otherwise
  /// (and always for a file that is not a .NET assembly) the executable is started directly. The
  /// started process shares this process's standard output and error.
  /// </summary>
  public static class ProcessRun
  {
    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();

    public static IRunProcess CreateArguments(string executable, PlatformVersion version, PlatformType platform,
                                              string[] arguments, EnvironmentArg[] environment)
    {
      bool viaMono = (CurrentEnvironment.UnderMono() || ParseUtil.IsMono(version)) && PEReader.IsManagedAssembly(executable);
      if (!viaMono)
        return new RunProcess(executable, arguments, environment);

      if (platform == PlatformType.X86 || platform == PlatformType.X64)
        if (platform != CurrentEnvironment.Platform())
          LOG.WarnFormat("Mono cannot start a {0} process here; {1} runs as {2}", ParseUtil.ToString(platform), executable,
                         ParseUtil.ToString(CurrentEnvironment.Platform()));

      var args = new string[arguments.Length + 1];
      args[0] = Path.GetFullPath(executable);
      Array.Copy(arguments, 0, args, 1, arguments.Length);
      return new RunProcess(MonoExecutable(), args, environment);
    }

    public static int RunWithCommandLine(PlatformVersion version, PlatformType platform, string executable, string[] arguments)
    {
      return Run(CreateArguments(executable, version, platform, arguments, new EnvironmentArg[0]));
    }

    /// <summary>
    /// Starts the process, waits for it to end and returns its exit code. This process's console
    /// writers are flushed first so earlier lines come before the child's.
    /// </summary>
    public static int Run(IRunProcess run)
    {
      var info = new ProcessStartInfo(run.Executable, CommandLineHelper.Join(run.Arguments));
      info.UseShellExecute = false;
      foreach (var arg in run.AddtitionalEnvironment)
        info.EnvironmentVariables[arg.Name] = arg.Value;

      LOG.InfoFormat("Starting {0} {1}", info.FileName, info.Arguments);
      Console.Out.Flush();
      Console.Error.Flush();
      using (var process = Process.Start(info))
      {
        process.WaitForExit();
        LOG.InfoFormat("Process {0} exited with code {1}", info.FileName, process.ExitCode);
        return process.ExitCode;
      }
    }

    /// <summary>
    /// The mono launcher running this process when there is one, else "mono" from the path.
    /// </summary>
    private static string MonoExecutable()
    {
      try
      {
        var main = Process.GetCurrentProcess().MainModule.FileName;
        if (main != null && Path.GetFileName(main).StartsWith("mono"))
          return main;
      }
      catch (Exception e)
      {
        LOG.Debug("Failed to get the main module of this process. " + e.Message, e);
      }
      return "mono";
    }

    private class RunProcess : IRunProcess
    {
      private readonly string myExecutable;
      private readonly string[] myArguments;
      private readonly EnvironmentArg[] myEnvironment;

      public RunProcess(string executable, string[] arguments, EnvironmentArg[] environment)
      {
        myExecutable = executable;
        myArguments = arguments;
        myEnvironment = environment ?? new EnvironmentArg[0];
      }

      public string Executable
      {
        get { return myExecutable; }
      }

      public string[] Arguments
      {
        get { return myArguments; }
      }

      public EnvironmentArg[] AddtitionalEnvironment
      {
        get { return myEnvironment; }
      }
    }
  }
}
