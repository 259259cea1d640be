using System.Collections.Generic;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Utils;

namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// A property (Property row) with its accessors.
  /// </summary>
  public interface IMetadataProperty : IMetadataTypeMember
  {
    IMetadataType Type { get; }
    IMetadataMethod Getter { get; }
    IMetadataMethod Setter { get; }
    IMetadataMethod[] OtherAccessors { get; }
    bool IsSpecialName { get; }
  }
}
