namespace JetBrains.Metadata.IL
{
  /// <summary>
  /// Kind of the operand that follows an instruction's opcode (ECMA-335 III.1.9): its size and
  /// how it is read.
  /// </summary>
  public enum OperandType
  {
    None,
    /// <summary>int8.</summary>
    SByte,
    /// <summary>int32.</summary>
    Int32,
    /// <summary>int64.</summary>
    Int64,
    /// <summary>float32.</summary>
    Single,
    /// <summary>float64.</summary>
    Double,
    /// <summary>int8 offset from the next instruction.</summary>
    ShortBranchTarget,
    /// <summary>int32 offset from the next instruction.</summary>
    BranchTarget,
    /// <summary>uint32 count followed by that many int32 offsets.</summary>
    SwitchTargets,
    /// <summary>uint8 argument or local index.</summary>
    ShortVariableIndex,
    /// <summary>uint16 argument or local index.</summary>
    VariableIndex,
    /// <summary>User string token.</summary>
    String,
    FieldToken,
    MethodToken,
    TypeToken,
    SignatureToken,
    /// <summary>Type, field or method token (ldtoken).</summary>
    Token
  }
}
