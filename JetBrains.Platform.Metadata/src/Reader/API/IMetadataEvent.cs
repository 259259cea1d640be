/*
 * Exposes an event read from an Event row: its handler type, its add, remove and raise accessors,
 * any further accessors, and its special-name flag.
 */
using System.Collections.Generic;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Utils;

namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// An event (Event row) with its accessors.
  /// </summary>
  public interface IMetadataEvent : IMetadataTypeMember
  {
    IMetadataType Type { get; }
    IMetadataMethod Adder { get; }
    IMetadataMethod Remover { get; }
    IMetadataMethod Raiser { get; }
    IMetadataMethod[] OtherMethods { get; }
    bool IsSpecialName { get; }
  }
}
