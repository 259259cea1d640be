namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// A type as a signature spells it: a class type, an array, a pointer, a reference, a generic
  /// parameter or a function pointer, with its custom modifiers.
  /// </summary>
  public interface IMetadataType
  {
    string FullName { get; }
    /// <summary>", " and the declaring assembly's full name, or empty when there is none.</summary>
    string AssemblyQualification { get; }
    string AssemblyQualifiedName { get; }
    bool IsResolved { get; }
    IMetadataTypeModifier[] TypeModifiers { get; }
    bool Pinned { get; }
    void Accept(IMetadataTypeVisitor visitor);
    IMetadataType Transform(IMetadataTypeTransformer transformer);
  }
}
