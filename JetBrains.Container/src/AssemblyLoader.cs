/*
 * Loads an assembly either by its name or by a file path. Load failures are logged and turned into
 * a null result, so only a null argument makes these methods throw. The file overload first reads
 * the assembly name from the file and tries the name-based load. If that yields nothing, it falls
 * back to Assembly.LoadFrom on the path.
 */
using System;
using System.IO;
using System.Reflection;
using JetBrains.Annotations;
using log4net;

namespace JetBrains.Container
{
  public class AssemblyLoader
  {
    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();
    
    /// <summary>
    /// When Assembly.Load fails for any reason, this returns null and logs the exception at Info
    /// level instead of throwing.
    /// </summary>
    public static Assembly LoadAssembly([NotNull]AssemblyName name)
    {
      if (name == null)
        throw new ArgumentNullException("name");
      
      try
      {
        return Assembly.Load(name);
      }
      catch(Exception e)
      {
        LOG.Info("Failed to load assembly via AssemblyName from " + name.FullName + " ", e);
      }

      return null;
    }

    [CanBeNull]
    private static AssemblyName LoadAssemblyName([NotNull]string file)
    {
      if (file == null)
        throw new ArgumentNullException("file");

      try
      {
        return AssemblyName.GetAssemblyName(file);
      }
      catch (Exception e)
      {
        LOG.Info("Failed to load assembly name from " + file + " ", e);
      }

      return null;
    }

    [CanBeNull]
    public static Assembly LoadAssembly([NotNull]string file)
    {
      if (file == null)
        throw new ArgumentNullException("file");
      
      if (!File.Exists(file))
      {
        LOG.DebugFormat("Assmbly file {0} does not exist", file);
        return null;
      }
      
      // The name-based load is tried first. LoadFrom is reached only when the name cannot be read
      // from the file or the load by name returns null.
      AssemblyName name = LoadAssemblyName(file);

      if (name != null)
      {
        Assembly assembly = LoadAssembly(name);

        if (assembly != null)
          return assembly;
      }

      try
      {
        return Assembly.LoadFrom(file);
      }
      catch(Exception e)
      {
        LOG.Info("Failed to load assembly via LoadFrom from " + file + " ", e);
      }

      LOG.WarnFormat("Failed to load assembly from {0}", file);
      return null;
    }
  }
}
