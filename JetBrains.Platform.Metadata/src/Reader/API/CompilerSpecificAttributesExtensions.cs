/*
 * Builds attribute objects from metadata flags and tables rather than from stored custom attribute
 * records: MarshalAs, In, Out, Optional, SpecialName, FieldOffset, NonSerialized, Serializable,
 * ComImport, StructLayout, DllImport, MethodImpl and an assembly version attribute.
 * GetCompilerSpecificAttributes is the public entry point. It picks one private builder according
 * to the entity's runtime kind, and each builder collects its results in a LocalList and returns
 * them as an array. Attributes with arguments get their argument types from the assembly's corlib
 * through MetadataAttributeValue.MakeScalar. When the assembly or corlib is missing, those
 * attributes are skipped or the builder returns early. Entity kinds that no builder handles get
 * the shared empty array.
 */
namespace JetBrains.Metadata.Reader.API
{
  using System;
  using System.Linq;
  using Annotations;
  using Impl;
  using Metadata.Access;
  using Utils;
  using Util;

  public static class CompilerSpecificAttributesExtensions
  {
    /// <summary>
    /// Parses the marshal spec blob and converts it into a MarshalAs attribute. Any exception from
    /// parsing or conversion is caught, so a malformed blob gives null, just like a missing blob or
    /// assembly. Callers treat null as no attribute.
    /// </summary>
    [CanBeNull]
    static ICompilerSpecificAttribute CreateMarshalAsAttribute(
      [CanBeNull] IBlob blob, [CanBeNull] IMetadataAssembly context)
    {
      if (blob == null || context == null) return null;

      try
      {
        var spec = MarshalSpecParser.Parse(blob);
        return MarshalSpecConverter.CreateMarshalAsAttribute(spec, context);
      }
      catch (Exception)
      {
        return null;
      }
    }

    /// <summary>
    /// Gets compile-specific attributes declared on specified entity.
    /// </summary>
    /// <param name="entity">
    /// The entity to process.
    /// </param>
    /// <returns>
    /// Desired set of compiler-generated attributes, or empty array if 
    /// no attributes are known.
    /// </returns>
    public static ICompilerSpecificAttribute[] GetCompilerSpecificAttributes(
      [NotNull] this IMetadataEntity entity)
    {
      // The checks run in this order and the first match wins. That order decides which builder
      // handles an entity that implements more than one of these interfaces.
      if (entity == null) throw new ArgumentNullException("entity");

      var assemblyEntity = entity as IMetadataAssembly;
      if (assemblyEntity != null) return GetAssemblyAttributes(assemblyEntity);

      var typeInfoEntity = entity as IMetadataTypeInfo;
      if (typeInfoEntity != null) return typeInfoEntity.GetTypeInfoAttributes();

      var methodEntity = entity as IMetadataMethod;
      if (methodEntity != null) return methodEntity.GetMethodAttributes();

      var fieldEntity = entity as IMetadataField;
      if (fieldEntity != null) return fieldEntity.GetFieldAttributes();

      var parameterEntity = entity as IMetadataParameter;
      if (parameterEntity != null) return parameterEntity.GetParameterAttributes();

      var returnValue = entity as IMetadataReturnValue;
      if (returnValue != null) return GetReturnValueAttributes(returnValue);

      return EmptyArray<ICompilerSpecificAttribute>.Instance;
    }

    /// <summary>
    /// Gets compile-specific attributes declared on specified assembly.
    /// </summary>
    /// <param name="assembly">
    /// The assembly to process.
    /// </param>
    /// <returns>
    /// Desired set of compiler-generated attributes, or empty array if 
    /// no attributes are known.
    /// </returns>
    static ICompilerSpecificAttribute[] GetAssemblyAttributes(
      [NotNull] IMetadataAssembly assembly)
    {
      if (assembly == null) throw new ArgumentNullException("assembly");

      LocalList<ICompilerSpecificAttribute> attributes = new LocalList<ICompilerSpecificAttribute>();

      // The version argument is typed as System.String from corlib, so without corlib the result
      // is empty.
      var corlib = assembly.GetCorlib();
      if (corlib == null)
        return attributes.ToArray();

      var assemblyName = assembly.AssemblyName;
      if (assemblyName != null)
      {
        var version = assemblyName.Version;
        attributes.Add(new CompilerSpecificAttribute(
                          "System.Reflection.AssemblyVersionAttribute",
                          new MetadataAttributeValue[]
                            {
                              MetadataAttributeValue.MakeScalar(
                                corlib,
                                "System.String",
                                string.Format(
                                  "{0}.{1}.{2}.{3}",
                                  version.Major,
                                  version.Minor,
                                  version.Build,
                                  version.Revision))
                            }));
      }

      return attributes.ToArray();
    }

