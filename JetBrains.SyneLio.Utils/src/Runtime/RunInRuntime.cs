using System;
using System.IO;
using System.Reflection;
using JetBrains.Container;
using log4net;

namespace JetBrains.SyneLio.Utils.Runtime
{
  /// <summary>
  /// Runs a program in the runtime and platform it asks for: here when this process meets the
  /// request, else in a new process (see <see cref="ProcessRun"/>).
  /// </summary>
  public static class RunInRuntime
  {
    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();

    /// <summary>
    /// Set in the environment of a process started to switch the runtime, to the request it was
    /// started for. A process that gets the same request again runs it itself, so a request that
    /// no runtime here can meet ends after one restart, not in endless restarts.
    /// </summary>
    public const string SWITCHED_RUNTIME_VARIABLE = "SYNELIO_SWITCHED_RUNTIME";

    /// <summary>
    /// True: the caller is to run here. False: the assembly has already run in a new process with
    /// the same arguments, and exitCode is that process's exit code.
    /// </summary>
    public static bool DoRunInRuntime(PlatformVersion version, PlatformType platform, Assembly assembly, string[] args, out int exitCode)
    {
      exitCode = 0;
      if (CurrentEnvironment.IsMatched(version, platform))
        return true;

      var request = ParseUtil.ToString(version) + " " + ParseUtil.ToString(platform);
      if (Environment.GetEnvironmentVariable(SWITCHED_RUNTIME_VARIABLE) == request)
      {
        LOG.WarnFormat("Runtime {0} was asked for, but the restarted process runs under {1} {2}; running here",
                       request, ParseUtil.ToString(CurrentEnvironment.Version()), ParseUtil.ToString(CurrentEnvironment.Platform()));
        return true;
      }

      LOG.InfoFormat("Restarting {0} under {1}", assembly.GetName().Name, request);
      var run = ProcessRun.CreateArguments(AssemblyHelper.GetAssemblyPath(assembly), version, platform, args,
                                           new[] {new EnvironmentArg(SWITCHED_RUNTIME_VARIABLE, request)});
      exitCode = ProcessRun.Run(run);
      return false;
    }

    /// <summary>
    /// Runs the executable in a new process under the requested runtime and returns its exit code.
    /// </summary>
    public static int ForkInRuntime(PlatformVersion version, PlatformType platform, string executable, string[] args)
    {
      return ProcessRun.RunWithCommandLine(version, platform, executable, args);
    }

    /// <summary>
    /// Runs the entry point of the assembly in a new application domain based in the assembly's
    /// folder (with its .config file when there is one) and returns the exit code.
    /// </summary>
    public static int RunInDomain(Assembly assembly, string[] args)
    {
      var location = AssemblyHelper.GetAssemblyPath(assembly);
      var setup = new AppDomainSetup();
      setup.ApplicationBase = Path.GetDirectoryName(location);
      var config = location + ".config";
      if (File.Exists(config))
        setup.ConfigurationFile = config;

      var domain = AppDomain.CreateDomain(Path.GetFileNameWithoutExtension(location), null, setup);
      try
      {
        return domain.ExecuteAssembly(location, args);
      }
      finally
      {
        try
        {
          AppDomain.Unload(domain);
        }
        catch (CannotUnloadAppDomainException e)
        {
          LOG.Warn("Failed to unload domain of " + location + ". " + e.Message, e);
        }
      }
    }
  }
}
