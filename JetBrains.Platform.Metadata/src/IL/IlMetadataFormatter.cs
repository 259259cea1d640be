/*
 * Renders a method body as IL assembly text through one writer: a .maxstack line, a .locals block,
 * then one line per instruction with its label, opcode name and operand, wrapped in .try and
 * handler brace blocks. RenderMethodBody sorts the exception handlers once and passes that sorted
 * array to every brace and indentation helper, which rely on its order. Indentation is the count
 * of try or handler ranges that contain an instruction's offset. Type names go through
 * IlMetadataTypeNameFormatter, a visitor that writes primitives as IL keywords and other types
 * with an assembly prefix when they come from another assembly. Instruction holds one decoded
 * instruction's offset, size, opcode and operand.
 */
namespace JetBrains.Metadata.IL
{
  #region Using Directives
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.Linq;
  using System.Text;
  using JetBrains.DataFlow;
  using JetBrains.Annotations;
  using JetBrains.Metadata.Reader.API;
  using JetBrains.Metadata.Reader.Impl;
  using JetBrains.Metadata.Utils;
  using JetBrains.Util;
  #endregion

  /// <summary>
  /// All output goes to the single writer passed in, so successive render calls share its current
  /// offset and indentation.
  /// </summary>
  public class IlMetadataFormatter
  {
    // private constants

    private const string Unresolved = "#UNRESOLVED#";

    // private fields

    [NotNull] private readonly IMetadataTextWriter myWriter;
    /// <summary>
    /// Optional source of local variable names; when it is null or returns an empty name, locals
    /// are shown as V_ plus their index.
    /// </summary>
    [CanBeNull] private readonly IMetadataLocalVariablesNameProvider myLocalVariablesNameProvider;

    /// <summary>
    /// The writer is required and a null one throws ArgumentNullException; the name provider may be
    /// null.
    /// </summary>
    public IlMetadataFormatter([NotNull] IMetadataTextWriter writer, [CanBeNull] IMetadataLocalVariablesNameProvider localVariablesNameProvider)
    {
      if (writer == null)
      {
        throw new ArgumentNullException("writer");
      }

      myWriter = writer;
      myLocalVariablesNameProvider = localVariablesNameProvider;
    }

    #region MethodBody rendering

    /// <summary>
    /// Writes the whole body in a fixed order: header at offset 0, locals, then each instruction
    /// preceded by any braces that close or open at its offset.
    /// </summary>
    public void RenderMethodBody([NotNull] IMethodBody methodBody)
    {
      if (methodBody == null)
      {
        throw new ArgumentNullException("methodBody");
      }

      // Handlers are copied into a new array before sorting, and the sorted copy is what every
      // helper below receives.
      var handlers = methodBody.ExceptionHandlers.ToArray();
      Array.Sort(handlers, ExceptionHandlersComparer.Instance);
      
      // Header lines are tagged with offset 0, before any instruction offset is set.
      myWriter.SetOffset(0);
      RenderMaxStack(methodBody);
      myWriter.WriteNewLine();

      RenderLocalVariables(methodBody.LocalVariables);
      myWriter.WriteNewLine();

      // A body with no instructions stops after the header and locals, so no handler braces are
      // written.
      if (methodBody.Instructions.Length == 0)
      {
        return;
      }

      foreach (var instruction in methodBody.Instructions)
      {
        var offset = instruction.Offset;
        myWriter.SetOffset(offset);

        // At each instruction offset, blocks ending here are closed and blocks starting here are
        // opened before the instruction line itself.
        RenderExceptionHandlersIfAny(methodBody, handlers, offset);
        RenderInstruction(methodBody, handlers, instruction);

        myWriter.WriteNewLine();
      }

      // A try or handler range may end exactly after the last instruction (for example last
      // instruction at 0x20 with size 1 gives 0x21); no instruction starts there, so this extra
      // call writes those closing braces.
      var lastInstruction = methodBody.Instructions.Last();
      var lastOffset = lastInstruction.Offset + lastInstruction.Size;
      RenderExceptionHandlersIfAny(methodBody, handlers, lastOffset);
    }

