/*
 * Lists five categories an IL opcode can fall into; serializable.
 */
using System;

namespace JetBrains.Metadata.IL
{
  [Serializable]
  public enum OpcodeType
  {
    Prefix,
    ObjectModel,
    Primitive,
    Macro,
    Internal
  }
}
