/*
 * Reads the manifest resources of one assembly, either copying them to files or byte arrays or
 * listing their names by extension. ResourceAssemblyCollection loads every .dll resource into the
 * runtime when it is constructed. It pairs a .dll with its matching .pdb resource when one exists
 * and the runtime is not Mono, and keys the results by assembly full name for lookup. It can also
 * write the .dll resources to disk and report each file path with its resource name.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;

namespace JetBrains.BuildServer.Resources
{
  /// <summary>
  /// Provides access to embedded resources
  /// </summary>
  internal class ResourcesCollection
  {
    protected readonly Assembly myResourceAssembly;

    public ResourcesCollection(Assembly resourceAssembly)
    {
      myResourceAssembly = resourceAssembly;
    }

    /// <summary>
    /// The resource name doubles as the file name under basePath, and the full path written is
    /// returned.
    /// </summary>
    public string SaveResorce(string basePath, string resource)
    {
      var file = Path.Combine(basePath, resource);
      using (Stream writer = File.Create(file))
      {
        using (Stream reader = myResourceAssembly.GetManifestResourceStream(resource))
        {
            if (reader == null)
                throw new ArgumentException("Resource " + resource + " was not found in the assembly " + myResourceAssembly.FullName);
          CopyStream(reader, writer);
        }
      }
      return file;
    }
    
    protected static void CopyStream(Stream reader, Stream writer)
    {
      var buffer = new byte[16384];
      while(true)
      {
        // Read returns 0 only at end of stream, which ends the loop. Shorter reads are written at
        // their actual size.
        var size = reader.Read(buffer, 0, buffer.Length);
        if (size == 0) break;
        writer.Write(buffer, 0, size);
      }
    }

    protected static byte[] LoadResource(Assembly from, String name)
    {
        var writer = new MemoryStream();
        using (Stream reader = from.GetManifestResourceStream(name))
        {
            CopyStream(reader, writer);
        }
        return writer.ToArray();
    }
    public string[] EnumerateResources(string ext)
    {
      var names = new ArrayList();
      // Matching is a case-insensitive suffix test, so ".dll" also matches "Foo.DLL".
      foreach(var name in myResourceAssembly.GetManifestResourceNames())
        if (name.ToLower().EndsWith(ext.ToLower()))
          names.Add(name);

      return (string[]) names.ToArray(typeof(string));
    }
  }

  /// <summary>
  /// Provides convenient access to assemblies compiled and saved in resources
  /// </summary>
  internal class ResourceAssemblyCollection : ResourcesCollection
  {
    private readonly Hashtable myAssemblies = new Hashtable();

    public ResourceAssemblyCollection(Assembly resourcesAssembly) : base(resourcesAssembly)
    {
      LoadAssemblies(myAssemblies);
    }

    public Assembly[] Assemblies
    {
      // Each call builds a new array, in Hashtable order.
      get { return (Assembly[]) new ArrayList(myAssemblies.Values).ToArray(typeof (Assembly)); }
    }

    public Assembly GetAssembly(string fullName)
    {
      // The lookup needs the exact full name and returns null when nothing matches; the resolver
      // hands that null back to the runtime.
      return (Assembly) myAssemblies[fullName];
    }

    /// <summary>
    /// Load all assemblies found in resources
    /// </summary>
    /// <param name="assemblies">map: full name -> Assembly</param>
    private void LoadAssemblies(Hashtable assemblies)
    {
      foreach(var name in EnumerateAssemblies())
      {
        var assembly = LoadAssembly(name);
        // Hashtable.Add throws on a duplicate key, so two resources with the same assembly full
        // name make construction fail.
        assemblies.Add(assembly.FullName, assembly);
      }
    }

    public ResourceAssemblyFileAndResource[] SaveAssemblies(string basePath)
    {
      var files = new ArrayList();
      foreach(var name in EnumerateAssemblies())
        files.Add(new ResourceAssemblyFileAndResource(SaveResorce(basePath, name), name));
        
      return (ResourceAssemblyFileAndResource[]) files.ToArray(typeof(ResourceAssemblyFileAndResource));
    }

    private string GetPdbName(string name)
    {
        if (!name.ToLower().EndsWith(".dll")) return null;
        // For example, "Foo.DLL" becomes "Foo.pdb", which is compared case-insensitively with each
        // .pdb resource, and the resource's own spelling is returned.
        var pdb = name.Substring(0, name.Length - ".dll".Length) + ".pdb";
        foreach(string symbols in EnumerateResources(".pdb"))
            if (pdb.ToLower() == symbols.ToLower()) return symbols;
        return null;
    }

    private Assembly LoadAssembly(String name)
    {
        var pdbName = GetPdbName(name);
        // Symbols are passed only outside Mono; otherwise the image is loaded alone.
        if (pdbName != null && !UnderMono())
          return Assembly.Load(LoadResource(myResourceAssembly, name), LoadResource(myResourceAssembly, pdbName));
        else
          return Assembly.Load(LoadResource(myResourceAssembly, name));
    }

    private string[] EnumerateAssemblies()
    {
      return EnumerateResources(".dll");
    }

    private static bool UnderMono()
    {
        // Mono defines a Mono.Runtime type; on other runtimes GetType returns null.
        return Type.GetType("Mono.Runtime") != null;
    }
  }

  public class ResourceAssemblyFileAndResource
  {
    public readonly String Path;
    public readonly String Resource;

    public ResourceAssemblyFileAndResource(String path, String resource)
    {
        Path = path;
        Resource = resource;
    }
  }
}
