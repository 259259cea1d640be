// Stand-in for the Visual Studio IDE (devenv), which is not to be had here: the IDE's part in a package's life, no more.
// Usage: VisualStudioHost <package assembly> <package type> [<IDE version, default 11.0.50727.1>] [/Option[:value]]...
// (the options are the IDE's command line, as the package reads it through IVsAppCommandLine). Each
// /Package:<assembly path>|<package type> is a further package installed in the IDE: it is created and sited first,
// and IVsShell.IsPackageLoaded answers it by its type's GUID (as it answers the package given first). An argument
// ending in .sln is a solution the IDE opens (IVsSolution.OpenSolutionFile) once the package is sited.
// It loads the package assembly, creates the package type given by name (as the IDE creates a registered package), sites
// it with the shell services of a plain IDE of that version with no open solution (Ide.CreateServices), runs its message
// loop for a while (2 s, or the seconds of /MessageLoop:<seconds>), then asks the package whether it may close and closes it. Every service query and call is logged to standard output.
// /Exec:<command set GUID>:<command id> is the user's click on a package's command once the loop has run: the IDE asks
// the packages' command targets for the command's status, executes it if enabled, and runs its loop as long again. A
// modal window the command opens is up as long as that loop; then the user closes it (its title and texts are logged).
// No editor, no windows, no COM registration or activation: the services are C# objects handed over as the IDE hands
// over its COM objects. Exits with 0 when the package took the site and closed, 1 when it refused, 2 on a bad command line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.VisualStudio.OLE.Interop;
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

    /// <summary>
    /// Creates the package type from the assembly, sites it and keeps it among the IDE's loaded packages; null when
    /// the package refused the site.
    /// </summary>
    private static IVsPackage LoadPackage(Ide ide, ServiceProvider services, string assemblyPath, string typeName)
    {
      Log("Loading the package {0} from {1}", typeName, assemblyPath);
      var type = Assembly.LoadFrom(Path.GetFullPath(assemblyPath)).GetType(typeName, true);
      var package = (IVsPackage) Activator.CreateInstance(type);
      ide.Packages[type.GUID] = package;
      int hr = package.SetSite(services);
      Log("IVsPackage.SetSite = 0x{0:X8}", hr);
      return hr == Service.S_OK ? package : null;
    }

    /// <summary>
    /// The user's click on a command, given as &lt;command set GUID&gt;:&lt;command id&gt;: the IDE asks the loaded packages'
    /// command targets for its status and executes it through the first that knows its command set, if it is enabled.
    /// </summary>
    private static void Exec(Ide ide, string command)
    {
      var group = new Guid(command.Substring(0, command.LastIndexOf(':')));
      var id = uint.Parse(command.Substring(command.LastIndexOf(':') + 1));
      foreach (var target in ide.Packages.Values.OfType<IOleCommandTarget>())
      {
        var status = new[] {new OLECMD {cmdID = id}};
        int hr = target.QueryStatus(ref group, 1, status, IntPtr.Zero);
        Log("Command {0}:{1}: QueryStatus = 0x{2:X8}, flags {3}", group, id, hr, (OLECMDF) status[0].cmdf);
        if (hr == CommandDispatcherAnswers.OLECMDERR_E_UNKNOWNGROUP)
          continue;
        if (((OLECMDF) status[0].cmdf & OLECMDF.OLECMDF_ENABLED) != 0)
          Log("Command {0}:{1}: Exec = 0x{2:X8}", group, id, target.Exec(ref group, id, 0, IntPtr.Zero, IntPtr.Zero));
        return;
      }
    }

    /// <summary>
    /// The click while the IDE's loop runs for the given time: a modal window the command opens runs its own loop, in
    /// which the user reads the window for that time, then closes it.
    /// </summary>
    private static void Exec(Ide ide, string command, TimeSpan loop)
    {
      var user = new Timer {Interval = (int) loop.TotalMilliseconds};
      user.Tick += (sender, e) =>
      {
        foreach (var form in Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToList())
        {
          Log("Modal window \"{0}\": {1}", form.Text, string.Join(" | ", Texts(form)));
          form.Close();
        }
      };
      user.Start();
      using (user)
        Exec(ide, command);
    }

    private static IEnumerable<string> Texts(Control control)
    {
      return control.Controls.Cast<Control>().Where(child => child.Visible).SelectMany(child =>
        new[] {child.Text.Replace(Environment.NewLine, " ").Replace('\n', ' ')}.Where(text => text.Length > 0).Concat(Texts(child)));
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
      var packages = new List<string[]>();
      string solution = null;
      foreach (var arg in args.Skip(2))
      {
        int colon = arg.IndexOf(':');
        if (arg.EndsWith(".sln", StringComparison.OrdinalIgnoreCase))
          solution = arg;
        else if (!arg.StartsWith("/"))
          version = new Version(arg);
        else if (arg.StartsWith("/Package:", StringComparison.OrdinalIgnoreCase) && arg.Contains("|"))
          packages.Add(arg.Substring(colon + 1).Split('|'));
        else
          options[colon < 0 ? arg.Substring(1) : arg.Substring(1, colon - 1)] = colon < 0 ? "" : arg.Substring(colon + 1);
      }
      var ide = new Ide(version, options);
      Log("Visual Studio {0} (stand-in), registry root {1}", ide.Version, ide.RegistryRoot);
      var services = ide.CreateServices();

      foreach (var other in packages)
        if (LoadPackage(ide, services, other[0], other[1]) == null)
          return 1;
      var package = LoadPackage(ide, services, args[0], args[1]);
      if (package == null)
        return 1;
      if (solution != null)
        ((IVsSolution) services[typeof(SVsSolution)].GetTransparentProxy()).OpenSolutionFile(0, solution);

      string seconds, command;
      var loop = TimeSpan.FromSeconds(options.TryGetValue("MessageLoop", out seconds) ? double.Parse(seconds) : 2);
      RunMessageLoop(loop);
      if (options.TryGetValue("Exec", out command))
      {
        Exec(ide, command, loop);
        RunMessageLoop(loop);
      }

      int canClose;
      int hr = package.QueryClose(out canClose);
      Log("IVsPackage.QueryClose = 0x{0:X8}, can close: {1}", hr, canClose != 0);
      if (hr != Service.S_OK || canClose == 0)
        return 1;
      hr = package.Close();
      Log("IVsPackage.Close = 0x{0:X8}", hr);
      foreach (var other in ide.Packages.Values.Where(p => p != package))
        other.Close();
      Log("Services asked: {0}", string.Join("; ", services.Queries));
      return hr == Service.S_OK ? 0 : 1;
    }
  }
}
