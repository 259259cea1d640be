using System;
using System.IO;
using JetBrains.Container;
using log4net;

namespace JetBrains.SyneLio.Utils
{
  /// <summary>
  /// An application domain for one assembly: based in the assembly's folder, configured by the
  /// given config file when it exists. The domain finds this program's own assemblies (the folder
  /// of this library and the extra paths) through an <see cref="AssemblyResolver"/> made inside
  /// it, so objects of this program's types can be created there. Dispose unloads the domain.
  /// </summary>
  public class AppDomainWrapper : IDisposable
  {
    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();
    private AppDomain myDomain;

    public AppDomainWrapper(FileInfo assemblyFile, FileInfo configFile, string[] extraPaths)
    {
      var setup = new AppDomainSetup();
      setup.ApplicationBase = assemblyFile.DirectoryName;
      setup.ApplicationName = assemblyFile.Name;
      if (configFile != null && configFile.Exists)
        setup.ConfigurationFile = configFile.FullName;

      myDomain = AppDomain.CreateDomain(assemblyFile.Name, AppDomain.CurrentDomain.Evidence, setup);

      var paths = new string[extraPaths.Length + 1];
      paths[0] = AssemblyHelper.GetAssemblyDirectory(typeof (AppDomainWrapper));
      Array.Copy(extraPaths, 0, paths, 1, extraPaths.Length);
      var resolverType = typeof (AssemblyResolver);
      myDomain.CreateInstanceFromAndUnwrap(AssemblyHelper.GetAssemblyPath(resolverType.Assembly), resolverType.FullName,
                                           false, 0, null, new object[] {paths}, null, null);
    }

    public AppDomain AppDomain
    {
      get { return myDomain; }
    }

    /// <summary>
    /// Creates an object of the type inside the domain, loading the type's assembly from its file,
    /// and returns it (a proxy for marshal-by-reference types).
    /// </summary>
    public object CreateInstance(Type type, params object[] args)
    {
      return myDomain.CreateInstanceFromAndUnwrap(AssemblyHelper.GetAssemblyPath(type.Assembly), type.FullName, false, 0, null,
                                                  args, null, null);
    }

    /// <summary>
    /// Called when the domain will not unload, for instance because a thread started by a test
    /// does not end. Logs by default.
    /// </summary>
    protected virtual void HandleCannotUnloadDomainException(Exception e)
    {
      LOG.Warn("Failed to unload application domain. " + e.Message, e);
    }

    public void Dispose()
    {
      var domain = myDomain;
      if (domain == null) return;
      myDomain = null;
      try
      {
        AppDomain.Unload(domain);
      }
      catch (CannotUnloadAppDomainException e)
      {
        HandleCannotUnloadDomainException(e);
      }
    }
  }
}