    /// <summary>
    /// An empty array writes nothing at all, not even the blank line; otherwise each entry gets a
    /// comma except the last, e.g. "[0] int32 V_0," then "[1] string V_1".
    /// </summary>
    public void RenderLocalVariables(IMethodBodyLocalVariable[] variables)
    {
      if (variables.Length == 0)
      {
        return;
      }

      myWriter.WriteText(".locals init (");
      myWriter.WriteNewLine();

      // Disposing the indent scope restores the previous level, so the closing parenthesis lines
      // up with ".locals".
      using (myWriter.Indent())
      {
        for (var i = 0; i < variables.Length; i++)
        {
          var variable = variables[i];
          RenderLocalVariable(variable);
          if (i < variables.Length - 1)
          {
            myWriter.WriteText(",");
          }

          myWriter.WriteNewLine();
        }
      }

      myWriter.WriteText(")");
      myWriter.WriteNewLine();
    }

    /// <summary>
    /// Asks the provider by method and index first; a null or empty answer falls back to V_ plus
    /// the index, e.g. index 2 gives "V_2".
    /// </summary>
    private string GetLocalVariableName(IMethodBodyLocalVariable variable)
    {
      if (myLocalVariablesNameProvider != null)
      {
        var name = myLocalVariablesNameProvider.GetVariableName(variable.Method, variable.Index);
        if (!string.IsNullOrEmpty(name))
        {
          return name;
        }
      }

      return "V_" + variable.Index;
    }

    /// <summary>
    /// Looks the local up by its Index value rather than by array position; when none matches, a
    /// marked name such as "#UNRESOLVED#V_5" is returned so rendering still continues.
    /// </summary>
    private string GetLocalVariableName(IMethodBody methodBody, int index)
    {
      var variable = methodBody.LocalVariables.FirstOrDefault(x => x.Index == index);
      return variable == null
               ? String.Format("#UNRESOLVED#V_{0}", index)
               : GetLocalVariableName(variable);
    }

    /// <summary>
    /// Writes "[index] type name"; the type is rendered against the method's own assembly, so types
    /// from that assembly get no [assembly] prefix.
    /// </summary>
    private void RenderLocalVariable(IMethodBodyLocalVariable variable)
    {
      myWriter.WriteText(string.Format("[{0}] ", variable.Index));
      RenderType(variable.Method.Assembly, variable.Type);
      myWriter.WriteText(" ");
      myWriter.WriteText(GetLocalVariableName(variable));
    }

    /// <summary>
    /// Invariant culture keeps the number free of locale-specific formatting.
    /// </summary>
    public void RenderMaxStack(IMethodBody methodBody)
    {
      myWriter.WriteText(".maxstack ");
      myWriter.WriteText(methodBody.MaxStack.ToString(CultureInfo.InvariantCulture));
    }

    #endregion

    #region Exception handlers and instruction indent

    private IDisposable Comment(bool space = true)
    {
      var spaceText = space ? " " : "";
      return Disposable.CreateBracket(() => myWriter.WriteText("/*" + spaceText), () => myWriter.WriteText(spaceText + "*/"));
    }

    /// <summary>
    /// Nests the writer's indent n times inside one lifetime, and the returned disposable
    /// terminates that lifetime, undoing all n levels together; zero or a negative count returns an
    /// empty disposable.
    /// </summary>
    private IDisposable Indent(int indentation)
    {
      if (indentation <= 0)
      {
        return Disposable.Empty;
      }

      var disposable = Lifetimes.Define(
        EternalLifetime.Instance,
        null,
        (d, lifetime) =>
                    {
                      for (var i = 0; i < indentation; i++)
                      {
                        lifetime.AddDispose(myWriter.Indent());
                      }
                    },
        null);

      return Disposable.CreateAction(disposable.Terminate);
    }

    /// <summary>
    /// Counts the handlers whose try range or handler range contains the offset, each range being
    /// half-open (start inclusive, start plus length exclusive). Example: try [0x0,0x10) and
    /// handler [0x10,0x18) give 1 at 0x4, 1 at 0x10 and 0 at 0x18.
    /// </summary>
    private static int GetInstructionIndent(IEnumerable<IMethodBodyExceptionHandler> sortedExceptionHandlers, int offset)
    {
      var indentation = 0;
      foreach (var handler in sortedExceptionHandlers)
      {
        if (offset >= handler.TryOffset && offset < handler.TryOffset + handler.TryLength)
        {
          indentation++;
        }

        if (offset >= handler.HandlerOffset && offset < handler.HandlerOffset + handler.HandlerLength)
        {
          indentation++;
        }
      }

      return indentation;
    }

