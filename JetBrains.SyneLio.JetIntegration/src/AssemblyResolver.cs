/*
 * Lets the current AppDomain reuse an assembly it has already loaded when a load request fails,
 * matching by simple name, culture and a version comparer supplied by the caller. The constructor
 * hooks AppDomain.AssemblyResolve and Dispose unhooks it, so the handler is active only while the
 * instance lives. Only simple names registered through RegisterAssemblyNames are handled, and
 * every other request gets null so other handlers may answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Metadata.Utils;

namespace JetBrains.SyneLio.JetIntegration
{
  public class AssemblyResolver : IDisposable
  {
    private readonly IEqualityComparer<Version> myVersionComparer;
    /// <summary>
    /// Holds simple names without version or key, and the HashSet drops duplicates.
    /// </summary>
    private readonly ICollection<string> myAssemblyNames = new HashSet<string>(); 
    /// <summary>
    /// Both caches are keyed by the full requested name, so a given request is searched at most
    /// once per instance, whether or not it was found.
    /// </summary>
    private readonly IDictionary<string, Assembly> myResolvedAssemblies = new Dictionary<string, Assembly>();
    private readonly ICollection<string> myUnresolvedAssemblies = new List<string>();

    public AssemblyResolver(IEqualityComparer<Version> versionComparer)
    {
      myVersionComparer = versionComparer;
      AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
    }

    #region IDisposable implementation

    public void Dispose()
    {
      AppDomain.CurrentDomain.AssemblyResolve -= ResolveAssembly;
    }

    #endregion

    public void RegisterAssemblyNames(IEnumerable<string> names)
    {
      foreach (var name in names)
        myAssemblyNames.Add(name);
    }

    private Assembly ResolveAssembly(object sender, ResolveEventArgs args)
    {
      if (myResolvedAssemblies.ContainsKey(args.Name))
        return myResolvedAssemblies[args.Name];
      if (myUnresolvedAssemblies.Contains(args.Name))
        return null;

      var assemblyNameInfo = new AssemblyNameInfo(args.Name);
      if (!myAssemblyNames.Contains(assemblyNameInfo.Name))  //--- check if we can handle this assembly
        return null;

      var assembly = TryToLocateAssemblyInCurrentDomain(assemblyNameInfo);
      if (assembly != null)
        myResolvedAssemblies.Add(args.Name, assembly);
      else
        myUnresolvedAssemblies.Add(args.Name);
      return assembly;
    }

    private Assembly TryToLocateAssemblyInCurrentDomain(AssemblyNameInfo targetInfo)
    {
      return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(
        assembly =>
          {
            var loadedAssemblyInfo = new AssemblyNameInfo(assembly.FullName);
            // Culture comparison is ordinal and case-sensitive. Version equality comes from the
            // comparer, which need not require identical versions.
            return string.Equals(loadedAssemblyInfo.Name, targetInfo.Name) &&
                   string.Equals(loadedAssemblyInfo.CultureInfo, targetInfo.CultureInfo) &&
                   myVersionComparer.Equals(loadedAssemblyInfo.Version, targetInfo.Version);
          });
    }
  }
}
