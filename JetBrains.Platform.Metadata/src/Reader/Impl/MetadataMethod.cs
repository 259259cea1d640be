/*
 * Wraps one method definition row of an assembly's metadata as an IMetadataMethod, and turns a raw
 * IL method body into one whose operands are resolved metadata objects. MetadataMethod reads the
 * row's name, flags, declaring type token and signature blob once at construction. The signature,
 * parameters, return value, generic parameters, declaring type and security data are built on
 * first access and kept in fields. Parameters and ReturnValue both read Signature, whose decode
 * context is created from this method, so that context governs how their types resolve. MethodBody
 * does all of its decoding in its constructor, using the owning method for the type decode
 * context.
 */
namespace JetBrains.Metadata.Reader.Impl
{
  using System;
  using System.Collections.Generic;

  using JetBrains.Annotations;
  using JetBrains.Metadata.Access;
  using JetBrains.Metadata.IL;
  using JetBrains.Metadata.Reader.API;
  using JetBrains.Metadata.Utils;
  using JetBrains.Util;

  public class MetadataMethod : MetadataEntity, IMetadataMethod
  {
    #region implementation

    private readonly MetadataToken myDeclaringTypeToken;
    private readonly CorMethodAttr myFlags;
    private readonly CorMethodImpl myImplFlags;
    private readonly string myName;
    private readonly PInvokeInfo myPInvokeInfo;

    /// <summary>
    /// From here through mySecurityAttributesTypeName, every field except the readonly signature
    /// blob stays null until its property first runs, then holds the result for later calls.
    /// </summary>
    private IMetadataGenericArgument[] myArguments;
    private IMetadataTypeInfo myDeclaringType;
    private IMetadataParameter[] myParameters;
    private IMetadataReturnValue myReturnValue;
    private MethodSignature mySignature;
    private readonly IBlob mySignatureBlob;
    private IMetadataSecurityRow[] mySecurity;
    private string[] mySecurityAttributesTypeName;

    public MetadataMethod(MetadataToken token, IMetadataAssembly assembly)
        : base(token, assembly)
    {
      MethodProperties props = myAssembly.MetadataAccess.GetMethodProperties(myToken);

      myAssembly = assembly;

      myFlags = props.MethodFlags;
      myDeclaringTypeToken = props.DeclaringTypeToken;
      myName = props.Name;
      myImplFlags = props.ImplFlags;
      mySignatureBlob = props.Signature;

      // P/Invoke details are fetched only when the method is flagged as a P/Invoke implementation;
      // if the implementation map row or the module reference name cannot be read, myPInvokeInfo
      // stays null even though IsPInvokeImpl is true.
      if ((myFlags & CorMethodAttr.mdPinvokeImpl) != 0)
      {
        var prop = myAssembly.MetadataAccess.GetPInvokeProperties(token);
        if (prop != null)
        {
          var moduleName = myAssembly.MetadataAccess.GetModuleRefProperties(prop.ImportScope);
          if (moduleName != null)
            myPInvokeInfo = new PInvokeInfo(prop.Flags, moduleName, prop.ImportName);
        }
      }
    }

    #endregion

    #region MethodProperties

    public string Name
    {
      get
      {
        return myName;
      }
    }

    public IMetadataTypeInfo DeclaringType
    {
      get
      {
        // Resolved from the stored token on first call; a null result is not kept, so the lookup
        // repeats on every later call until it succeeds.
        return myDeclaringType ?? (myDeclaringType = myAssembly.GetTypeInfoFromToken(myDeclaringTypeToken));
      }
    }

    public IMetadataParameter[] Parameters
    {
      get
      {
        if (myParameters == null)
        {
          // The count comes from the decoded signature rather than from Param rows, so every
          // signature parameter gets an entry whether or not it has a row.
          int paramCount = Signature.ParamCount;
          if (paramCount == 0)
            myParameters = EmptyArray<IMetadataParameter>.Instance;
          else
          {
            var parameterTokens = new MetadataToken[paramCount];
            // Param sequence numbers start at 1 for the first parameter, because sequence 0 is the
            // return value that ReturnValue reads; for three parameters the lookups use 1, 2 and
            // 3.
            for (int i = 0; i < paramCount; i++)
              parameterTokens[i] = myAssembly.MetadataAccess.GetParameterByIndex(myToken, (uint)(i + 1));
            myParameters = new IMetadataParameter[paramCount];
            for (int i = 0; i < paramCount; i++)
            {
              // A parameter without a Param row still gets an object, built only from its
              // signature type and position, so the array always has one entry per signature
              // parameter.
              if (parameterTokens[i].IsNil)
                myParameters[i] = new UnresolvedParameter(Signature.ParameterTypes[i], this, i);
              else
                myParameters[i] = new MetadataParameter(parameterTokens[i], Signature.ParameterTypes[i], this, myAssembly);
            }
          }
        }

        return myParameters;
      }
    }