    /// <summary>
    /// Starts from the depth of the offset and walks the handlers backwards, so later handlers in
    /// sorted order close before earlier ones. When the offset is a handler start, that handler
    /// range is already counted, so the depth drops by one and the try brace closing here lands at
    /// the try's own depth. Example with try [0,0x10) and handler [0x10,0x18) at 0x10: depth 1,
    /// reduced to 0, then "}" is written at 0.
    /// </summary>
    private void RenderExceptionHandlersClosingClauses(IMethodBodyExceptionHandler[] sortedExceptionHandlers, int offset)
    {
      // Rendering in reverse order!
      var indentation = GetInstructionIndent(sortedExceptionHandlers, offset);
      foreach (var handler in sortedExceptionHandlers.Reverse())
      {
        if (offset == handler.HandlerOffset)
        {
          indentation--;
        }

        // A brace closes when the offset is the end of either the try range or the handler range;
        // the depth then drops for any further closes at this offset.
        if (offset == handler.TryLength + handler.TryOffset || offset == handler.HandlerOffset + handler.HandlerLength)
        {
          using (Indent(indentation))
          {
            myWriter.WriteText("}");
            myWriter.WriteNewLine();
          }

          indentation--;
        }
      }
    }

    /// <summary>
    /// Walks the handlers forward with a depth that grows only after each handler is examined, so a
    /// block opening at this offset is placed at the depth of the handlers before it and is not
    /// indented by its own range.
    /// </summary>
    private void RenderExceptionHandlersOpeningClauses(IMethodBody methodBody, IEnumerable<IMethodBodyExceptionHandler> sortedExceptionHandlers, int offset)
    {
      // Rendering in sorted order
      var indentation = 0;
      foreach (var handler in sortedExceptionHandlers)
      {
        if (offset == handler.TryOffset)
        {
          using (Indent(indentation))
          {
            myWriter.WriteText(".try");
            myWriter.WriteNewLine();
            myWriter.WriteText("{");
            myWriter.WriteNewLine();
          }
        }

        // The handler header names its kind: "catch" plus the caught type, "fault", "finally", or
        // "filter" plus the label of the filter offset; the opening brace follows on its own line.
        if (offset == handler.HandlerOffset)
        {
          using (Indent(indentation))
          {
            switch (handler.Type)
            {
              case ExceptionHandlerType.Catch:
                myWriter.WriteText("catch ");
                RenderType(methodBody.Method.Assembly, handler.CatchType);
                break;

              case ExceptionHandlerType.Fault:
                myWriter.WriteText("fault");
                break;

              case ExceptionHandlerType.Finally:
                myWriter.WriteText("finally");
                break;

              case ExceptionHandlerType.CatchWithFilter:
                myWriter.WriteText("filter ");
                myWriter.WriteText(GetLabelName(handler.FilterOffset));
                break;
            }

            myWriter.WriteNewLine();
            myWriter.WriteText("{");
            myWriter.WriteNewLine();
          }
        }

        if (offset >= handler.TryOffset && offset < handler.TryOffset + handler.TryLength)
        {
          indentation++;
        }

        if (offset >= handler.HandlerOffset && offset < handler.HandlerOffset + handler.HandlerLength)
        {
          indentation++;
        }
      }
    }

    /// <summary>
    /// Closing runs before opening, so when a try ends where its handler begins, "}" is written
    /// before the "finally" or "catch" header and its "{".
    /// </summary>
    public void RenderExceptionHandlersIfAny(IMethodBody methodBody, IMethodBodyExceptionHandler[] sortedExceptionHandlers, int offset)
    {
      RenderExceptionHandlersClosingClauses(sortedExceptionHandlers, offset);
      RenderExceptionHandlersOpeningClauses(methodBody, sortedExceptionHandlers, offset);
    }

    #endregion

    #region Instructions

    /// <summary>
    /// Indents the line by the number of ranges containing the instruction, one level deeper than
    /// the braces that enclose it.
    /// </summary>
    public void RenderInstruction(IMethodBody methodBody, IMethodBodyExceptionHandler[] sortedExceptionHandlers, Instruction instruction)
    {
      using (Indent(GetInstructionIndent(sortedExceptionHandlers, instruction.Offset)))
      {
        RenderInstructionIndented(methodBody, instruction);
      }
    }