    /// <summary>
    /// Gets compile-specific attributes declared on specified return value.
    /// </summary>
    /// <param name="returnValue">
    /// The return value to process.
    /// </param>
    /// <returns>
    /// Desired set of compiler-generated attributes, or empty array if 
    /// no attributes are known.
    /// </returns>
    static ICompilerSpecificAttribute[] GetReturnValueAttributes(
      [NotNull] IMetadataReturnValue returnValue)
    {
      if (returnValue == null) throw new ArgumentNullException("returnValue");

      // A return value can only get MarshalAs here. The result is the shared empty array or a
      // one-element array.
      var marshalAsAttribute = CreateMarshalAsAttribute(returnValue.MarshalSpec, returnValue.Assembly);
      if (marshalAsAttribute == null)
        return EmptyArray<ICompilerSpecificAttribute>.Instance;
      else
        return new[] { marshalAsAttribute };
    }

    /// <summary>
    /// Gets compile-specific attributes declared on specified parameter.
    /// </summary>
    /// <param name="parameter">
    /// The parameter to process.
    /// </param>
    /// <returns>
    /// Desired set of compiler-generated attributes, or empty array if 
    /// no attributes are known.
    /// </returns>
    static ICompilerSpecificAttribute[] GetParameterAttributes(
      [NotNull] this IMetadataParameter parameter)
    {
      if (parameter == null) throw new ArgumentNullException("parameter");

      LocalList<ICompilerSpecificAttribute> attributes = new LocalList<ICompilerSpecificAttribute>();

      var marshalAsAttribute = CreateMarshalAsAttribute(parameter.MarshalSpec, parameter.Assembly);
      if (marshalAsAttribute != null)
        attributes.Add(marshalAsAttribute);

      // The parameter is treated as by-ref when its type is a reference type wrapper. This decides
      // whether Out is reported below.
      bool isByRef = parameter.Type is IMetadataReferenceType;

      if (parameter.IsIn)
        attributes.Add(new CompilerSpecificAttribute("System.Runtime.InteropServices.InAttribute", null));
      if (parameter.IsOut)
      {
        // A by-ref parameter flagged only as out gets no OutAttribute, while a by-ref parameter
        // flagged both In and Out gets both attributes. A non-by-ref out parameter always gets
        // OutAttribute.
        if (!isByRef || parameter.IsIn)
          attributes.Add(new CompilerSpecificAttribute("System.Runtime.InteropServices.OutAttribute", null));
      }
      // An optional parameter that has a default value gets no OptionalAttribute from this method.
      if (parameter.IsOptional && !parameter.HasDefaultValue)
        attributes.Add(new CompilerSpecificAttribute("System.Runtime.InteropServices.OptionalAttribute", null));

      return attributes.ToArray();
    }

