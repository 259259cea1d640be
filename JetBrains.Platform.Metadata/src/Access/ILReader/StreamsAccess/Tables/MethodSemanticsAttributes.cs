using System;

namespace JetBrains.Metadata.Access.ILReader.StreamsAccess.Tables
{
  /// <summary>Semantics column of the MethodSemantics table (ECMA-335 II.23.1.12).</summary>
  [Flags]
  public enum MethodSemanticsAttributes : short
  {
    Setter = 0x0001,
    Getter = 0x0002,
    Other = 0x0004,
    AddOn = 0x0008,
    RemoveOn = 0x0010,
    Fire = 0x0020
  }
}
