using System.Collections.Generic;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Utils;

namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// The return value of a method: its signature type and the Param row of sequence 0, if any.
  /// </summary>
  public interface IMetadataReturnValue : IMetadataEntity
  {
    IMetadataMethod DeclaringMethod { get; }
    IMetadataType Type { get; }
    bool HasMarshalSpec { get; }
    IBlob MarshalSpec { get; }
  }
}
