using System.Collections.Generic;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Utils;

namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// A method parameter: its signature type and its Param row, if any.
  /// </summary>
  public interface IMetadataParameter : IMetadataEntity
  {
    string Name { get; }
    IMetadataType Type { get; }
    IMetadataMethod DeclaringMethod { get; }
    IBlob MarshalSpec { get; }
    bool IsIn { get; }
    bool IsOut { get; }
    bool IsParamArray { get; }
    bool IsOptional { get; }
    bool HasMarshalSpec { get; }
    bool HasDefaultValue { get; }
    object GetDefaultValue();
    IBlob GetDefaultValueBlob();
  }
}