    private void RenderInstructionIndented(IMethodBody methodBody, Instruction instruction)
    {
      // Writes the label and the opcode name left-aligned in 12 columns, e.g. "IL_001A: ldloc.0
      // ", followed by the operand if there is one.
      myWriter.WriteText(string.Format("{0}: {1,-12} ", GetLabelName(instruction.Offset), instruction.Code.Name));

      var operand = instruction.Operand;

      // load/store local short forms
      switch (instruction.Code.Value)
      {
        case OpcodeValue.Ldloc_0:
        case OpcodeValue.Stloc_0:
          using (Comment()) RenderLocalVariableName(methodBody, 0);
          return;

        case OpcodeValue.Ldloc_1:
        case OpcodeValue.Stloc_1:
          using (Comment()) RenderLocalVariableName(methodBody, 1);
          return;

        case OpcodeValue.Ldloc_2:
        case OpcodeValue.Stloc_2:
          using (Comment()) RenderLocalVariableName(methodBody, 2);
          return;

        case OpcodeValue.Ldloc_3:
        case OpcodeValue.Stloc_3:
          using (Comment()) RenderLocalVariableName(methodBody, 3);
          return;

        // Argument short forms are resolved through GetArgName, where slot 0 of an instance method
        // is "this".
        case OpcodeValue.Ldarg_0:
          using (Comment()) RenderArgName(methodBody, 0);
          return;

        case OpcodeValue.Ldarg_1:
          using (Comment()) RenderArgName(methodBody, 1);
          return;

        case OpcodeValue.Ldarg_2:
          using (Comment()) RenderArgName(methodBody, 2);
          return;

        case OpcodeValue.Ldarg_3:
          using (Comment()) RenderArgName(methodBody, 3);
          return;
      }

      // Any other opcode without an operand ends with just the label and name.
      if (operand == null)
      {
        return;
      }

      // Metadata references (types, fields, methods) are tried first; only an operand that is none
      // of these is formatted by operand type below.
      if (RenderTokenReference(methodBody, operand))
      {
        return;
      }

      switch (instruction.Code.OperandType)
      {
        // Numeric operands are written through IFormattable with invariant culture, so the decimal
        // separator does not depend on locale.
        case OperandType.Int32:
        case OperandType.Int64:
        case OperandType.SByte:
        case OperandType.Double:
        case OperandType.Single:
          var formattable = operand as IFormattable;
          myWriter.WriteText(formattable.ToString(null, CultureInfo.InvariantCulture));
          return;

        case OperandType.ShortVariableIndex:
        case OperandType.VariableIndex:
          var variableIndex = InstructionEx.GetVariableIndexOperand(instruction);
          // Index operands are routed by opcode name: any name containing "arg", in any case,
          // resolves an argument, and every other name resolves a local.
          if (instruction.Code.Name.IndexOf("arg", StringComparison.OrdinalIgnoreCase) >= 0)
          {
            RenderArgName(methodBody, variableIndex);
          }
          else
          {
            RenderLocalVariableName(methodBody, variableIndex);
          }

          return;

        case OperandType.ShortBranchTarget:
        case OperandType.BranchTarget:
          // Branch offsets are relative to the end of the branch instruction, e.g. br.s at 0x10
          // with size 2 and offset 6 targets IL_0018.
          var offset = InstructionEx.GetBranchTargetOperand(instruction);
          var target = instruction.Offset + instruction.Size + offset;
          myWriter.WriteText(GetLabelName(target));
          return;

        case OperandType.String:
          RenderString(myWriter, InstructionEx.GetStringOperand(instruction));
          return;

        // Each switch target is relative to the end of the whole switch instruction, giving a list
        // such as "(IL_0020, IL_0031)".
        case OperandType.SwitchTargets:
          var switchOffsets = InstructionEx.GetSwitchTargetsOperand(instruction);
          myWriter.WriteText("(");
          for (var i = 0; i < switchOffsets.Length; i++)
          {
            if (i > 0)
            {
              myWriter.WriteText(", ");
            }

            var switchTarget = instruction.Offset + instruction.Size + switchOffsets[i];
            myWriter.WriteText(GetLabelName(switchTarget));
          }

          myWriter.WriteText(")");
          return;
      }

      // Any operand not handled above reaches an assertion failure naming its runtime type and the
      // opcode.
      Assertion.Fail("Not rendered {0} in {1}", operand.GetType().FullName, instruction.Code.Name);
    }