    public IMetadataReturnValue ReturnValue
    {
      get
      {
        if (myReturnValue == null)
        {
          // Sequence 0 selects the Param row describing the return value; when there is none, an
          // unresolved wrapper carries only the signature's return type.
          MetadataToken returnValueToken = myAssembly.MetadataAccess.GetParameterByIndex(myToken, 0);
          if (returnValueToken.IsNil)
            myReturnValue = new UnresolvedReturnValue(this, Signature.ReturnType);
          else
            myReturnValue = new MetadataReturnValue(returnValueToken, Signature.ReturnType, this, myAssembly);
        }

        return myReturnValue;
      }
    }

    public IMetadataGenericArgument[] GenericArguments
    {
      get
      {
        if (myArguments == null)
        {
          // The method's generic parameters form a token range, and each is wrapped in range
          // order, so index i holds the i-th token of the range.
          MetadataTokenRange range = myAssembly.MetadataAccess.GetGenericParameters(myToken);
          if (range.Length == 0)
            myArguments = EmptyArray<IMetadataGenericArgument>.Instance;
          else
          {
            myArguments = new IMetadataGenericArgument[range.Length];
            int index = 0;
            foreach (MetadataToken token in range)
              myArguments[index++] = new MetadataGenericArgument(token, myAssembly);
          }
        }

        return myArguments;
      }
    }

    public IList<MethodSpecification> ImplementedMethods
    {
      get
      {
        // Method implementation rows are looked up by the declaring type's token, so without that
        // type there is nothing to search.
        IMetadataTypeInfo apparentType = DeclaringType;
        if (apparentType == null)
          return EmptyList<MethodSpecification>.InstanceList;
        var props = myAssembly.MetadataAccess.GetMethodImplementationProperties(apparentType.Token);
        if (props.Length == 0)
          return EmptyList<MethodSpecification>.InstanceList;

        var result = new LocalList<MethodSpecification>();
        // Keeps only rows whose body is this method, decodes each row's declaration token with
        // this method as the generic context, and drops declarations that resolve to
        // MethodSpecification.Null; the list is rebuilt on every call, not cached.
        for (int i = 0; i < props.Length; i++)
        {
          var prop = props[i];
          if (prop.BodyToken == myToken)
          {
            MethodSpecification method = myAssembly.Internals.GetMethodFromToken(
                prop.MethodToken, TypeDecodeContext.CreateContextFromMethod(this));
            if (method != MethodSpecification.Null)
              result.Add(method);
          }
        }
        return result.ResultingList();
      }
    }

    public MethodSignature Signature
    {
      get
      {
        if (mySignature == null)
        {
          // Decodes from offset 0 of the stored blob; the builder resolves types through this
          // assembly, using a decode context built from this method itself.
          mySignature = MethodSignatureBlobDecoder.DecodeBlob<IMetadataType, MethodSignature>(
              mySignatureBlob.CreateReader(0),
              new MetadataMethodSignatureBuilder(
                  myAssembly, TypeDecodeContext.CreateContextFromMethod(this)));
        }

        return mySignature;
      }
    }

    public PInvokeInfo PInvokeInfo
    {
      get
      {
        return myPInvokeInfo;
      }
    }

    public CorMethodImpl MethodImplFlags
    {
      get
      {
        return myImplFlags;
      }
    }

    public IMetadataSecurityRow[] Security
    {
      get
      {
        // Built from the security declaration rows owned by this method's token.
        return mySecurity ?? (mySecurity = SecurityUtil.ConstructRowsFromOwner(myAssembly, Token));
      }
    }

    public string[] SecurityAttributesTypeName
    {
      get
      {
        return mySecurityAttributesTypeName ?? (mySecurityAttributesTypeName = SecurityUtil.GetSecurityAttributesTypeNames(this));
      }
    }

    public bool IsPInvokeImpl
    {
      get
      {
        return (myFlags & CorMethodAttr.mdPinvokeImpl) == CorMethodAttr.mdPinvokeImpl;
      }
    }

