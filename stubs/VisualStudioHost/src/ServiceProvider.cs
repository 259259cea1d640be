// Stand-in for the Visual Studio IDE: the service provider the IDE sites a package with. It answers QueryService for
// the shell services it holds (by service GUID, for any of the service's interfaces), logs each query, and gives
// E_NOINTERFACE for the services it does not hold, as the IDE does for a service that is not there.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.OLE.Interop;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace VisualStudioHost
{
  public sealed class ServiceProvider : IServiceProvider
  {
    public const int E_NOINTERFACE = unchecked((int) 0x80004002);

    private readonly Dictionary<Guid, Service> myServices = new Dictionary<Guid, Service>();

    /// <summary>
    /// What was asked, in order: the service's name (or GUID) and the interface.
    /// </summary>
    public readonly List<string> Queries = new List<string>();

    public void Add(Type serviceId, Service service)
    {
      myServices[serviceId.GUID] = service;
    }

    public Service this[Type serviceId]
    {
      get { return myServices[serviceId.GUID]; }
    }

    int IServiceProvider.QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
    {
      ppvObject = IntPtr.Zero;
      Service service;
      if (!myServices.TryGetValue(guidService, out service))
      {
        var name = ServiceName(guidService);
        Queries.Add(name);
        Program.Log("QueryService {0}: no such service", name);
        return E_NOINTERFACE;
      }
      Queries.Add(service.Name + " as " + service.InterfaceName(riid));
      if (!service.Serves(riid))
      {
        Program.Log("QueryService {0} as {1}: no such interface", service.Name, service.InterfaceName(riid));
        return E_NOINTERFACE;
      }
      Program.Log("QueryService {0} as {1}", service.Name, service.InterfaceName(riid));
      // the package turns the pointer back into the object (Marshal.GetObjectForIUnknown): it gets the service itself
      ppvObject = Marshal.GetIUnknownForObject(service.GetTransparentProxy());
      return Service.S_OK;
    }

    /// <summary>
    /// The name of the service's type in the SDK's interop assemblies (e.g. SVsOutputWindow), or its GUID.
    /// </summary>
    private static string ServiceName(Guid guidService)
    {
      foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        if (assembly.GetName().Name.StartsWith("Microsoft.VisualStudio") || assembly.GetName().Name.StartsWith("EnvDTE", StringComparison.OrdinalIgnoreCase))
          foreach (var type in assembly.GetExportedTypes())
            if (type.IsInterface && type.GUID == guidService)
              return type.Name;
      return guidService.ToString("B");
    }
  }
}
