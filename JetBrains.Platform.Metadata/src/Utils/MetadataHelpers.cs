/*
 * Extension helpers over the metadata reader model. They map reader enums onto the
 * System.Runtime.InteropServices enums, using switches or two static read-only lookup tables. They
 * classify types as value type, enum, delegate, nullable or module type by checking the names of a
 * type and its direct base. They also turn a type token into an assembly, namespace and type name
 * triple. GetTypeInfoFullName branches on the token kind and recurses through resolution scopes
 * and enclosing types for nested types. It decodes TypeSpec blobs with a private builder that
 * reduces a signature to the name of its underlying class or well-known type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Reader.Impl;
using MarshalSpec = JetBrains.Metadata.Reader.API.MarshalSpec;
using JetBrains.Util;

namespace JetBrains.Metadata.Utils
{
  public static class MetadataHelpers
  {
    #region Simplified Conversion

    /// <summary>
    /// Unknown layout values fall back to Auto, the same result as Auto itself.
    /// </summary>
    public static LayoutKind ToLayoutKind(this ClassLayoutType layoutType)
    {
      switch (layoutType)
      {
        case ClassLayoutType.Auto: return LayoutKind.Auto;
        case ClassLayoutType.Explicit: return LayoutKind.Explicit;
        case ClassLayoutType.Sequential: return LayoutKind.Sequential;
        default: return LayoutKind.Auto;
      }
    }

    /// <summary>
    /// NotSpecified and any unlisted value both map to Winapi, so callers cannot tell an explicit
    /// Winapi from a missing convention.
    /// </summary>
    public static CallingConvention ToCallingConvention(this PInvokeInfo.CallConvSpec spec)
    {
      switch (spec)
      {
        case PInvokeInfo.CallConvSpec.Cdecl: return CallingConvention.Cdecl;
        case PInvokeInfo.CallConvSpec.Fastcall: return CallingConvention.FastCall;
        case PInvokeInfo.CallConvSpec.Stdcall: return CallingConvention.StdCall;
        case PInvokeInfo.CallConvSpec.Thiscall: return CallingConvention.ThisCall;
        case PInvokeInfo.CallConvSpec.Winapi: return CallingConvention.Winapi;
        case PInvokeInfo.CallConvSpec.NotSpecified: return CallingConvention.Winapi;
        default: return CallingConvention.Winapi;
      }
    }

    /// <summary>
    /// NotSpecified maps to CharSet.None, while an unlisted value falls back to Ansi instead.
    /// </summary>
    public static CharSet ToCharSet(this PInvokeInfo.CharSetSpec spec)
    {
      switch (spec)
      {
        case PInvokeInfo.CharSetSpec.Ansi: return CharSet.Ansi;
        case PInvokeInfo.CharSetSpec.Auto: return CharSet.Auto;
        case PInvokeInfo.CharSetSpec.NotSpecified: return CharSet.None;
        case PInvokeInfo.CharSetSpec.Unicode: return CharSet.Unicode;
        default: return CharSet.Ansi;
      }
    }

    public static bool IsValueType(this IMetadataTypeInfo info)
    {
      // Only the direct base is inspected, so a type with no base at all yields false.
      IMetadataClassType baseType = info.Base;
      if (baseType == null)
        return false;
      // System.Enum has ValueType as its base but is excluded by name. Any type whose base is
      // System.Enum counts as a value type.
      return (baseType.Type.FullyQualifiedName == "System.ValueType" && info.FullyQualifiedName != "System.Enum")
        || baseType.Type.FullyQualifiedName == "System.Enum";
    }

    public static bool IsValueType(this IMetadataType type)
    {
      // A generic parameter counts as a value type only when its value-type constraint flag is
      // set. Any other non-class type, such as an array or pointer, yields false.
      IMetadataGenericArgumentReferenceType genericArgument = type as IMetadataGenericArgumentReferenceType;
      if (genericArgument != null)
        return (genericArgument.Argument.Attributes & GenericArgumentAttributes.ValueTypeConstraint) != 0;
      IMetadataClassType classType = type as IMetadataClassType;
      if (classType == null)
        return false;
      return IsValueType(classType.Type);
    }

    public static bool IsSealed(this IMetadataType type)
    {
      // Only class types can report sealing; every other kind of type yields false.
      IMetadataClassType classType = type as IMetadataClassType;
      if (classType == null)
        return false;
      return classType.Type.IsSealed;
    }

    public static bool IsDelegate(this IMetadataTypeInfo info)
    {
      // MulticastDelegate has Delegate as its base and would otherwise match the check below. Only
      // types deriving from one of the two qualify.
      if (info.FullyQualifiedName == "System.MulticastDelegate")
        return false;
      IMetadataClassType baseType = info.Base;
      if (baseType == null)
        return false;
      return baseType.Type.FullyQualifiedName == "System.Delegate" || baseType.Type.FullyQualifiedName == "System.MulticastDelegate";
    }

    public static bool IsDelegate(this IMetadataType type)
    {
      IMetadataClassType classType = type as IMetadataClassType;
      if (classType == null)
        return false;
      return IsDelegate(classType.Type);
    }

    public static bool IsModuleType(this IMetadataTypeInfo typeInfo)
    {
      // The module pseudo-type must match both row id 1 and the "<Module>" name. A same-named type
      // in another row does not count.
      return typeInfo.Token.RID == 1 && typeInfo.FullyQualifiedName == "<Module>";
    }

    public static bool IsEnum(this IMetadataTypeInfo typeInfo)
    {
      // Non-class type infos are rejected before the base is read.
      if (!typeInfo.IsClass)
        return false;
      IMetadataClassType baseClass = typeInfo.Base;
      if (baseClass == null)
        return false;
      return baseClass.Type.FullyQualifiedName == "System.Enum";
    }

    public static bool IsEnum(this IMetadataType type)
    {
      IMetadataClassType classType = type as IMetadataClassType;
      // A class type carrying generic arguments is not treated as an enum, even when its
      // definition is one.
      return classType != null && IsEnum(classType.Type) && classType.Arguments.Length == 0;
    }

    public static IMetadataClassType GetUnderlyingEnumType(this IMetadataTypeInfo typeInfo)
    {
      // The first non-static special-name field supplies the underlying type. It returns null when
      // there is no such field, or when that field's type is not a class type.
      foreach (var field in typeInfo.GetFields())
        if (!field.IsStatic && field.IsSpecialName)
        {
          return field.Type as IMetadataClassType;
        }
      return null;
    }

    public static IMetadataClassType GetUnderlyingEnumType(this IMetadataType type)
    {
      IMetadataClassType classType = type as IMetadataClassType;
      if (classType != null)
      {
        return GetUnderlyingEnumType(classType.Type);
      }
      return null;
    }

    public static bool IsNullable(this IMetadataType type)
    {
      IMetadataClassType metadataClassType = type as IMetadataClassType;
      // The name includes the backtick arity. Exactly one type argument is required, so an open or
      // malformed Nullable reference yields false.
      return metadataClassType != null && metadataClassType.Type.FullyQualifiedName == "System.Nullable`1" && metadataClassType.Arguments.Length == 1;
    }

    /// <summary>
    /// Precondition: the type should pass IsNullable. Otherwise the cast or the index access throws
    /// instead of returning null.
    /// </summary>
    public static IMetadataType GetUnderlyingNullableType(this IMetadataType type)
    {
      return ((IMetadataClassType)type).Arguments[0];
    }

    public static MethodCodeType ToMethodCodeType(this CodeType codeType)
    {
      // This is a plain numeric cast, so it relies on the two enums sharing the same underlying
      // values.
      return (MethodCodeType)codeType;
    }

    /// <summary>
    /// Native types missing from this table have no entry of their own. ToUnmanagedType looks them
    /// up through ValueOrDefault.
    /// </summary>
    static readonly Dictionary<MarshalSpec.NativeType, UnmanagedType> ourNativeType2UnmanagedType =
      new Dictionary<MarshalSpec.NativeType, UnmanagedType>
				{
					{MarshalSpec.NativeType.BOOLEAN, UnmanagedType.Bool},
					{MarshalSpec.NativeType.I1, UnmanagedType.I1},
					{MarshalSpec.NativeType.U1, UnmanagedType.U1},
					{MarshalSpec.NativeType.I2, UnmanagedType.I2},
					{MarshalSpec.NativeType.U2, UnmanagedType.U2},
					{MarshalSpec.NativeType.I4, UnmanagedType.I4},
					{MarshalSpec.NativeType.U4, UnmanagedType.U4},
					{MarshalSpec.NativeType.I8, UnmanagedType.I8},
					{MarshalSpec.NativeType.U8, UnmanagedType.U8},
					{MarshalSpec.NativeType.R4, UnmanagedType.R4},
					{MarshalSpec.NativeType.R8, UnmanagedType.R8},
					{MarshalSpec.NativeType.CURRENCY, UnmanagedType.Currency},
					{MarshalSpec.NativeType.BSTR, UnmanagedType.BStr},
					{MarshalSpec.NativeType.LPSTR, UnmanagedType.LPStr},
					{MarshalSpec.NativeType.LPWSTR, UnmanagedType.LPWStr},
					{MarshalSpec.NativeType.LPTSTR, UnmanagedType.LPTStr},
					{MarshalSpec.NativeType.FIXEDSYSSTRING, UnmanagedType.ByValTStr},
					{MarshalSpec.NativeType.IUNKNOWN, UnmanagedType.IUnknown},
					{MarshalSpec.NativeType.IDISPATCH, UnmanagedType.IDispatch},
					{MarshalSpec.NativeType.STRUCT, UnmanagedType.Struct},
					{MarshalSpec.NativeType.INTF, UnmanagedType.Interface},
					{MarshalSpec.NativeType.SAFEARRAY, UnmanagedType.SafeArray},
					{MarshalSpec.NativeType.FIXEDARRAY, UnmanagedType.ByValArray},
					{MarshalSpec.NativeType.INT, UnmanagedType.SysInt},
					{MarshalSpec.NativeType.UINT, UnmanagedType.SysUInt},
					{MarshalSpec.NativeType.BYVALSTR, UnmanagedType.VBByRefStr},
					{MarshalSpec.NativeType.ANSIBSTR, UnmanagedType.AnsiBStr},
					{MarshalSpec.NativeType.TBSTR, UnmanagedType.TBStr},
					{MarshalSpec.NativeType.VARIANTBOOL, UnmanagedType.VariantBool},
					{MarshalSpec.NativeType.FUNC, UnmanagedType.FunctionPtr},
					{MarshalSpec.NativeType.ASANY, UnmanagedType.AsAny},
					{MarshalSpec.NativeType.ARRAY, UnmanagedType.LPArray},
					{MarshalSpec.NativeType.LPSTRUCT, UnmanagedType.LPStruct},
					{MarshalSpec.NativeType.CUSTOMMARSHALER, UnmanagedType.CustomMarshaler},
					{MarshalSpec.NativeType.ERROR, UnmanagedType.Error},
				};

    /// <summary>
    /// Only these variant types have explicit entries; others go through ValueOrDefault in
    /// ToVarEnum.
    /// </summary>
    static readonly Dictionary<MarshalSpec.VariantType, VarEnum> ourVariantType2VarEnum =
      new Dictionary<MarshalSpec.VariantType, VarEnum>()
				{
					{MarshalSpec.VariantType.BOOL, VarEnum.VT_BOOL},
					{MarshalSpec.VariantType.BSTR, VarEnum.VT_BSTR},
					{MarshalSpec.VariantType.CY, VarEnum.VT_CY},
					{MarshalSpec.VariantType.DATE, VarEnum.VT_DATE},
					{MarshalSpec.VariantType.DECIMAL, VarEnum.VT_DECIMAL},
					{MarshalSpec.VariantType.DISPATCH, VarEnum.VT_DISPATCH},
					{MarshalSpec.VariantType.ERROR, VarEnum.VT_ERROR},
					{MarshalSpec.VariantType.I1, VarEnum.VT_I1},
					{MarshalSpec.VariantType.I2, VarEnum.VT_I2},
					{MarshalSpec.VariantType.I4, VarEnum.VT_I4},
					{MarshalSpec.VariantType.INT, VarEnum.VT_INT},
					{MarshalSpec.VariantType.R4, VarEnum.VT_R4},
					{MarshalSpec.VariantType.R8, VarEnum.VT_R8},
					{MarshalSpec.VariantType.UI1, VarEnum.VT_UI1},
					{MarshalSpec.VariantType.UI2, VarEnum.VT_UI2},
					{MarshalSpec.VariantType.UI4, VarEnum.VT_UI4},
					{MarshalSpec.VariantType.UINT, VarEnum.VT_UINT},
					{MarshalSpec.VariantType.UNKNOWN, VarEnum.VT_UNKNOWN},
					{MarshalSpec.VariantType.VARIANT, VarEnum.VT_VARIANT},
				};

    public static UnmanagedType ToUnmanagedType(this MarshalSpec.NativeType type)
    {
      return ourNativeType2UnmanagedType.ValueOrDefault(type);
    }

    public static VarEnum ToVarEnum(this MarshalSpec.VariantType type)
    {
      return ourVariantType2VarEnum.ValueOrDefault(type);
    }

    public static bool HasModifier(this IMetadataType type, string modifierFqn)
    {
      if (type == null)
        return false;
      // Modifier names are compared ordinally and case-sensitively against FullName. A null type
      // yields false rather than throwing.
      return type.TypeModifiers.Any(x => string.Equals(x.Type.FullName, modifierFqn, StringComparison.Ordinal));
    }

    public static bool TypeSpecIsInstantiationOf(this IMetadataAssembly assembly, MetadataToken typeSpec, MetadataToken type)
    {
      // The TypeSpec signature blob is read by byte offset.
      IBlob typeSpecBlob = assembly.MetadataAccess.GetTypeSpecBlob(typeSpec);
      const int GENERICINST = 0x15;
      // A spec that is not a generic instantiation cannot be an instantiation of the given type.
      if (typeSpecBlob.ReadByte(0) != GENERICINST)
        return false;
      // In the generic-instantiation signature layout, byte 1 holds the class or value-type
      // marker. The generic definition's encoded token therefore starts at offset 2.
      return typeSpecBlob.ReadTypeDefOrTypeRefEncoded(2) == type;
    }

    #endregion

    #region GetTypeFullName extensions

    /// <summary>
    /// The parameterless constructor leaves both names null. The builder uses it for shapes that
    /// carry no type name.
    /// </summary>
    class TypeInfoExtractorResult
    {
      public readonly string NamespaceName;
      public readonly string TypeName;

      public TypeInfoExtractorResult(string namespaceName, string typeName)
      {
        NamespaceName = namespaceName;
        TypeName = typeName;
      }

      public TypeInfoExtractorResult()
      {
      }
    }

    /// <summary>
    /// The builder implements both builder interfaces and hands itself out for each nested builder.
    /// One instance therefore serves the whole decode, and its only state is the metadata access
    /// used to resolve class tokens.
    /// </summary>
    class TypeInfoExtractorTypeBuilder : ITypeBuilder<TypeInfoExtractorResult, TypeInfoExtractorResult>, IMethodSignatureBuilder<TypeInfoExtractorResult, TypeInfoExtractorResult>
    {
      readonly IMetadataAccess myAccess;

      public TypeInfoExtractorTypeBuilder(IMetadataAccess access)
      {
        myAccess = access;
      }

      #region Implementation of IMethodSignatureBuilder<TypeInfoExtractorResult,TypeInfoExtractorResult>

      /// <summary>
      /// The generic argument count does not affect name extraction, so the same builder is reused.
      /// </summary>
      public ITypeBuilder<TypeInfoExtractorResult, TypeInfoExtractorResult> GetTypeBuilder(uint methodGenericArgumentsCount)
      {
        return this;
      }

      /// <summary>
      /// A method signature has no single type name, so it yields an empty result.
      /// </summary>
      public TypeInfoExtractorResult BuildMethodSignature(bool isVararg, bool hasThis, uint genericArgumentsCount, TypeInfoExtractorResult returnType, TypeInfoExtractorResult[] parameterTypes, TypeInfoExtractorResult[] varargParameterTypes)
      {
        return new TypeInfoExtractorResult();
      }

      #endregion

      #region Implementation of ITypeBuilder<TypeInfoExtractorResult,TypeInfoExtractorResult>

      public IMethodSignatureBuilder<TypeInfoExtractorResult, TypeInfoExtractorResult> MethodSignatureBuilder { get { return this; } }

      /// <summary>
      /// Primitive element types get their namespace and name from the loader's element-type
      /// mapping.
      /// </summary>
      public TypeInfoExtractorResult BuildWellKnownType(ElementType type)
      {
        MetadataLoader.ElementTypeName etn = MetadataLoader.GetElementTypeMapping(type);
        return new TypeInfoExtractorResult(etn.NamespaceName, etn.TypeName);
      }

      /// <summary>
      /// Pointer and by-ref wrappers are dropped, so the result names the pointee.
      /// </summary>
      public TypeInfoExtractorResult BuildPointerType(TypeInfoExtractorResult type)
      {
        return type;
      }

      public TypeInfoExtractorResult BuildReferenceType(TypeInfoExtractorResult type)
      {
        return type;
      }

      /// <summary>
      /// Class tokens are resolved through GetTypeInfoFullName. A nested TypeSpec token recurses
      /// into another decode, and only the namespace and name are kept.
      /// </summary>
      public TypeInfoExtractorResult BuildClassType(MetadataToken typeDefOrRefOrSpecToken)
      {
        MetadataTypeReference nameAndNamespace = GetTypeInfoFullName(myAccess, typeDefOrRefOrSpecToken);
        return new TypeInfoExtractorResult(nameAndNamespace.NamespaceName, nameAndNamespace.TypeName);
      }

      /// <summary>
      /// Generic parameters have no type name of their own.
      /// </summary>
      public TypeInfoExtractorResult BuildTypeGenericArgument(uint index)
      {
        return new TypeInfoExtractorResult();
      }

      /// <summary>
      /// Generic arguments are discarded. For example, an instantiation of List`1 with int yields
      /// the name of List`1 itself.
      /// </summary>
      public TypeInfoExtractorResult BuildGenericInst(TypeInfoExtractorResult type, TypeInfoExtractorResult[] args)
      {
        return type;
      }

      public TypeInfoExtractorResult BuildMethodGenericArgument(uint index)
      {
        return new TypeInfoExtractorResult();
      }

      public TypeInfoExtractorResult BuildFunctionPointer(TypeInfoExtractorResult fnsig)
      {
        return new TypeInfoExtractorResult();
      }

      /// <summary>
      /// Arrays of any rank reduce to their element type's name.
      /// </summary>
      public TypeInfoExtractorResult BuildArrayType(TypeInfoExtractorResult elementType, uint rank, uint[] sizes, int[] lBounds)
      {
        return elementType;
      }

      public TypeInfoExtractorResult BuildArrayType(TypeInfoExtractorResult elementType)
      {
        return elementType;
      }

      /// <summary>
      /// Required and optional modifiers, and the pinned constraint below, leave the type name
      /// unchanged.
      /// </summary>
      public TypeInfoExtractorResult AddRequiredModifier(TypeInfoExtractorResult type, TypeInfoExtractorResult modifier)
      {
        return type;
      }

      public TypeInfoExtractorResult AddOptionalModifier(TypeInfoExtractorResult type, TypeInfoExtractorResult modifier)
      {
        return type;
      }

      public TypeInfoExtractorResult AddPinnedConstraint(TypeInfoExtractorResult type)
      {
        return type;
      }

      /// <summary>
      /// Signatures the decoder cannot interpret yield empty names.
      /// </summary>
      public TypeInfoExtractorResult BuildUndecodedType()
      {
        return new TypeInfoExtractorResult();
      }
      #endregion
    }

    /// <summary>
    /// Returns full type name of type specified by token, in namespace / type name representation (Namespace.TypeName)
    /// </summary>
    public static MetadataTypeReference GetTypeInfoFullName(this IMetadataAccess metadataAccess, MetadataToken type)
    {
      // A nil token returns Nil without touching the metadata tables.
      if (type.IsNil)
        return MetadataTypeReference.Nil;
      try
      {
        if (type.IsTypeRef)
        {
          var props = metadataAccess.GetTypeRefProperties(type);
          var ns = props.NamespaceName;
          var name = props.TypeName;
          var resScope = props.ResolutionScope;
          // A TypeRef scoped to another type is nested. For example, a ref named Inner scoped to
          // Outer yields Outer+Inner, with Outer's namespace and assembly; the ref's own namespace
          // value is not used.
          if (!resScope.IsNil && (resScope.IsTypeDef || resScope.IsTypeRef || resScope.IsTypeSpec))
          {
            var containingType = metadataAccess.GetTypeInfoFullName(resScope);
            return
              new MetadataTypeReference(containingType.AssemblyName, containingType.NamespaceName,
                containingType.TypeName + "+" + name);
          }

          if (!resScope.IsNil && resScope.IsAssemblyRef)
          {
            // If the referenced assembly is not found among the referenced assembly names, the
            // assembly name stays null while namespace and name are still returned.
            AssemblyNameInfo assemblyName = null;
            AssemblyReference assemblyReference;
            if (
              metadataAccess.GetAssemblyInfo().GetReferencedAssembliesNames().TryGetValue(resScope,
                out assemblyReference))
              assemblyName = assemblyReference.AssemblyName;
            return new MetadataTypeReference(assemblyName, ns, name);
          }
          // Any remaining scope, including a nil scope, is attributed to this assembly.
          return new MetadataTypeReference(metadataAccess.GetAssemblyInfo().GetAssemblyName(), ns, name);
        }

        if (type.IsTypeDef)
        {
          var props = metadataAccess.GetTypeDefProperties(type);
          var ns = props.NamespaceName;
          var name = props.TypeName;
          // Nested TypeDefs are resolved the same way as nested TypeRefs: recurse on the enclosing
          // type and join the names with '+'.
          var enclosingType = metadataAccess.GetEnclosingType(type);
          if (!enclosingType.IsNil)
          {
            var containingType = metadataAccess.GetTypeInfoFullName(enclosingType);
            return new MetadataTypeReference(containingType.AssemblyName, containingType.NamespaceName,
              containingType.TypeName + "+" + name);
          }
          return new MetadataTypeReference(metadataAccess.GetAssemblyInfo().GetAssemblyName(), ns, name);
        }

        if (type.IsTypeSpec)
        {
          var spec = metadataAccess.GetTypeSpecBlob(type);
          // The whole spec blob is decoded from offset 0. Its names can be null when the spec
          // reduces to a generic parameter or a function pointer.
          var result = TypeBlobDecoder.DecodeType(spec.CreateReader(0),
            new TypeInfoExtractorTypeBuilder(metadataAccess));
          // The assembly name is always this assembly's, whatever assembly the decoded class
          // belongs to.
          return new MetadataTypeReference(metadataAccess.GetAssemblyInfo().GetAssemblyName(), result.NamespaceName, result.TypeName);
        }
      }
      catch (IndexOutOfRangeException)
      {
        // An IndexOutOfRangeException thrown anywhere in the lookup yields Nil instead of
        // propagating.
        return MetadataTypeReference.Nil;
      }
      // Token kinds other than TypeRef, TypeDef and TypeSpec reach this point. The Nil return
      // covers the case where the assertion does not stop execution.
      Assertion.Fail("Invalid type token: {0}", type);
      return MetadataTypeReference.Nil;
    }

    [CanBeNull]
    public static IMetadataAssembly GetCorlib([NotNull] this IMetadataAssembly assembly)
    {
      // The null check sits outside the try, so a null argument still throws rather than returning
      // null.
      if (assembly == null)
        throw new ArgumentNullException("assembly");
      try
      {
        // Corlib is found as the assembly that owns the loader's well-known void type. Any
        // exception during that lookup returns null.
        return assembly.Internals.Loader.GetWellKnownType(ElementType.ELEMENT_TYPE_VOID).Assembly;
      }
      catch (Exception)
      {
        return null;
      }
    }

    #endregion
  }
}