    public bool HasSecurity
    {
      get
      {
        return (myFlags & CorMethodAttr.mdHasSecurity) == CorMethodAttr.mdHasSecurity;
      }
    }

    // CodeType
    public CodeType CodeType
    {
      get
      {
        // Masks the implementation flags down to the code-type bits and casts them, so CodeType
        // values must equal those raw bit patterns.
        return (CodeType)(myImplFlags & CorMethodImpl.miCodeTypeMask);
      }
    }

    public bool IsForwardRef
    {
      get
      {
        return (myImplFlags & CorMethodImpl.miForwardRef) == CorMethodImpl.miForwardRef;
      }
    }

    public bool IsPreserveSig
    {
      get
      {
        return (myImplFlags & CorMethodImpl.miPreserveSig) == CorMethodImpl.miPreserveSig;
      }
    }

    public bool IsInternalCall
    {
      get
      {
        return (myImplFlags & CorMethodImpl.miInternalCall) == CorMethodImpl.miInternalCall;
      }
    }

    public bool IsSynchronized
    {
      get
      {
        return (myImplFlags & CorMethodImpl.miSynchronized) == CorMethodImpl.miSynchronized;
      }
    }

    public bool NoInlining
    {
      get
      {
        return (myImplFlags & CorMethodImpl.miNoInlining) == CorMethodImpl.miNoInlining;
      }
    }

    public bool NoOptimization
    {
      get
      {
        return (myImplFlags & CorMethodImpl.miNoOptimization) == CorMethodImpl.miNoOptimization;
      }
    }

    public bool IsAssembly
    {
      get
      {
        // Member access is a numbered field inside the mask, not a set of independent bits, so
        // each access check compares the masked value for equality; public is 6 and family is 4,
        // so a plain bit test for family would also be true for a public method.
        return (myFlags & CorMethodAttr.mdMemberAccessMask) == CorMethodAttr.mdAssem;
      }
    }

    public bool IsPrivate
    {
      get
      {
        return (myFlags & CorMethodAttr.mdMemberAccessMask) == CorMethodAttr.mdPrivate;
      }
    }

    public bool IsPublic
    {
      get
      {
        return (myFlags & CorMethodAttr.mdMemberAccessMask) == CorMethodAttr.mdPublic;
      }
    }

    public bool IsFamily
    {
      get
      {
        return (myFlags & CorMethodAttr.mdMemberAccessMask) == CorMethodAttr.mdFamily;
      }
    }

    public bool IsFamilyAndAssembly
    {
      get
      {
        return (myFlags & CorMethodAttr.mdMemberAccessMask) == CorMethodAttr.mdFamANDAssem;
      }
    }

    public bool IsFamilyOrAssembly
    {
      get
      {
        return (myFlags & CorMethodAttr.mdMemberAccessMask) == CorMethodAttr.mdFamORAssem;
      }
    }

    public bool IsSpecialName
    {
      get
      {
        return (myFlags & CorMethodAttr.mdSpecialName) == CorMethodAttr.mdSpecialName;
      }
    }

    public bool IsStatic
    {
      get
      {
        return (myFlags & CorMethodAttr.mdStatic) == CorMethodAttr.mdStatic;
      }
    }

    public bool IsAbstract
    {
      get
      {
        return (myFlags & CorMethodAttr.mdAbstract) == CorMethodAttr.mdAbstract;
      }
    }

    public bool IsVirtual
    {
      get
      {
        return (myFlags & CorMethodAttr.mdVirtual) == CorMethodAttr.mdVirtual;
      }
    }

    public bool IsFinal
    {
      get
      {
        return (myFlags & CorMethodAttr.mdFinal) == CorMethodAttr.mdFinal;
      }
    }

    public bool IsHideBySig
    {
      get
      {
        return (myFlags & CorMethodAttr.mdHideBySig) == CorMethodAttr.mdHideBySig;
      }
    }

    public bool IsNewSlot
    {
      get
      {
        return (myFlags & CorMethodAttr.mdVtableLayoutMask) == CorMethodAttr.mdVtableLayoutMask;
      }
    }

    public bool IsVarArg
    {
      get
      {
        // Unlike the flag checks around it, this forces the signature to be decoded.
        return Signature.IsVararg;
      }
    }