    /// <summary>
    /// Builds a quoted literal in a buffer with C-style escapes for quote, backslash and the listed
    /// control characters, e.g. a"b becomes "a\"b". The buffer is written only at the end, so a
    /// single character outside the listed Unicode categories (such as another control character or
    /// a surrogate) makes the whole string come out as a bytearray instead.
    /// </summary>
    private static void RenderString(IMetadataTextWriter writer, string value)
    {
      var buffer = new StringBuilder();
      buffer.Append("\"");

      foreach (var c in value)
      {
        // The category is looked up for every character but used only in the default branch.
        var unicode = CharUnicodeInfo.GetUnicodeCategory(c);
        
        switch (c)
        {
          case '"':
            buffer.Append("\\\"");
            break;

          case '\\':
            buffer.Append("\\\\");
            break;

          case '\0':
            buffer.Append("\\0");
            break;

          case '\a':
            buffer.Append("\\a");
            break;

          case '\b':
            buffer.Append("\\b");
            break;

          case '\f':
            buffer.Append("\\f");
            break;

          case '\n':
            buffer.Append("\\n");
            break;

          case '\r':
            buffer.Append("\\r");
            break;

          case '\t':
            buffer.Append("\\t");
            break;

          case '\v':
            buffer.Append("\\v");
            break;

          default:
            switch (unicode)
            {
              case UnicodeCategory.UppercaseLetter:
              case UnicodeCategory.LowercaseLetter:
              case UnicodeCategory.TitlecaseLetter:
              case UnicodeCategory.OtherLetter:
              case UnicodeCategory.NonSpacingMark:
              case UnicodeCategory.SpacingCombiningMark:
              case UnicodeCategory.EnclosingMark:
              case UnicodeCategory.DecimalDigitNumber:
              case UnicodeCategory.LetterNumber:
              case UnicodeCategory.SpaceSeparator:
              case UnicodeCategory.ConnectorPunctuation:
              case UnicodeCategory.DashPunctuation:
              case UnicodeCategory.OpenPunctuation:
              case UnicodeCategory.ClosePunctuation:
              case UnicodeCategory.InitialQuotePunctuation:
              case UnicodeCategory.FinalQuotePunctuation:
              case UnicodeCategory.OtherPunctuation:
              case UnicodeCategory.MathSymbol:
              case UnicodeCategory.CurrencySymbol:
              case UnicodeCategory.ModifierSymbol:
              case UnicodeCategory.OtherSymbol:
                buffer.Append(c.ToString(CultureInfo.InvariantCulture));
                break;

              default:
                // Returning here discards everything already in the buffer, so the string is
                // written once, in byte form only.
                RenderStringAsArray(writer, value);
                return;
            }

            break;
        }
      }

      buffer.Append("\"");
      writer.WriteText(buffer.ToString());
    }

    /// <summary>
    /// Writes each UTF-16 code unit as two hex bytes, low byte first, each followed by a space,
    /// e.g. 'A' (0x0041) gives "41 00 ".
    /// </summary>
    private static void RenderStringAsArray(IMetadataTextWriter writer, string value)
    {
      writer.WriteText("bytearray (");
      foreach (var c in value)
      {
        var b0 = (byte) ((c >> 0) & 0xff);
        var b1 = (byte) ((c >> 8) & 0xff);
        writer.WriteText(string.Format("{0:X2} {1:X2} ", b0, b1));
      }

      writer.WriteText(")");
    }

    /// <summary>
    /// Labels are "IL_" plus the offset in uppercase hex padded to at least four digits, e.g. 26
    /// gives IL_001A; larger offsets simply get more digits.
    /// </summary>
    private static string GetLabelName(int absOffset)
    {
      return string.Format("IL_{0:X4}", absOffset);
    }

