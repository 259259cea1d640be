/*
 * Parses a type name string into IMetadataType values with MSIL array-rank order by supplying the
 * base parser's factory hooks. The base parser walks the parse tree and calls these hooks
 * innermost first, so each pointer, array or reference hook receives an element type that is
 * already built. Named types are looked up through the stored provider. Any failure while parsing
 * ends in CreateUnresolvedType for the whole text.
 */
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Metadata.Utils.TypeName;
using JetBrains.Util;

namespace JetBrains.Metadata.Reader.Impl
{
  public class MetadataSpecificTypeNameParser : AbstractTypeNameParser<IMetadataType>
  {
    private readonly bool mySearchReferencedAssemblies;
    /// <summary>
    /// Looked up once per named type, including each generic argument, with the
    /// referenced-assemblies flag passed on unchanged.
    /// </summary>
    private readonly ITypeInfoByNameProvider myTypeInfoByNameProvider;

    /// <summary>
    /// Uses MSIL rank order, so the last array suffix is the outermost array.
    /// </summary>
    public MetadataSpecificTypeNameParser(string typeName, ITypeInfoByNameProvider typeInfoByNameProvider, bool searchReferencedAssemblies)
      : base(typeName, TypeNameParserArrayRanksOrder.MSIL)
    {
      myTypeInfoByNameProvider = typeInfoByNameProvider;
      mySearchReferencedAssemblies = searchReferencedAssemblies;
    }


    #region Overrides of AbstractTypeNameParser

    /// <summary>
    /// Wraps the raw text in an UnresolvedTypeInfo, so a name that cannot be parsed still yields a
    /// class type rather than an exception.
    /// </summary>
    protected override IMetadataType CreateUnresolvedType(string typeName, TextRange typeNameRange)
    {
      return MetadataTypeFactory.CreateClassType(new UnresolvedTypeInfo(typeName), null, null, false);
    }

    protected override IMetadataType CreateTypeByNameAndAssembly(string typeName, TextRange typeNameRange, string assemblyName,
      TextRange assemblyNameRange, TextRange assemblyFullNameRange, IMetadataType[] genericParameters)
    {
      // A null assembly name is passed on as null, leaving the lookup to the provider
      // and the referenced-assemblies flag.
      return MetadataTypeFactory.CreateClassType(
        myTypeInfoByNameProvider.GetTypeInfoFromQualifiedName(typeName,
          assemblyName == null ? null : assemblyName, mySearchReferencedAssemblies),
        genericParameters, null, false);
    }

    protected override IMetadataType CreatePointerType(IMetadataType elementType)
    {
      return MetadataTypeFactory.CreatePointerType(elementType, null, false);
    }

    /// <summary>
    /// Used for "[,]"-style and "[*]" suffixes; the base parser always passes empty sizes and lower
    /// bounds.
    /// </summary>
    protected override IMetadataType CreateArrayType(IMetadataType elementType, uint rank, uint[] sizes, int[] lBounds)
    {
      return MetadataTypeFactory.CreateArrayType(elementType, rank, sizes, lBounds, null, false);
    }

    /// <summary>
    /// Used for each "[]" vector suffix.
    /// </summary>
    protected override IMetadataType CreateArrayType(IMetadataType elementType)
    {
      return MetadataTypeFactory.CreateArrayType(elementType, null, false);
    }

    protected override IMetadataType CreateReferenceType(IMetadataType elementType)
    {
      return MetadataTypeFactory.CreateReferenceType(elementType, null, false);
    }

    #endregion
  }
}
