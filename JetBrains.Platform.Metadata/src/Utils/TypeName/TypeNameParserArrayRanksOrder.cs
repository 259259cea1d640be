namespace JetBrains.Metadata.Utils.TypeName
{
  /// <summary>
  /// In which order the rank suffixes of a jagged array name apply: "int[][,]" is an array of
  /// two-dimensional arrays in C#, and the other way round in IL.
  /// </summary>
  public enum TypeNameParserArrayRanksOrder
  {
    CSHARP,
    MSIL
  }
}