    /// <summary>
    /// Tries the operand as a type, then a field specification, then a method, and returns true
    /// once one is written; false tells the caller to format by operand type instead.
    /// </summary>
    private bool RenderTokenReference(IMethodBody methodBody, object operand)
    {
      var assembly = methodBody.Method.Assembly;

      {
        var type = operand as IMetadataType;
        if (type != null)
        {
          RenderType(assembly, type);
          return true;
        }
      }

      {
        var field = operand as FieldSpecification;
        if (field != null)
        {
          // Field references come out as "field", the owner type, "::" and the field name; the
          // field's own type is not written.
          myWriter.WriteText("field ");
          RenderType(assembly, field.OwnerType);
          myWriter.WriteText("::");
          myWriter.WriteText(field.Field.Name);
          return true;
        }
      }

      {
        var genericMethod = operand as MethodInstantiation;
        // A plain MethodSpecification is wrapped in a MethodInstantiation so both kinds share the
        // rendering below.
        if (genericMethod == null && operand is MethodSpecification)
        {
          genericMethod = new MethodInstantiation((MethodSpecification) operand);
        }

        if (genericMethod != null)
        {
          var method = genericMethod.MethodSpecification.Method;

          // Produces "instance RetType Owner::Name<T1, T2>(P1, P2)", with "instance" only for
          // non-static methods, angle brackets only when there are generic arguments, and
          // parameter types without names.
          if (!method.IsStatic)
          {
            myWriter.WriteText("instance ");
          }

          RenderType(assembly, method.ReturnValue.Type);
          myWriter.WriteText(" ");
          RenderType(assembly, genericMethod.MethodSpecification.OwnerType);
          myWriter.WriteText("::");
          myWriter.WriteText(method.Name);
          var typeArgs = genericMethod.GenericArguments;
          if (typeArgs.Length > 0)
          {
            myWriter.WriteText("<");
            for (var i = 0; i < typeArgs.Length; i++)
            {
              if (i > 0)
              {
                myWriter.WriteText(", ");
              }

              RenderType(assembly, typeArgs[i]);
            }

            myWriter.WriteText(">");
          }

          myWriter.WriteText("(");
          for (var i = 0; i < method.Parameters.Length; i++)
          {
            if (i > 0)
            {
              myWriter.WriteText(", ");
            }

            RenderType(assembly, method.Parameters[i].Type);
          }

          myWriter.WriteText(")");
          return true;
        }
      }

      return false;
    }

    private void RenderLocalVariableName(IMethodBody methodBody, int index)
    {
      myWriter.WriteText(GetLocalVariableName(methodBody, index));
    }

    private void RenderArgName(IMethodBody methodBody, int index)
    {
      myWriter.WriteText(GetArgName(methodBody, index));
    }

    /// <summary>
    /// For instance methods IL slot 0 is "this" and the rest shift down by one: in an instance
    /// method with parameter x, slot 1 gives "x". An out-of-range index gives "#UNRESOLVED#ARG_n"
    /// and an unnamed parameter gives "ARG_n", where n is the index after that shift.
    /// </summary>
    private static string GetArgName(IMethodBody methodBody, int index)
    {
      var method = methodBody.Method;
      if (!method.IsStatic)
      {
        if (index == 0)
        {
          return "this";
        }

        index--;
      }

      var parameters = method.Parameters;
      if (index < 0 || index >= parameters.Length)
      {
        return String.Format("#UNRESOLVED#ARG_{0}", index);
      }

      var name = parameters[index].Name;

      return string.IsNullOrEmpty(name) ? "ARG_" + index : name;
    }

    #endregion Rendering

    #region Type rendering

    /// <summary>
    /// A new visitor is created per call, bound to the assembly that decides whether an [assembly]
    /// prefix is needed.
    /// </summary>
    private void RenderType(IMetadataAssembly containingAssembly, IMetadataType type)
    {
      type.Accept(new IlMetadataTypeNameFormatter(containingAssembly, myWriter));
    }

    #endregion
  }

  /// <summary>
  /// Visitor that writes a metadata type in IL syntax, recursing through Accept(this) into element
  /// types, modifier types, generic arguments and function pointer parameters.
  /// </summary>
  public class IlMetadataTypeNameFormatter : IMetadataTypeVisitor
  {
    // private fields

    private readonly IMetadataAssembly myContainingModule;
    private readonly IMetadataTextWriter myWriter;

    // constructors

