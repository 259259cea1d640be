using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Metadata.Utils
{
  /// <summary>
  /// This class resolves references to loaded assemblies based on predefined probing directories.
  /// </summary>
  public class AssemblyResolver : IDisposable
  {
    protected readonly JetHashSet<AppDomain> myInstalledOn = new JetHashSet<AppDomain>();

    protected readonly Func<AssemblyNameInfo, bool> myPredicate;

    protected readonly List<FileSystemPath> myBaseDirs;

    public AssemblyResolver(IEnumerable<FileSystemPath> basedirs)
      : this(basedirs, null)
    {
    }

    public AssemblyResolver(IEnumerable<FileSystemPath> basedirs, Func<AssemblyNameInfo, bool> predicate)
    {
      // The directories are copied once, so later changes to the source sequence have no effect. A
      // single missing directory fails the whole constructor.
      myBaseDirs = basedirs.ToList();
      foreach (var baseDir in myBaseDirs)
      {
        if (!baseDir.ExistsDirectory)
          throw new InvalidOperationException(string.Format("The suggested probing directory “{0}” does not exist.", baseDir));
      }

      myPredicate = predicate;
    }

    public static AssemblyResolver FromAssembly(Assembly assembly)
    {
      return FromAssembly(assembly, null);
    }

    public static AssemblyResolver FromAssembly(Assembly assembly, Func<AssemblyNameInfo, bool> predicate)
    {
      // Probes only the folder that holds the assembly's first module file.
      return new AssemblyResolver(new[] { new FileSystemPath(assembly.GetModules()[0].FullyQualifiedName).Directory }, predicate);
    }

    public void Install(AppDomain appDomain)
    {
      // The set keeps one subscription per domain; subscribing twice would run Resolve twice for
      // each miss.
      if (myInstalledOn.Contains(appDomain))
        return;
      myInstalledOn.Add(appDomain);
      appDomain.AssemblyResolve += Resolve;
    }

    public void Uninstall(AppDomain appDomain)
    {
      if (!myInstalledOn.Contains(appDomain))
        return;
      appDomain.AssemblyResolve -= Resolve;
      myInstalledOn.Remove(appDomain);
    }

    /// <param name="sender">Optional sender object. Usually <see cref="AppDomain"/>.</param>
    /// <param name="args">Event args specifying the unresolved reference</param>
    [CanBeNull]
    private Assembly Resolve(object sender, [NotNull] ResolveEventArgs args)
    {
      var assemblyName = AssemblyNameExtensions.ParseAssemblyName(args.Name);

      if (assemblyName == null)
        return null;

      // With a predicate, names it rejects are left to other handlers.
      if (myPredicate != null && !myPredicate(assemblyName))
        return null;

      // The first existing file wins, in directory order and then extension order. Version,
      // culture and token are not checked.
      foreach (var baseDir in myBaseDirs)
      {
        foreach (var assemblyFileExt in AssemblyNameExtensions.AssemblyFileExtensionsWithDot)
        {
          var file = baseDir.Combine(assemblyName.Name + assemblyFileExt);
          if (file.ExistsFile)
          {
            var a = Assembly.LoadFrom(file.FullPath);
            var an = a.GetName();
            if (an.Name != assemblyName.Name) // .FullName doesn't work for native assemblies
              throw new InvalidOperationException(
                string.Format("The file {0} probed for assembly {1} exists, but contains an assembly with a wrong assembly name {2}.",
                  file.FullPath.QuoteIfNeeded(),
                  assemblyName.FullName.QuoteIfNeeded(),
                  an.FullName.QuoteIfNeeded()));
            return a;
          }
        }
      }
      // Returning null lets the runtime try other handlers or report the load failure.
      return null;
    }

    /// <summary>
    /// Releases the unmanaged resources (if any) and performs other cleanup operations before the <see cref="AssemblyResolver"/> is reclaimed by garbage collection.
    /// </summary>
    ~AssemblyResolver()
    {
      // Unsubscribes from every domain still hooked.
      Dispose();
    }

    /// <summary>
    /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
    /// </summary>
    public void Dispose()
    {
      // Create a copy since Remove modifies the collection while enumerating.
      var appDomains = new List<AppDomain>(myInstalledOn);
      foreach (var k in appDomains)
      {
        Uninstall(k);
      }
      GC.SuppressFinalize(this);
    }
  }
}