    /// <summary>
    /// Gets compile-specific attributes declared on specified field.
    /// </summary>
    /// <param name="field">
    /// The field to process.
    /// </param>
    /// <returns>
    /// Desired set of compiler-generated attributes, or empty array if 
    /// no attributes are known.
    /// </returns>
    static ICompilerSpecificAttribute[] GetFieldAttributes(
      [NotNull] this IMetadataField field)
    {
      // Without an assembly, a field gets nothing at all, not even SpecialName or NonSerialized.
      var assembly = field.Assembly;
      if (assembly == null)
        return EmptyArray<ICompilerSpecificAttribute>.Instance;

      LocalList<ICompilerSpecificAttribute> attributes = new LocalList<ICompilerSpecificAttribute>();

      var marshalAsAttribute = CreateMarshalAsAttribute(field.MarshalSpec, assembly);
      if (marshalAsAttribute != null)
        attributes.Add(marshalAsAttribute);

      if (field.IsSpecialName)
        attributes.Add(new CompilerSpecificAttribute("System.Runtime.CompilerServices.SpecialNameAttribute", null));

      // Negative offsets produce no attribute, while zero does. For example, Offset 8 gives
      // FieldOffset with the Int32 argument 8. The attribute is also skipped when corlib is
      // missing.
      if (field.Offset >= 0)
      {
        var corlib = assembly.GetCorlib();
        if (corlib != null)
        {
          attributes.Add(new CompilerSpecificAttribute(
                        "System.Runtime.InteropServices.FieldOffsetAttribute",
                        new MetadataAttributeValue[]
                            {
                              MetadataAttributeValue.MakeScalar(
                                corlib,
                                "System.Int32",
                                field.Offset)
                            }));
        }
      }

      if (field.NotSerialized)
        attributes.Add(new CompilerSpecificAttribute("System.NonSerializedAttribute", null));
      return attributes.ToArray();
    }

    /// <summary>
    /// Produces SpecialName, DllImport and MethodImpl attributes for a method from its impl flags,
    /// code type, P/Invoke data and special-name flag.
    /// </summary>
    static ICompilerSpecificAttribute[] GetMethodAttributes(
      [NotNull] this IMetadataMethod method)
    {
      // Clears the code-type bits, so implFlags holds only the remaining option bits. The code
      // type is read separately through CodeType.
      var implFlags = method.MethodImplFlags & ~(CorMethodImpl.CodeTypeMask);
      // Fast path: an IL method with no option bits, no P/Invoke data and no special name gets the
      // shared empty array without allocating a list.
      if (implFlags == 0 &&
          (CorMethodImpl) method.CodeType == CorMethodImpl.IL &&
          method.PInvokeInfo == null &&
          !method.IsSpecialName)
      {
        return EmptyArray<ICompilerSpecificAttribute>.Instance;
      }

      LocalList<ICompilerSpecificAttribute> attributes = new LocalList<ICompilerSpecificAttribute>();

      if (method.IsSpecialName)
        attributes.Add(new CompilerSpecificAttribute("System.Runtime.CompilerServices.SpecialNameAttribute", null));

      // SpecialName is added before the assembly and corlib checks, so it is still returned when
      // either one is missing.
      var assembly = method.Assembly;
      if (assembly == null)
        return attributes.ToArray();

      var corlib = assembly.GetCorlib();
      if (corlib == null)
        return attributes.ToArray();

      if (method.PInvokeInfo != null)
      {
         attributes.Add(new CompilerSpecificAttribute(
                          "System.Runtime.InteropServices.DllImportAttribute",
                          new[] { MetadataAttributeValue.MakeScalar(corlib, "System.String", method.PInvokeInfo.ModuleName) },
                          MakeDllImportNamedArguments(corlib, method).ToArray()));
        // PreserveSig is cleared once DllImport is added, because DllImport reports it as its own
        // named argument. For example, a P/Invoke method whose only option bit is PreserveSig ends
        // up with implFlags 0 and, if it is IL, gets no MethodImpl.
        implFlags &= ~CorMethodImpl.PreserveSig;
      }

      // MethodImpl is needed only for a non-IL code type or for option bits that remain after the
      // PreserveSig step above.
      if ((CorMethodImpl) method.CodeType != CorMethodImpl.IL || implFlags != 0)
      {
        var methodImplAttributeType = corlib.GetTypeInfoFromQualifiedName(
          "System.Runtime.CompilerServices.MethodImplAttribute");
        // If corlib has no resolvable MethodImplAttribute type, no MethodImpl attribute is
        // produced at all.
        if (methodImplAttributeType.IsResolved)
        {
          var namedArguments = new System.Collections.Generic.List<Pair<string, MetadataAttributeValue>>();
          // MethodCodeType is added only when the attribute type declares a field or property with
          // that name and the MethodCodeType enum resolves in corlib.
          if ((CorMethodImpl) method.CodeType != CorMethodImpl.IL && methodImplAttributeType.HasNamedParameter("MethodCodeType"))
          {
            var methodCodeTypeType = corlib.GetTypeInfoFromQualifiedName(
              "System.Runtime.CompilerServices.MethodCodeType");
            if (methodCodeTypeType.IsResolved)
            {
              namedArguments.Add(
                Pair.Of(
                  "MethodCodeType",
                  MetadataAttributeValue.MakeScalar(
                    corlib,
                    "System.Runtime.CompilerServices.MethodCodeType",
                    (int)method.CodeType)));
            }
          }
          // The positional MethodImplOptions argument is omitted when no option bits remain. For
          // example, a non-IL method with no options gets MethodImpl carrying only the
          // MethodCodeType named argument, when that argument is available.
          attributes.Add(new CompilerSpecificAttribute(
                           "System.Runtime.CompilerServices.MethodImplAttribute",
                           implFlags == 0 ? null : new[] { MetadataAttributeValue.MakeScalar(
                                corlib,
                                "System.Runtime.CompilerServices.MethodImplOptions",
                                (int)implFlags) },
                           namedArguments.ToArray()));
        }
      }

      return attributes.ToArray();
    }

