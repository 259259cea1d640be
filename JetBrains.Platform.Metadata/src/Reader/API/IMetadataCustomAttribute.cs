using System.Collections.Generic;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Utils;

namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// A custom attribute (CustomAttribute row) with its decoded arguments.
  /// </summary>
  public interface IMetadataCustomAttribute : IMetadataEntity
  {
    IMetadataMethod UsedConstructor { get; }
    MetadataAttributeValue[] ConstructorArguments { get; }
    IMetadataCustomAttributeFieldInitialization[] InitializedFields { get; }
    IMetadataCustomAttributePropertyInitialization[] InitializedProperties { get; }
  }
}
