/*
 * Provides typed accessors over an Instruction's boxed operand, each one a plain cast that throws
 * InvalidCastException when the stored type differs. A few accessors also cover opcodes whose
 * value is encoded in the opcode itself. For constant loads and local or argument accesses, they
 * derive the number from the opcode's distance to the first opcode of its run. For short and long
 * branch and index forms, they widen the smaller operand to int.
 */
namespace JetBrains.Metadata.IL
{
  using JetBrains.Annotations;
  using JetBrains.Metadata.Access;
  using JetBrains.Metadata.Reader.API;
  using JetBrains.Util;

  public static class InstructionEx
  {
    public static int GetInt32Operand([NotNull] this Instruction instruction)
    {
      Opcode opcode = instruction.Code;
      // ldc.i4.m1 to ldc.i4.8 carry their value in the opcode. For example, ldc.i4.m1 sits one
      // below ldc.i4.0 and yields -1, while ldc.i4.5 yields 5.
      if (OpcodeValue.Ldc_I4_M1 <= opcode.Value && OpcodeValue.Ldc_I4_8 >= opcode.Value)
      {
        return (int) opcode.Value - (int) OpcodeValue.Ldc_I4_0;
      }
      if (instruction.Code.OperandType == OperandType.SByte)
      {
        return instruction.GetSByteOperand();
      }

      // The cast is an unbox, so it only succeeds when the operand was stored as a boxed Int32.
      return (int) instruction.Operand;
    }

    public static long GetInt64Operand([NotNull] this Instruction instruction)
    {
      return (long) instruction.Operand;
    }

    public static string GetStringOperand([NotNull] this Instruction instruction)
    {
      // Returns null for string instructions decoded without metadata access, because their
      // operand was never set.
      return (string) instruction.Operand;
    }

    public static float GetSingleOperand([NotNull] this Instruction instruction)
    {
      return (float) instruction.Operand;
    }

    public static double GetDoubleOperand([NotNull] this Instruction instruction)
    {
      return (double) instruction.Operand;
    }

    public static sbyte GetSByteOperand([NotNull] this Instruction instruction)
    {
      return (sbyte) instruction.Operand;
    }

    [CanBeNull]
    public static MetadataToken GetTokenOperand([NotNull] this Instruction instruction)
    {
      return (MetadataToken) instruction.Operand;
    }

    [CanBeNull]
    public static IMetadataType GetMetadataTypeOperand([NotNull] this Instruction instruction)
    {
      return (IMetadataType) instruction.Operand;
    }

    [CanBeNull]
    public static FieldSpecification GetFieldSpecificationOperand([NotNull] this Instruction instruction)
    {
      return (FieldSpecification) instruction.Operand;
    }

    [CanBeNull]
    public static MethodSpecification GetMethodSpecificationOperand([NotNull] this Instruction instruction)
    {
      return (MethodSpecification) instruction.Operand;
    }

    [CanBeNull]
    public static MethodInstantiation GetMethodInstantiationOperand([NotNull] this Instruction instruction)
    {
      return (MethodInstantiation) instruction.Operand;
    }

    [CanBeNull]
    public static int[] GetSwitchTargetsOperand([NotNull] this Instruction instruction)
    {
      return (int[]) instruction.Operand;
    }

    /// <summary>
    /// Returns the displacement as stored, sign-extending the short form, and never an absolute
    /// offset.
    /// </summary>
    public static int GetBranchTargetOperand([NotNull] this Instruction instruction)
    {
      Opcode opcode = instruction.Code;
      switch (opcode.OperandType)
      {
        case OperandType.ShortBranchTarget:
          return (sbyte) instruction.Operand;
        case OperandType.BranchTarget:
          return (int) instruction.Operand;
      }
      // Reached for any opcode without a branch operand; 0 is returned if the assertion does not
      // stop execution.
      Assertion.Fail("instruction.Code.OperandType is not a branch target");
      return 0;
    }

    public static int GetVariableIndexOperand([NotNull] this Instruction instruction)
    {
      Opcode opcode = instruction.Code;
      // The ranges are checked in this order: ldloc.0–3, stloc.0–3, then ldarg.0–3. For example,
      // stloc.2 yields 2.
      if (OpcodeValue.Ldloc_0 <= opcode.Value && OpcodeValue.Ldloc_3 >= opcode.Value)
      {
        return opcode.Value - OpcodeValue.Ldloc_0;
      }
      opcode = instruction.Code;
      if (OpcodeValue.Stloc_0 <= opcode.Value && OpcodeValue.Stloc_3 >= opcode.Value)
      {
        return opcode.Value - OpcodeValue.Stloc_0;
      }
      opcode = instruction.Code;
      if (OpcodeValue.Ldarg_0 <= opcode.Value && OpcodeValue.Ldarg_3 >= opcode.Value)
      {
        return opcode.Value - OpcodeValue.Ldarg_0;
      }

      switch (instruction.Code.OperandType)
      {
        case OperandType.ShortVariableIndex:
          // The short form was stored as a byte, so it must be unboxed as byte before widening.
          return (byte) instruction.Operand;
        case OperandType.VariableIndex:
          return (ushort) instruction.Operand;
      }
      Assertion.Fail("instruction.Code.OperandType is not a variable index");
      return 0;
    }

    [CanBeNull]
    public static MethodSignature GetMethodSignatureOperand([NotNull] this Instruction instruction)
    {
      return (MethodSignature) instruction.Operand;
    }
  }
}
