namespace JetBrains.Metadata.Reader.API
{
  public static class FindElementTypeEx
  {
    /// <summary>
    /// The element type a type maps to (a primitive, or ByRef, Ptr, Array); End for any other.
    /// </summary>
    public static ElementType FindElementType(this IMetadataType type)
    {
      return MetadataLoader.FindElementType(type);
    }

    /// <summary>The primitive element type of a type; End for any other.</summary>
    public static ElementType FindElementType(this IMetadataTypeInfo typeInfo)
    {
      return MetadataLoader.FindElementType(typeInfo);
    }
  }
}
