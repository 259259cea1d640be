/*
 * Builds a parts catalogue from an explicit set of types that are already loaded, without loading
 * any assemblies. Each type is turned into a part through a flyweight factory created just for
 * this catalogue. Null types and types that fail conversion are logged and dropped instead of
 * aborting construction. Parts are sorted by assembly-qualified name, and their assemblies are
 * collected without repeats and sorted by full name, so both getters give a stable order for the
 * same input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Application.Parts
{
  public class TypesPartsCatalogue : IPartsCatalogue
  {
    private readonly PartCatalogueAssembly[] myAssemblies;
    private readonly PartCatalogueType[] myParts;

    /// <summary>
    /// The cast makes the call bind to the sequence constructor instead of this params one.
    /// </summary>
    public TypesPartsCatalogue([NotNull] params Type[] types) : this((IEnumerable<Type>) types)  {}

    public TypesPartsCatalogue([NotNull] IEnumerable<Type> types)
    {
      {
        if (types == null) throw new ArgumentNullException("types");
        IPartCatalogueFactory typeFactory = new FlyweightPartFactory();
        myParts =
          types.
            SelectNotNull(type =>
            {
              if (type == null)
              {
                Logger.LogException(new NullReferenceException("One of the part catalog types is Null."));
                return null;
              }
              try
              {
                return PartHelpers.CreateType(type, typeFactory);
              }
              catch (Exception ex)
              {
                var message = new InvalidOperationException("Could not create parttype out of a part catalog type.",
                  ex);
                Logger.LogException(message);
                return null;
              }
            }).
            OrderBy(type => type.AssemblyQualifiedName).
            ToArray();
      }
      try
      {
        // Distinct removes an assembly shared by several parts, so each assembly is listed once.
        myAssemblies = myParts.SelectNotNull(part => part.Assembly).Distinct().OrderBy(ass => ass.AssemblyName.FullName).ToArray();
      }
      catch (Exception e)
      {
        Logger.LogException("Could not extract assemlbies out of part catalog types.", e);
        // If collecting fails, the field is still unassigned and therefore null, so it falls back
        // to an empty array and GetAssemblies does not return null.
        myAssemblies = myAssemblies ?? EmptyArray.GetInstance<PartCatalogueAssembly>();
      }
    }

    #region IPartsCatalogue Members

    IEnumerable<PartCatalogueAssembly> IPartsCatalogue.GetAssemblies()
    {
      return myAssemblies;
    }

    IEnumerable<PartCatalogueType> IPartsCatalogue.GetParts()
    {
      return myParts;
    }

    #endregion
  }
}
