/*
 * Keeps one composite parts catalogue per load key and mirrors it into the shared
 * PartsCatalogueSet, so the parts from a group of assemblies are added, replaced or removed
 * together. The dictionary and the set are kept in step, and every removal takes the catalogue out
 * of both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Application.Parts;

namespace JetBrains.Application
{
  [ShellComponent]
  public class AssemblyManager
  {
    private readonly PartsCatalogueSet myCatalogueSet;
    private readonly Dictionary<string, IPartsCatalogue> myCatalogues = new Dictionary<string, IPartsCatalogue>(); 

    public AssemblyManager(PartsCatalogueSet catalogueSet)
    {
      myCatalogueSet = catalogueSet;
    }

    /// <summary>
    /// Loading under a key that already exists first drops the old catalogue from both the set and
    /// the dictionary, so the later Add cannot hit a duplicate key and the set never holds two
    /// catalogues for one key.
    /// </summary>
    public void LoadAssemblies(string loadKey, IEnumerable<Assembly> assemblies)
    {
      IPartsCatalogue oldCatalogue;
      if (myCatalogues.TryGetValue(loadKey, out oldCatalogue))
      {
        myCatalogues.Remove(loadKey);
        myCatalogueSet.Remove(oldCatalogue);
      }

      // Each assembly gets its own AssemblyPartsCatalogue with a new FlyweightPartFactory, and all
      // of them are wrapped in one composite.
      var compositeCatalogue = new CompositePartsCatalogue(assemblies
                                                               .Select(assembly => new AssemblyPartsCatalogue(assembly, new FlyweightPartFactory()))
                                                               .OfType<IPartsCatalogue>());

      myCatalogues.Add(loadKey, compositeCatalogue);
      myCatalogueSet.Add(compositeCatalogue);
    }

    public void UnloadAssemblies(string loadKey, [NotNull] IEnumerable<Assembly> assemblies)
    {
      if (assemblies == null)
        throw new ArgumentNullException("assemblies");

      // The dictionary indexer throws KeyNotFoundException for a key that was never loaded or was
      // already unloaded.
      var catalogue = myCatalogues[loadKey];
      myCatalogueSet.Remove(catalogue);
      myCatalogues.Remove(loadKey);
    }
  }
}