    public IlMetadataTypeNameFormatter(IMetadataAssembly containingModule, IMetadataTextWriter writer)
    {
      myContainingModule = containingModule;
      myWriter = writer;
    }

    // private methods

    private void RenderModifiers(IMetadataType metadataType)
    {
      // Appends each custom modifier as " modopt (Type)" or " modreq (Type)", or " mod??? " for
      // any other kind, then " pinned" if set. Only array, pointer, reference, generic parameter
      // and function pointer types call this.
      foreach (var typeModifier in metadataType.TypeModifiers)
      {
        if (typeModifier.Kind == MetadataModifierKind.Optional)
        {
          myWriter.WriteText(" modopt ");
        }
        else if (typeModifier.Kind == MetadataModifierKind.Required)
        {
          myWriter.WriteText(" modreq ");
        }
        else
        {
          myWriter.WriteText(" mod??? ");
        }

        myWriter.WriteText("(");
        typeModifier.Type.Accept(this);
        myWriter.WriteText(")");
      }

      if (metadataType.Pinned)
      {
        myWriter.WriteText(" pinned");
      }
    }

    /// <summary>
    /// Types no other visit method covers throw InvalidOperationException with the runtime type in
    /// the message.
    /// </summary>
    public void VisitUnknownType(IMetadataType unknownType)
    {
      throw new InvalidOperationException(string.Format("Can not render name for metadata type '{0}'", unknownType.GetType()));
    }

    /// <summary>
    /// The element type is written first and the rank suffix after it: "[]" for a vector, otherwise
    /// the text from GetRankText built from rank, sizes and lower bounds.
    /// </summary>
    public void VisitArrayType(IMetadataArrayType arrayType)
    {
      arrayType.ElementType.Accept(this);
      myWriter.WriteText(arrayType.IsVector ? "[]" : MetadataArrayType.GetRankText(arrayType.Rank, arrayType.Sizes, arrayType.LBounds));
      RenderModifiers(arrayType);
    }

    /// <summary>
    /// Types that map to a known element type are written as IL keywords, e.g. an int32 element
    /// type as "int32", and return at once, so no generic arguments or modifiers follow. Every
    /// other type is written by name followed by "&lt;arg, ...&gt;" when it has arguments.
    /// </summary>
    public void VisitClassType(IMetadataClassType classType)
    {
      var type = MetadataLoader.FindElementType(classType.Type);
      if (type != ElementType.Unknown)
      {
        switch (type)
        {
          case ElementType.Bool:
            myWriter.WriteText("bool");
            return;

          case ElementType.Char:
            myWriter.WriteText("char");
            return;

          case ElementType.R4:
            myWriter.WriteText("float32");
            return;

          case ElementType.R8:
            myWriter.WriteText("float64");
            return;

          case ElementType.I1:
            myWriter.WriteText("int8");
            return;

          case ElementType.I2:
            myWriter.WriteText("int16");
            return;

          case ElementType.I4:
            myWriter.WriteText("int32");
            return;

          case ElementType.I8:
            myWriter.WriteText("int64");
            return;

          case ElementType.I:
            myWriter.WriteText("native int");
            return;

          case ElementType.U:
            myWriter.WriteText("native unsigned int");
            return;

          case ElementType.Object:
            myWriter.WriteText("object");
            return;

          case ElementType.String:
            myWriter.WriteText("string");
            return;

          case ElementType.TypedByRef:
            myWriter.WriteText("typedref");
            return;

          case ElementType.U1:
            myWriter.WriteText("unsigned int8");
            return;

          case ElementType.U2:
            myWriter.WriteText("unsigned int16");
            return;

          case ElementType.U4:
            myWriter.WriteText("unsigned int32");
            return;

          case ElementType.U8:
            myWriter.WriteText("unsigned int64");
            return;

          case ElementType.Void:
            myWriter.WriteText("void");
            return;
        }
      }

      RenderTypeInfoName(classType.Type);

      var arguments = classType.Arguments;
      if (arguments.Length > 0)
      {
        myWriter.WriteText("<");
        for (var i = 0; i < arguments.Length; i++)
        {
          if (i > 0)
          {
            myWriter.WriteText(", ");
          }

          arguments[i].Accept(this);
        }

        myWriter.WriteText(">");
      }
    }

