// Stand-in for the Visual Studio IDE (devenv), which is not to be had here: the IDE's part in a package's life, no more.
// Usage: VisualStudioHost <package assembly> <package type> [<IDE version, default 11.0.50727.1>] [/Option[:value]]...
// (the options are the IDE's command line, as the package reads it through IVsAppCommandLine).
// It loads the package assembly, creates the package type given by name (as the IDE creates a registered package), sites
// it with the shell services of a plain IDE of that version with no open solution (Ide.CreateServices), runs its message
// loop for a while, then asks the package whether it may close and closes it. Every service query and call is logged to standard output.
// No editor, no windows, no COM registration or activation: the services are C# objects handed over as the IDE hands
// over its COM objects. Exits with 0 when the package took the site and closed, 1 when it refused, 2 on a bad command line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.VisualStudio.Shell.Interop;

namespace VisualStudioHost
{
  public static class Program
  {
    public static void Log(string format, params object[] args)
    {
      Console.Out.WriteLine("[VS] " + format, args);
    }

    /// <summary>
    /// The IDE's message loop while it is up, where what the package queued on its thread runs. Under Mono the platform's
    /// dispatcher (JetBrains.Threading.JetDispatcher) runs its queue only under its own pump, which no Win32 or WPF loop
    /// drives: the loop here is that pump, found by name among the loaded assemblies (when the package has the platform).
    /// </summary>
    private static void RunMessageLoop(TimeSpan time)
    {
      foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
      {
        var dispatcher = assembly.GetType("JetBrains.Threading.JetDispatcher");
        if (dispatcher == null) continue;
        Log("Message loop for {0}", time);
        dispatcher.GetMethod("Run", new[] {typeof(TimeSpan)}).Invoke(null, new object[] {time});
        return;
      }
    }

    [STAThread]
    public static int Main(string[] args)
    {
      if (args.Length < 2)
      {
        Console.Error.WriteLine("Usage: VisualStudioHost <package assembly> <package type> [<IDE version>] [/Option[:value]]...");
        return 2;
      }
      var version = new Version("11.0.50727.1");
      var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      foreach (var arg in args.Skip(2))
      {
        int colon = arg.IndexOf(':');
        if (!arg.StartsWith("/"))
          version = new Version(arg);
        else
          options[colon < 0 ? arg.Substring(1) : arg.Substring(1, colon - 1)] = colon < 0 ? "" : arg.Substring(colon + 1);
      }
      var ide = new Ide(version, options);
      Log("Visual Studio {0} (stand-in), registry root {1}", ide.Version, ide.RegistryRoot);
      var services = ide.CreateServices();

      Log("Loading the package {0} from {1}", args[1], args[0]);
      var type = Assembly.LoadFrom(Path.GetFullPath(args[0])).GetType(args[1], true);
      var package = (IVsPackage) Activator.CreateInstance(type);

      int hr = package.SetSite(services);
      Log("IVsPackage.SetSite = 0x{0:X8}", hr);
      if (hr != Service.S_OK)
        return 1;

      RunMessageLoop(TimeSpan.FromSeconds(2));

      int canClose;
      hr = package.QueryClose(out canClose);
      Log("IVsPackage.QueryClose = 0x{0:X8}, can close: {1}", hr, canClose != 0);
      if (hr != Service.S_OK || canClose == 0)
        return 1;
      hr = package.Close();
      Log("IVsPackage.Close = 0x{0:X8}", hr);
      Log("Services asked: {0}", string.Join("; ", services.Queries));
      return hr == Service.S_OK ? 0 : 1;
    }
  }
}
