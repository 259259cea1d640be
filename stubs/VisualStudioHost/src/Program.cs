// Stand-in for the Visual Studio IDE (devenv), which is not to be had here: the IDE's part in a package's life, no more.
// Usage: VisualStudioHost <package assembly> <package type> [<IDE version, default 11.0.50727.1>]
// It loads the package assembly, creates the package type given by name (as the IDE creates a registered package), sites
// it with the shell services of a plain IDE of that version with no open solution (Ide.CreateServices), then asks the
// package whether it may close and closes it. Every service query and call is logged to standard output.
// No editor, no windows, no COM registration or activation: the services are C# objects handed over as the IDE hands
// over its COM objects. Exits with 0 when the package took the site and closed, 1 when it refused, 2 on a bad command line.
using System;
using System.IO;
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

    [STAThread]
    public static int Main(string[] args)
    {
      if (args.Length < 2 || args.Length > 3)
      {
        Console.Error.WriteLine("Usage: VisualStudioHost <package assembly> <package type> [<IDE version>]");
        return 2;
      }
      var ide = new Ide(new Version(args.Length > 2 ? args[2] : "11.0.50727.1"));
      Log("Visual Studio {0} (stand-in), registry root {1}", ide.Version, ide.RegistryRoot);
      var services = ide.CreateServices();

      Log("Loading the package {0} from {1}", args[1], args[0]);
      var type = Assembly.LoadFrom(Path.GetFullPath(args[0])).GetType(args[1], true);
      var package = (IVsPackage) Activator.CreateInstance(type);

      int hr = package.SetSite(services);
      Log("IVsPackage.SetSite = 0x{0:X8}", hr);
      if (hr != Service.S_OK)
        return 1;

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
