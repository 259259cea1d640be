using System.Collections.Generic;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Utils;

namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// A generic parameter (GenericParam row) of a type or a method.
  /// </summary>
  public interface IMetadataGenericArgument : IMetadataEntity
  {
    GenericArgumentKind Kind { get; }
    string Name { get; }
    uint Index { get; }
    IMetadataTypeInfo TypeOwner { get; }
    IMetadataMethod MethodOwner { get; }
    IMetadataType[] TypeConstraints { get; }
    GenericArgumentAttributes Attributes { get; }
  }
}
