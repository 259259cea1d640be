/*
 * Finds every assembly-level attribute of a given type across the assemblies of a parts catalogue
 * set and passes each one to a callback. For each catalogue, it loads the metadata of each of its
 * assemblies from the file location. It then filters the custom attributes by the attribute type's
 * full name. Failures are logged rather than thrown, so one bad assembly or one failing callback
 * does not stop the rest.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Parts;
using JetBrains.DataFlow;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.Application.ComponentModel
{
  public static class CatalogAssemblyAttributes
  {
    public static void ForEachAssemblyAttribute([NotNull] this PartsCatalogueSet thіs, [NotNull] Lifetime lifetime, [NotNull] Type typeAssemblyAttribute, [NotNull] Action<Lifetime, IMetadataCustomAttribute, IMetadataAssembly> FForEachAttribute)
    {
      if(thіs == null) throw new ArgumentNullException("thіs");
      if(lifetime == null) throw new ArgumentNullException("lifetime");
      if(typeAssemblyAttribute == null) throw new ArgumentNullException("typeAssemblyAttribute");
      if(FForEachAttribute == null) throw new ArgumentNullException("FForEachAttribute");
      // The handler gets a per-catalogue lifetime, which is passed on unchanged to the callback
      // for every attribute found in that catalogue.
      thіs.Catalogues.View(lifetime, (lifeCatalog, catalogue) => {
        foreach(PartCatalogueAssembly cat in catalogue.GetAssemblies()) {
          try {
            // A fresh loader with no extra search paths is made for each assembly and disposed
            // once that assembly's attributes have been handled.
            using(var loader = new MetadataLoader(new FileSystemPath[0])) {
              IMetadataAssembly metassembly = loader.LoadFrom(cat.Location, JetFunc<AssemblyNameInfo>.True);
              foreach(IMetadataCustomAttribute attribute in ((IMetadataEntity)metassembly).GetCustomAttributes(typeAssemblyAttribute.FullName)) {
                // Each callback call is guarded on its own, so an exception in one does not skip
                // the remaining attributes of the same assembly.
                Logger.Catch(() => {
                  FForEachAttribute(lifeCatalog, attribute, metassembly);
                });
              }
            }
          } catch(Exception ex) {
            // Errors loading or reading one assembly are logged, and the loop goes on with the
            // next assembly.
            Logger.LogException(ex);
          }
        }
      });
    }
  }
}