    public bool IsUnmanaged
    {
      get
      {
        return (myImplFlags & CorMethodImpl.miManagedMask) == CorMethodImpl.miManagedMask;
      }
    }

    #endregion
    public override string ToString()
    {
        // Forces DeclaringType and Signature to be resolved; a two-parameter method prints as
        // MetadataMethod(Namespace.Type::Name,2p).
        return "MetadataMethod(" + DeclaringType.FullyQualifiedName + "::" + Name + "," + Signature.ParamCount + "p)";
    }
  }

  /// <summary>
  /// Immutable view of one IL method body whose instruction operands, local variable types and
  /// catch types are resolved against the owning assembly.
  /// </summary>
  internal class MethodBody : IMethodBody
  {
    #region implementation

    private readonly IMetadataAssembly myAssembly;
    private readonly IMethodBodyExceptionHandler[] myExceptionHandlers;
    private readonly Instruction[] myInstructions;
    private readonly IMethodBodyLocalVariable[] myLocalVariables;
    private readonly int myMaxStack;
    private readonly IMetadataMethod myMethod;

    /// <summary>
    /// Arguments are checked before any field is set, and the three decode steps run only after
    /// myMethod and myAssembly are assigned, because each of them reads those fields.
    /// </summary>
    public MethodBody([NotNull] ILMethodBody body, [NotNull] IMetadataMethod context, [NotNull] IMetadataAssembly assembly)
    {
      if (body == null) throw new ArgumentNullException("body");
      if (context == null) throw new ArgumentNullException("context");
      if (assembly == null) throw new ArgumentNullException("assembly");

      myMaxStack = body.MaxStack;
      myMethod = context;
      myAssembly = assembly;

      myLocalVariables = DecodeLocalVariables(body.LocalVarsToken);
      myInstructions = DecodeInstructions(body);
      myExceptionHandlers = DecodeExceptionHandlers(body.Exceptions);
    }

    #endregion

    #region IMethodBody implementation

    public IMetadataMethod Method
    {
      get
      {
        return myMethod;
      }
    }

    public Instruction[] Instructions
    {
      get
      {
        return myInstructions;
      }
    }

    public IMethodBodyExceptionHandler[] ExceptionHandlers
    {
      get
      {
        return myExceptionHandlers;
      }
    }

    public IMethodBodyLocalVariable[] LocalVariables
    {
      get
      {
        return myLocalVariables;
      }
    }

    public int MaxStack
    {
      get
      {
        return myMaxStack;
      }
    }

    #endregion

    #region decoding

    private IMethodBodyExceptionHandler[] DecodeExceptionHandlers(ExceptionHandler[] handlers)
    {
      // One output entry per raw clause, in the same order; a clause whose catch type token is nil
      // gets a null type.
      var exceptionHandlers = new IMethodBodyExceptionHandler[handlers.Length];

      for (int i = 0; i < handlers.Length; i++)
      {
        ExceptionHandler exceptionHandler = handlers[i];

        IMetadataType type = null;
        if (!exceptionHandler.CatchTypeToken.IsNil)
          type = myAssembly.Internals.GetTypeFromToken(exceptionHandler.CatchTypeToken);

        exceptionHandlers[i] = new MethodBodyExceptionHandler(exceptionHandler.Type, exceptionHandler.TryOffset, exceptionHandler.TryLength, exceptionHandler.FilterOffset, type, exceptionHandler.HandlerOffset, exceptionHandler.HandlerLength);
      }

      return exceptionHandlers;
    }