    /// <summary>
    /// Checks fields first and then properties, by exact name. It returns true if either contains
    /// the name.
    /// </summary>
    static bool HasNamedParameter(this IMetadataTypeInfo customAttributeType, string parameterName)
    {
      return customAttributeType.GetFields().Any(x => x.Name == parameterName) ||
             customAttributeType.GetProperties().Any(x => x.Name == parameterName);
    }

    /// <summary>
    /// Gives the layout that needs no StructLayout attribute: Auto for enums and non-value types,
    /// Sequential for other value types. The result is compared against the actual layout in
    /// GetTypeInfoAttributes.
    /// </summary>
    static ClassLayoutType GetDefaultLayoutType(IMetadataTypeInfo typeInfo)
    {
      if (typeInfo.IsEnum())
        return ClassLayoutType.Auto;
      if (!typeInfo.IsValueType())
        return ClassLayoutType.Auto;
      return ClassLayoutType.Sequential;
    }

    static ICompilerSpecificAttribute[] GetTypeInfoAttributes(
      [NotNull] this IMetadataTypeInfo typeInfo)
    {
      LocalList<ICompilerSpecificAttribute> attributes = new LocalList<ICompilerSpecificAttribute>();

      if (typeInfo.IsSerializable)
        attributes.Add(new CompilerSpecificAttribute("System.SerializableAttribute", null));

      if (typeInfo.IsSpecialName)
        attributes.Add(new CompilerSpecificAttribute("System.Runtime.CompilerServices.SpecialNameAttribute", null));

      if (typeInfo.IsImported)
        attributes.Add(new CompilerSpecificAttribute("System.Runtime.InteropServices.ComImportAttribute", null));

      // StructLayout is emitted when the layout differs from the default, when the packing or
      // class size is positive, or when the string format is not Ansi. For example, a struct with
      // Explicit layout and nothing else set gets StructLayout(Explicit) with no named arguments.
      if (typeInfo.Layout != GetDefaultLayoutType(typeInfo) ||
          typeInfo.PackingSize > 0 ||
          typeInfo.ClassSize > 0 ||
          typeInfo.InteropStringFormat != PInvokeInfo.CharSetSpec.Ansi)
      {
        var assembly = typeInfo.Assembly;
        // This early return keeps the Serializable, SpecialName and ComImport attributes that were
        // already collected.
        if (assembly == null)
          return attributes.ToArray();

        var corlib = assembly.GetCorlib();
        if (corlib == null)
          return attributes.ToArray();

        attributes.Add(new CompilerSpecificAttribute(
                          "System.Runtime.InteropServices.StructLayoutAttribute",
                          new MetadataAttributeValue[]
                            {
                              MetadataAttributeValue.MakeScalar(
                                corlib,
                                "System.Runtime.InteropServices.LayoutKind",
                                (int)typeInfo.Layout.ToLayoutKind())
                            },
                          MakeStructLayoutAttributeNamedArguments(corlib, typeInfo).ToArray()));
      }


      return attributes.ToArray();
    }

