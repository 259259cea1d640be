/*
 * Factory for catalogue entries: assemblies, types and attributes. Base types and attribute lists
 * are passed as functions rather than ready sequences, so an implementation can put off building
 * them until asked. An assembly can be named either by structured name info or by a plain string,
 * and attributes take their properties as name and value pairs.
 */
using System;
using System.Collections.Generic;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.Application.Parts
{
  public interface IPartCatalogueFactory
  {
    PartCatalogueAssembly CreateAssembly(AssemblyNameInfo assemblyName, string location,
      Func<IEnumerable<PartCatalogueAttribute>> attributes);

    PartCatalogueType CreateType(string fullName, PartCatalogueAssembly assembly,
      Func<IEnumerable<PartCatalogueType>> baseTypes,
      Func<IEnumerable<PartCatalogueAttribute>> attributes);

    PartCatalogueAssembly CreateAssembly(string assemblyName, string location,
      Func<IEnumerable<PartCatalogueAttribute>> attributes);

    PartCatalogueAttribute CreateAttribute(PartCatalogueType type,
      IEnumerable<Pair<string, object>> properties);
  }
}