    private Instruction[] DecodeInstructions(ILMethodBody methodBody)
    {
      // One decode context and one type builder are shared by every instruction of this body.
      TypeDecodeContext context = GetTypeDecodeContext();
      var typeBuilder = new MetadataTypeBuilder(myAssembly, context);

      var instructions = new Instruction[methodBody.Instructions.Length];
      for (int i = 0; i < instructions.Length; i++)
      {
        Instruction rawInstruction = methodBody.Instructions[i];

        // Operands that are not metadata tokens pass through unchanged, as do tokens from tables
        // that the switch does not list.
        object operand = rawInstruction.Operand;
        if (operand is MetadataToken)
        {
          var token = (MetadataToken)operand;
          switch (token.TableId)
          {
            case MetadataTableId.TypeRef:
            case MetadataTableId.TypeDef:
            case MetadataTableId.TypeSpec:
              operand = myAssembly.Internals.GetTypeFromToken(token, context);
              break;
            case MetadataTableId.MethodDef:
              operand = WrapMethodSpecification(rawInstruction,
                  myAssembly.Internals.GetMethodFromToken(token, context));
              break;
            case MetadataTableId.MethodSpec:
              operand = MethodInstantiation.FromToken(token, myAssembly, context);
              break;
            case MetadataTableId.FieldDef:
              operand = myAssembly.Internals.GetFieldFromToken(token, context);
              break;
            case MetadataTableId.MemberRef:
              MemberReferenceProperties memberRefProperties = myAssembly.MetadataAccess.GetMemberReferenceProperties(token);
              // A member reference can name a field or a method; the first byte of its signature
              // blob is the calling convention, and the field convention marks a field.
              if (memberRefProperties.SignatureBlob.ReadByte(0) == (int)SignatureConstants.IMAGE_CEE_CS_CALLCONV_FIELD)
                // Field
                operand = myAssembly.Internals.GetFieldFromToken(token, context);
              else
                operand = WrapMethodSpecification(rawInstruction,
                    myAssembly.Internals.GetMethodFromToken(token, context));
              break;
            // Standalone signature tokens are decoded as method signatures with the shared type
            // builder's signature builder.
            case MetadataTableId.Signature:
              IBlob sigBlob = myAssembly.MetadataAccess.GetStandaloneSignatureBlob(token);
              IBinaryReader reader = sigBlob.CreateReader(0);
              operand = MethodSignatureBlobDecoder.DecodeBlob<IMetadataType, MethodSignature>(reader, typeBuilder.MethodSignatureBuilder);
              break;
          }
        }

        // The new instruction keeps the raw instruction's data, with the resolved operand in place
        // of the token.
        instructions[i] = new Instruction(rawInstruction, operand);
      }
      return instructions;
    }

    /// <summary>
    /// Picks the operand shape from the opcode: calls, function pointer loads and ldtoken get a
    /// MethodInstantiation built from the specification, jmp and newobj keep the plain
    /// specification, and any other opcode fails an assertion and yields a null operand.
    /// </summary>
    private static object WrapMethodSpecification(Instruction instruction, MethodSpecification methodSpecification)
    {
      Opcode opcode = instruction.Code;
      switch (opcode.Value)
      {
        case OpcodeValue.Call:
        case OpcodeValue.Callvirt:
        case OpcodeValue.Ldftn:
        case OpcodeValue.Ldvirtftn:
        case OpcodeValue.Ldtoken:
          {
            return MethodInstantiation.FromSpecification(methodSpecification);
          }
        case OpcodeValue.Jmp:
        case OpcodeValue.Newobj:
          {
            return methodSpecification;
          }
        default:
          {
            Assertion.Fail("Opcode {0} is not expected to have a MethodDef operand.", instruction.Code.Value);
            return null;
          }
      }
    }

    private TypeDecodeContext GetTypeDecodeContext()
    {
      return TypeDecodeContext.CreateContextFromMethod(myMethod);
    }

    private IMethodBodyLocalVariable[] DecodeLocalVariables(MetadataToken localVarsToken)
    {
      // A nil token means the body declares no locals.
      if (localVarsToken.IsNil)
        return EmptyArray<IMethodBodyLocalVariable>.Instance;

      IBlob standaloneSignatureBlob = myAssembly.MetadataAccess.GetStandaloneSignatureBlob(localVarsToken);
      if (standaloneSignatureBlob == null)
      {
        Assertion.Fail("Unable to load local vars sig {0} for method {1}:{2}", localVarsToken, myMethod.Token, myMethod.Name);
        return EmptyArray<IMethodBodyLocalVariable>.Instance;
      }

      // The blob begins with a calling convention byte, skipped here, and then a compressed local
      // count; a count of 2 yields two entries, indexes 0 and 1, each type decoded in turn from
      // the same reader.
      IBinaryReader br = standaloneSignatureBlob.CreateReader(0);

      br.ReadByte(); // calling convention
      int varCount = (int)br.ReadCompressedInteger();

      var localVars = new IMethodBodyLocalVariable[varCount];
      TypeDecodeContext typeDecodeContext = GetTypeDecodeContext();
      for (int i = 0; i < varCount; i++)
      {
        IMetadataType varType = myAssembly.Internals.DecodeType(br, typeDecodeContext);
        localVars[i] = new MethodBodyLocalVariable(myMethod, i, varType);
      }

      return localVars;
    }

    #endregion
  }
}