    /// <summary>
    /// Yields named arguments only for the values that differ from their defaults. The conditions
    /// match those in the StructLayout trigger above. Evaluation is lazy and is forced by the
    /// ToArray call at the call site.
    /// </summary>
    static System.Collections.Generic.IEnumerable<Pair<string, MetadataAttributeValue>> MakeStructLayoutAttributeNamedArguments(
      IMetadataAssembly corlib, IMetadataTypeInfo typeInfo)
    {
      if (typeInfo.ClassSize > 0)
        yield return Pair.Of(
          "Size",
          MetadataAttributeValue.MakeScalar(corlib, "System.Int32", typeInfo.ClassSize));

      if (typeInfo.PackingSize > 0)
        yield return Pair.Of(
          "Pack",
          MetadataAttributeValue.MakeScalar(corlib, "System.Int32", typeInfo.PackingSize));

      if (typeInfo.InteropStringFormat != PInvokeInfo.CharSetSpec.Ansi)
        yield return Pair.Of(
          "CharSet",
          MetadataAttributeValue.MakeScalar(
            corlib,
            "System.Runtime.InteropServices.CharSet",
            (int)typeInfo.InteropStringFormat.ToCharSet()));
    }

    /// <summary>
    /// Yields DllImport named arguments only for values that differ from the defaults. For example,
    /// a method whose import name equals its own name, with CharSet not specified, Winapi
    /// convention, no flags and a preserved signature, gets no named arguments.
    /// </summary>
    static System.Collections.Generic.IEnumerable<Pair<string, MetadataAttributeValue>> MakeDllImportNamedArguments(
      IMetadataAssembly corlib, IMetadataMethod method)
    {
      var pInvokeInfo = method.PInvokeInfo;
      if (pInvokeInfo != null)
      {
        // EntryPoint is reported only when the imported name differs from the managed method name.
        if (pInvokeInfo.ImportName != method.Name)
          yield return Pair.Of("EntryPoint",
                               MetadataAttributeValue.MakeScalar(corlib, "System.String", pInvokeInfo.ImportName));
        if (pInvokeInfo.CharSet != PInvokeInfo.CharSetSpec.NotSpecified)
          yield return Pair.Of("CharSet",
                               MetadataAttributeValue.MakeScalar(
                                 corlib,
                                 "System.Runtime.InteropServices.CharSet",
                                 (int)pInvokeInfo.CharSet.ToCharSet()));
        if (pInvokeInfo.CallConv != PInvokeInfo.CallConvSpec.Winapi)
          yield return Pair.Of(
            "CallingConvention",
            MetadataAttributeValue.MakeScalar(
              corlib,
              "System.Runtime.InteropServices.CallingConvention",
              (int)pInvokeInfo.CallConv.ToCallingConvention()));
        if (pInvokeInfo.SupportsLastError)
          yield return Pair.Of("SetLastError", MetadataAttributeValue.MakeScalar(corlib, "System.Boolean", true));
        if (pInvokeInfo.ThrowOnUnmappable == PInvokeInfo.ThrowOnUnmappableFlag.Enabled)
          yield return Pair.Of(
            "ThrowOnUnmappableChar", MetadataAttributeValue.MakeScalar(corlib, "System.Boolean", true));
        if (pInvokeInfo.BestFit == PInvokeInfo.BestFitFlag.Disabled)
          yield return Pair.Of(
            "BestFitMapping", MetadataAttributeValue.MakeScalar(corlib, "System.Boolean", false));
        // This argument stands in for the PreserveSig bit that GetMethodAttributes clears from
        // implFlags.
        if (!method.IsPreserveSig)
          yield return Pair.Of("PreserveSig", MetadataAttributeValue.MakeScalar(corlib, "System.Boolean", false));
      }
    }
  }
}
