/*
 * Binds the given assemblies into a new JetContainer, resolves the single IApplication and returns
 * its exit code. A failure in resolving or running prints the exception and returns -1. The
 * container is disposed in either case.
 */
using System;
using System.Reflection;

namespace JetBrains.Container
{
  public class ComponentsExecutable
  {
    public static int Main(string[] args, params Assembly[] assemblies)
    {
      using (JetContainer container = new JetContainer())
      {
        foreach (Assembly assembly in assemblies)
          container.Binder.BindAssemblyRecursive(assembly);

        try
        {
          IApplication app = (IApplication) container.GetComponent(typeof(IApplication));
          return app.Run(args);
        }
        catch (Exception e)
        {
          Console.Out.WriteLine("Unhandled exception: " + e);
          return -1;
        }
      }
    }
  }
}
