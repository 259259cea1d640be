/*
 * Decodes a raw method body into an immutable object holding its max stack, local-variable
 * signature token, header flags, decoded instructions and exception handlers. DecodeMethodBody
 * first lets ILMethodBodyReader parse the header, code bytes and extra sections. It then walks the
 * code bytes with DecodeInstruction until they are used up. Finally it turns the raw clauses into
 * ExceptionHandler objects. String operands become text only when an IMetadataAccess is supplied.
 * All other tokens stay as MetadataToken values.
 */
namespace JetBrains.Metadata.IL
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using JetBrains.Annotations;
  using JetBrains.Metadata.Access;
  using JetBrains.Metadata.Access.ILReader;
  using JetBrains.Metadata.Reader.API;
  using JetBrains.Metadata.Utils;
  using JetBrains.Metadata.Utils.PE;
  using JetBrains.Util;

  /// <summary>
  /// Represents body of a method in IL code.
  /// </summary>
  public sealed class ILMethodBody
  {
    private readonly int myCodeSize;
    private readonly MetadataToken myLocalVarsToken;
    private readonly int myMaxStack;
    [NotNull]
    private readonly ExceptionHandler[] myExceptions;
    [NotNull]
    private readonly Instruction[] myInstructions;
    private readonly ILMethodFlags myMethodFlags;

    /// <summary>
    /// Stores the arrays by reference, so Exceptions and Instructions hand out these same arrays to
    /// every caller rather than copies.
    /// </summary>
    internal ILMethodBody(
      int codeSize, 
      int maxStack, 
      MetadataToken localVarsToken,
      [NotNull] ExceptionHandler[] arExceptions,
      [NotNull] Instruction[] arInstructions,
      ILMethodFlags flags)
    {
      myCodeSize = codeSize;
      myMaxStack = maxStack;
      myLocalVarsToken = localVarsToken;
      myExceptions = arExceptions;
      myInstructions = arInstructions;
      myMethodFlags = flags;
    }

    /// <summary>
    /// Gets maximum number of items on the operation stack.
    /// </summary>
    /// <value>Maximum number of items on the operation stack.</value>
    public int MaxStack
    {
      get { return myMaxStack; }
    }

    /// <summary>
    /// Gets the size, in bytes, of the body.
    /// </summary>
    /// <value>The size, in bytes, of the body.</value>
    public int CodeSize
    {
      // Equals the length of the code byte array, not counting the header or any exception
      // sections that follow it.
      get { return myCodeSize; }
    }

    /// <summary>
    /// Gets method flags.
    /// </summary>
    public ILMethodFlags Flags
    {
      get { return myMethodFlags; }
    }

    public ExceptionHandler[] Exceptions
    {
      get { return myExceptions; }
    }

    /// <summary>
    /// Gets the decoded instructions of the body.
    /// </summary>
    /// <value>The decoded instructions of the body.</value>
    public Instruction[] Instructions
    {
      get { return myInstructions; }
    }

    public MetadataToken LocalVarsToken
    {
      get { return myLocalVarsToken; }
    }

    /// <summary>
    /// Reads one instruction at the reader's current position and leaves the reader just past its
    /// operand. The stream wraps only the code bytes, so offsets count from the first IL byte. A
    /// truncated operand at the end of the code makes BinaryReader throw EndOfStreamException.
    /// </summary>
    private static Instruction DecodeInstruction([CanBeNull] IMetadataAccess metadataAccess, BinaryReader reader)
    {
      int offset = (int) reader.BaseStream.Position;

      Opcode opCode;
      byte op = reader.ReadByte();
      // 0xfe is the two-byte opcode prefix; the second byte indexes MultiByteOpcodes, and any
      // index past that table's end maps to Opcodes.Unused instead of throwing.
      if (op == 0xfe)
      {
        op = reader.ReadByte();
        opCode = op < Opcodes.MultiByteOpcodes.Length ? Opcodes.MultiByteOpcodes[op] : Opcodes.Unused;
      }
      else
      {
        // Any byte indexes this table directly, so every single-byte value yields some Opcode
        // entry.
        opCode = Opcodes.SingleByteOpcodes[op];
      }

      OperandType operandType = opCode.OperandType;
      object operand = null;
      switch (operandType)
      {
        case OperandType.None:
          break;

        case (OperandType.Int32):
          // Operands are read little-endian, as BinaryReader always reads.
          operand = reader.ReadInt32();
          break;

        case OperandType.Int64:
          operand = reader.ReadInt64();
          break;

        case OperandType.Double:
          operand = reader.ReadDouble();
          break;

        case OperandType.SByte:
          operand = reader.ReadSByte();
          break;

        case OperandType.Single:
          operand = reader.ReadSingle();
          break;

        case OperandType.String:
          // The user-string token is always consumed; it is resolved to a string only when
          // metadata access exists.
          {
            uint stringToken = reader.ReadUInt32();
            if (metadataAccess != null)
            {
              operand = metadataAccess.GetUserstring(new MetadataToken(stringToken));
            }
          }
          break;

        case OperandType.BranchTarget:
          // Branch displacements are kept exactly as read, as signed values, and are not converted
          // to absolute offsets here.
          operand = reader.ReadInt32();
          break;

        case OperandType.ShortBranchTarget:
          operand = reader.ReadSByte();
          break;

        case OperandType.SwitchTargets:
          {
            int count = reader.ReadInt32();
            long remaining = reader.BaseStream.Length - reader.BaseStream.Position;
            // Each target takes 4 bytes, so with 8 bytes left at most 2 targets are accepted. A
            // negative or larger count fails with MetadataReaderException before the array is
            // allocated.
            if (count < 0 || count > remaining / sizeof(int))
              throw new MetadataReaderException("Invalid switch targets count: " + count);
            int[] targets = new int[count];
            for (int i = 0; i < count; i++)
              targets[i] = reader.ReadInt32();

            operand = targets;
          }
          break;

        case OperandType.VariableIndex:
          operand = reader.ReadUInt16();
          break;

        case OperandType.ShortVariableIndex:
          operand = reader.ReadByte();
          break;

        // Tokens
        case (OperandType.TypeToken):
        case (OperandType.SignatureToken):
        case (OperandType.FieldToken):
        case (OperandType.MethodToken):
        case (OperandType.Token):
          // All five token kinds are kept unresolved as raw MetadataToken values, whatever
          // metadataAccess is.
          operand = new MetadataToken(reader.ReadUInt32());
          break;
        default:
          throw new MetadataReaderException("Unknown operand type: " + (int) operandType);
      }

      // Size includes the prefix, opcode and operand; for example, a 0xfe-prefixed opcode with a
      // 4-byte token gives 6.
      int size = (int) reader.BaseStream.Position - offset;
      return new Instruction(offset, size, opCode, operand);
    }

    /// <summary>
    /// Decodes ILMethodBody from bytes.
    /// </summary>
    /// <param name="metadataAccess">metadataAccess for resolving tokens</param>
    /// <param name="reader">reader pointed to beginning of method body</param>
    /// <returns>An instance representing method body if reader contains valid values; otherwise, null.</returns>
    public static ILMethodBody DecodeMethodBody([CanBeNull] IMetadataAccess metadataAccess, IBinaryReader reader)
    {
      var bodyReader = new ILMethodBodyReader(reader);

      var instrList = new List<Instruction>();
      if (bodyReader.Code.Length > 0)
      {
        // Decoding runs over a private copy of the code bytes, so the caller's reader position is
        // not affected after ILMethodBodyReader returns.
        var binReader = new BinaryReader(new MemoryStream(bodyReader.Code));
        // The loop ends only when an instruction ends exactly at or beyond the code length; each
        // DecodeInstruction call advances the position by at least one byte.
        while (binReader.BaseStream.Position < bodyReader.Code.Length)
        {
          instrList.Add(DecodeInstruction(metadataAccess, binReader));
        }
      }

      List<ExceptionHandler> exceptionHandlers = null;
      var exceptions = bodyReader.Clauses;
      if (exceptions != null)
      {
        exceptionHandlers = new List<ExceptionHandler>(exceptions.Length);
        for (int i = 0; i < exceptions.Length; i++)
        {
          int tryOffset = exceptions[i].TryOffset;
          int tryLength = exceptions[i].TryLength;
          int handlerOffset = exceptions[i].HandlerOffset;
          int handlerLength = exceptions[i].HandlerLength;
          // Only the low three bits select the handler kind; 0, 1, 2 and 4 are recognised.
          int handlerType = exceptions[i].Flags & 0x7;
          ExceptionHandler handler = null;
          switch (handlerType)
          {
            case 0x00: // A handler that is a typed exception handler.
              handler = new ExceptionHandler(
                ExceptionHandlerType.Catch,
                tryOffset, tryLength, handlerOffset, handlerLength, 
                new MetadataToken((uint) exceptions[i].Value));
              break;

            case 0x01: // A handler that is a user filter for an exception.
              handler = new ExceptionHandler(
                ExceptionHandlerType.CatchWithFilter,
                tryOffset, tryLength, handlerOffset, handlerLength,
                exceptions[i].Value);
              break;

            case 0x02: // A handler that is a finally clause.
              handler = new ExceptionHandler(
                ExceptionHandlerType.Finally,
                tryOffset, tryLength, handlerOffset, handlerLength);
              break;

            case 0x04: // Fault handler
              handler = new ExceptionHandler(
                ExceptionHandlerType.Fault,
                tryOffset, tryLength, handlerOffset, handlerLength);
              break;

            default:
              // Unrecognised kinds, such as 3, are logged and skipped, so the handler array can be
              // shorter than the clause list.
              Logger.LogMessage("Unknown exception handler type: " + handlerType);
              break;
          }
          if (handler != null)
          {
            exceptionHandlers.Add(handler);
          }
        }
      }

      // Header values come straight from the reader; the locals token is zero for tiny headers.
      return new ILMethodBody(
        bodyReader.Code.Length,
        bodyReader.MaxStack,
        bodyReader.LocalVarSigToken.ToMetadataToken(),
        exceptionHandlers != null ? exceptionHandlers.ToArray() : null,
        instrList.ToArray(),
        bodyReader.Flags);
    }
  }
}
