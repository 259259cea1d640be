using System.Collections.Generic;
using System.Security.Permissions;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Utils;

namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// A declarative security row (DeclSecurity): an action and its permission attributes.
  /// </summary>
  public interface IMetadataSecurityRow : IMetadataEntity
  {
    SecurityAction Action { get; }
    IMetadataSecurityAttribute[] Attributes { get; }
  }
}
