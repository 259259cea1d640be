/*
 * Creates catalogue assemblies, types and attributes while sharing equal instances. Assemblies are
 * cached by full name and location, and types by full name and assembly. Attribute property names,
 * string property values and namespaces are interned. A repeated request with the same key returns
 * the first object, and its callbacks are not evaluated again.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Metadata.Utils;
using JetBrains.Util;
using JetBrains.Util.DataStructures;

namespace JetBrains.Application.Parts
{
  public class FlyweightPartFactory : IPartCatalogueFactory
  {
    private readonly Dictionary<Pair<string, PartCatalogueAssembly>, PartCatalogueType> myTypes =
      new Dictionary<Pair<string, PartCatalogueAssembly>, PartCatalogueType>();

    private readonly Dictionary<Pair<string, string>, PartCatalogueAssembly> myAssemblies =
      new Dictionary<Pair<string, string>, PartCatalogueAssembly>();

    private readonly DataIntern<string> myStrings = new DataIntern<string>();

    public PartCatalogueAttribute CreateAttribute(PartCatalogueType type, IEnumerable<Pair<string, object>> properties)
    {
      return new PartCatalogueAttribute(type,
        properties.Select(pair =>
        {
          string name = myStrings.Intern(pair.First);
          string stringValue = pair.Second as string;
          // Only string values are interned. Other values pass through as they are.
          object value = stringValue != null ? (object) myStrings.Intern(stringValue) : pair.Second;
          return new PartAttributeProperty(name, value);
        }));
    }

    public PartCatalogueAssembly CreateAssembly(AssemblyNameInfo assemblyName, string location,
      System.Func<IEnumerable<PartCatalogueAttribute>> attributes)
    {
      return CreateAssembly(assemblyName.FullName, assemblyName, location, attributes);
    }

    public PartCatalogueAssembly CreateAssembly(string assemblyName, string location,
      System.Func<IEnumerable<PartCatalogueAttribute>> attributes)
    {
      return CreateAssembly(assemblyName, null, location, attributes);
    }

    private PartCatalogueAssembly CreateAssembly(string assemblyFullName, AssemblyNameInfo assemblyName, string location,
      System.Func<IEnumerable<PartCatalogueAttribute>> attributes)
    {
      // Location may be null, and the name still separates the keys. The string overload passes a
      // null AssemblyNameInfo, so one is built from the name below.
      var key = Pair.Of(assemblyFullName, location);
      PartCatalogueAssembly assembly;
      if (myAssemblies.TryGetValue(key, out assembly))
        return assembly;

      assembly = new PartCatalogueAssembly(assemblyName ?? new AssemblyNameInfo(assemblyFullName),
        location != null ? new FileSystemPath(location) : null);
      // The assembly is cached before attributes() runs, so a request for this same key during
      // attribute creation gets this object back.
      myAssemblies[key] = assembly;

      assembly.AddAttributes(attributes());
      return assembly;
    }

    public PartCatalogueType CreateType(string fullName, PartCatalogueAssembly assembly,
      System.Func<IEnumerable<PartCatalogueType>> baseTypes,
      System.Func<IEnumerable<PartCatalogueAttribute>> attributes)
    {
      var key = Pair.Of(fullName, assembly);
      PartCatalogueType type;
      if (myTypes.TryGetValue(key, out type))
        return type;

      // Generic arguments in brackets may contain dots, so the namespace split only looks before
      // the first '['. For example, A.B.C`1[[X.Y]] gives bracket 7 and last dot 3, so the local
      // name is C`1[[X.Y]] and the namespace is A.B.
      var bracket = fullName.IndexOf('[');
      if (bracket == -1)
        bracket = fullName.Length;

      var point = fullName.LastIndexOf('.', bracket - 1);
      if (point == -1)
      {
        // With no dot before the bracket, the whole name is the local name and the namespace is
        // empty.
        type = new PartCatalogueType(fullName, string.Empty, assembly, baseTypes());
      }
      else
      {
        string localName = fullName.Substring(point + 1);
        string ns = myStrings.Intern(fullName.Substring(0, point));
        type = new PartCatalogueType(localName, ns, assembly, baseTypes());
      }

      // baseTypes() has already run at this point, but attributes() runs only after caching, as
      // with assemblies.
      myTypes[key] = type;
      type.AddAttributes(attributes());

      return type;
    }
  }
}
