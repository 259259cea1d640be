using System;

namespace JetBrains.Metadata.Access
{
  /// <summary>
  /// First byte of a signature or permission set blob (ECMA-335 II.23.2.1 to II.23.2.3, II.23.1.3).
  /// </summary>
  [Flags]
  public enum Prologs : byte
  {
    /// <summary>Default calling convention of a method signature.</summary>
    Method = 0x00,
    MethodVarArgs = 0x05,
    GenericSignature = 0x10,
    HasThis = 0x20,
    ExplicitThis = 0x40,
    /// <summary>'.', the start of a .NET 2.0 permission set blob.</summary>
    PermissionSetBlob20 = 0x2e
  }
}
