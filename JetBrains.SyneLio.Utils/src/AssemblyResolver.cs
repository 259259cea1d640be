using System;
using System.Collections;
using System.IO;
using System.Reflection;

namespace JetBrains.SyneLio.Utils
{
  /// <summary>
  /// Answers the current domain's failed assembly lookups from a list of folders: the first
  /// "name.dll" or "name.exe" found there, in the order the folders were added, is loaded. An
  /// assembly already loaded into the domain under the same full name is returned as it is.
  /// </summary>
  public class AssemblyResolver : EternalMarshalByRef
  {
    private readonly ArrayList myPaths = new ArrayList();

    public AssemblyResolver()
    {
      AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
    }

    public AssemblyResolver(params string[] paths) : this()
    {
      AddPaths(paths);
    }

    public void AddPaths(params string[] paths)
    {
      lock (myPaths)
        foreach (string path in paths)
          if (path != null && !myPaths.Contains(path))
            myPaths.Add(path);
    }

    private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
    {
      var name = new AssemblyName(args.Name);
      foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
        if (loaded.FullName == args.Name)
          return loaded;

      string[] paths;
      lock (myPaths)
        paths = (string[]) myPaths.ToArray(typeof (string));
      foreach (string path in paths)
        foreach (string extension in new[] {".dll", ".exe"})
        {
          var file = Path.Combine(path, name.Name + extension);
          if (File.Exists(file))
            return Assembly.LoadFrom(file);
        }
      return null;
    }
  }
}
