using System.Collections.Generic;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Utils;

namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// One permission attribute of a declarative security row.
  /// </summary>
  public interface IMetadataSecurityAttribute
  {
    IMetadataSecurityRow DeclaringSecurityRow { get; }
    IMetadataTypeInfo Type { get; }
    IMetadataCustomAttributeFieldInitialization[] InitializedFields { get; }
    IMetadataCustomAttributePropertyInitialization[] InitializedProperties { get; }
  }
}
