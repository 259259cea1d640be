/*
 * Prepends the runner version, "MSIL" and an NUnit version label to the command-line arguments,
 * then hands them to NUnitLauncher2.Main and returns its exit code.
 */
using System;
using System.IO;
using JetBrains.BuildServer.NAntLoggers;
using JetBrains.SyneLio.Utils.Runtime;

namespace JetBrains.SyneLio.NUnitBootstrap.Backward
{
  public class Program
  {
    public static int Main(string[] args)
    {
      var runnerVersion = ParseUtil.ToString(CurrentEnvironment.Version());
      var assemblyBasename = Path.GetFileNameWithoutExtension(new Uri(typeof(Program).Assembly.CodeBase).LocalPath);
      var nunitVirtualVersion = "NUnit-2.2.10";
      // The VSTS label is used only on CLR major version 2 when the assembly's file name ends with
      // "VSTS".
      if (Environment.Version.Major == 2 && assemblyBasename.EndsWith("VSTS"))
        nunitVirtualVersion = "NUnit-2.2.9-VSTS";

      // The original arguments follow the three prepended values, from index 3, in their original
      // order.
      string[] parameters = new string[args.Length + 3];
      parameters[0] = runnerVersion;
      parameters[1] = "MSIL";
      parameters[2] = nunitVirtualVersion;
      Array.Copy(args, 0, parameters, 3, args.Length);
      return NUnitLauncher2.Main(parameters);
    }
  }
}