    /// <summary>
    /// Nested types are written as their declaring chain joined by "/", e.g. Outer/Inner, using the
    /// short name for each nested part. The outermost type uses its fully qualified name, prefixed
    /// with "[AssemblyName]" only when it belongs to a different assembly that has a name.
    /// </summary>
    private void RenderTypeInfoName(IMetadataTypeInfo type)
    {
      if (type.DeclaringType != null)
      {
        RenderTypeInfoName(type.DeclaringType);
        myWriter.WriteText("/");
        myWriter.WriteText(type.Name);
      }
      else
      {
        if (type.Assembly != null && type.Assembly != myContainingModule && type.Assembly.AssemblyName != null)
        {
          myWriter.WriteText("[");
          myWriter.WriteText(type.Assembly.AssemblyName.Name);
          myWriter.WriteText("]");
        }

        myWriter.WriteText(type.FullyQualifiedName);
      }
    }

    /// <summary>
    /// Writes the pointed-to type followed by "*", e.g. "int32*", then any modifiers.
    /// </summary>
    public void VisitPointerType(IMetadataPointerType pointerType)
    {
      pointerType.Type.Accept(this);
      myWriter.WriteText("*");
      RenderModifiers(pointerType);
    }

    /// <summary>
    /// Managed references are the referenced type followed by "&amp;", then any modifiers.
    /// </summary>
    public void VisitReferenceType(IMetadataReferenceType referenceType)
    {
      referenceType.Type.Accept(this);
      myWriter.WriteText("&");
      RenderModifiers(referenceType);
    }

    public void VisitGenericArgumentReferenceType(IMetadataGenericArgumentReferenceType genericArgumentReferenceType)
    {
      var argument = genericArgumentReferenceType.Argument;
      // Generic parameters are written by position: "!!" plus the index for a method parameter,
      // "!" plus the index for a type parameter, e.g. "!!0" or "!1".
      myWriter.WriteText(argument.Kind == GenericArgumentKind.Method ? "!!" : "!");
      myWriter.WriteText(argument.Index.ToString(CultureInfo.InvariantCulture));
      RenderModifiers(genericArgumentReferenceType);
    }

    /// <summary>
    /// Writes "method Ret *(P1, P2)"; the return type is written as its FullName text, while
    /// parameter types go through this visitor.
    /// </summary>
    public void VisitFunctionPointer(IMetadataFunctionPointerType functionPointerType)
    {
      var signature = functionPointerType.MethodSignature;

      myWriter.WriteText("method ");
      myWriter.WriteText(signature.ReturnType.FullName);
      myWriter.WriteText(" *(");
      for (var i = 0; i < signature.ParameterTypes.Length; i++)
      {
        if (i > 0)
        {
          myWriter.WriteText(", ");
        }

        signature.ParameterTypes[i].Accept(this);
      }

      myWriter.WriteText(")");
      RenderModifiers(functionPointerType);
    }
  }

  /// <summary>
  /// One decoded instruction whose properties are set only by its constructors; Offset plus Size is
  /// where the next instruction starts and is the base for branch and switch targets.
  /// </summary>
  public sealed class Instruction : JetBrains.Util.ICloneable<Instruction>, System.ICloneable
  {
    // constructors

    public Instruction(int offset, int size, Opcode code, object operand)
    {
      Offset = offset;
      Size = size;
      Code = code;
      Operand = operand;
    }

    /// <summary>
    /// Copies offset, size and opcode from another instruction but takes the given operand.
    /// </summary>
    public Instruction(Instruction instruction, object operand)
    {
      Offset = instruction.Offset;
      Size = instruction.Size;
      Code = instruction.Code;
      Operand = operand;
    }

    // public properties

    public int Offset { get; private set; }
    public int Size { get; private set; }
    public Opcode Code { get; private set; }
    public object Operand { get; private set; }

    // public methods

    public Instruction Clone()
    {
      // The clone passes the same operand reference to the new instruction.
      return new Instruction(this, Operand);
    }

    object System.ICloneable.Clone()
    {
      // The non-generic interface call returns the same result as the typed Clone.
      return Clone();
    }

    public override string ToString()
    {
      // Only the opcode value appears in the text; offset and operand are left out.
      return string.Format("Instruction({0})", Code.Value);
    }
  }
}
