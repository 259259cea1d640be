/*
 * Finds the methods of one assembly whose IL bodies use a given method, field or type, working
 * directly on the assembly file mapped into an unmanaged block. Each query first gathers the
 * metadata tokens that can stand for the target, then scans the raw file bytes for those token
 * values and maps every hit to the method body it falls in. It then decodes only those candidate
 * bodies with the image body reader and checks their operands, locals and catch clauses for a real
 * reference. The mapped block and body reader are released together when Dispose terminates the
 * lifetime, so queries must not run after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.DataStructures;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Metadata.Utils.PE;
using JetBrains.Util;
using JetBrains.Util.DataStructures;

namespace JetBrains.Metadata.Reader.Impl
{
  /// <summary>
  /// Cheap byte-level filtering narrows candidates, then exact IL inspection confirms them; the
  /// method body offset table is built lazily and cached on first query.
  /// </summary>
  internal class MethodBodyUsagesFinder : IMethodBodyUsagesFinder, IDisposable
  {
    [NotNull] private readonly IMetadataAssembly myAssembly;
    [NotNull] private readonly ImageBodyReader myBodyReader;
    [NotNull] private readonly PEFile myPeFile;
    /// <summary>
    /// Maps file positions of method bodies to their MethodDef tokens; null until GetMethodsOffsets
    /// first runs.
    /// </summary>
    private ChunkHashMap<int, MetadataToken> myMethodsOffsets;
    [NotNull] private readonly UnmanagedBlock myUnmanagedBlock;
    [NotNull] private readonly LifetimeDefinition myLifetimeDefinition;

    public MethodBodyUsagesFinder([NotNull] IMetadataAssembly assembly)
    {
      if ((object) assembly == null) throw new ArgumentNullException("assembly");
      myAssembly = assembly;
      var lifetimeName = "MethodBodyUsagesFinder:" + assembly.Location;
      // Everything added to this lifetime is disposed when Dispose terminates it; the
      // ensure-terminated wrapper ties it to the file location for diagnostics.
      myLifetimeDefinition = Lifetimes.Define(EternalLifetime.Instance, lifetimeName, null, null).EnsureEverTerminated_FreeThreaded(lifetimeName);
      myUnmanagedBlock = UnmanagedBlock.CreateFromFile(assembly.Location);
      myLifetimeDefinition.Lifetime.AddDispose(myUnmanagedBlock);
      var blob = new UnmanagedBlob(myUnmanagedBlock);
      // The PE parser is used only to convert method RVAs into positions within the same mapped
      // block that IndexOf scans.
      myPeFile = new PEFile(blob.CreateReader());

      myBodyReader = new ImageBodyReader(assembly, new BinaryBlobStream(blob));
      myLifetimeDefinition.Lifetime.AddDispose(myBodyReader);
    }
  
    [NotNull]
    public ImmutableArray<IMetadataMethod> FindUsagesOf([NotNull] IMetadataMethod method)
    {
      // Tokens that may present the method seed the byte scan; the candidate tokens are resolved
      // to methods, and unresolvable ones are dropped by SelectNotNull before the IL check.
      return GetMethodsPossiblyContains(myAssembly.Internals.EntityPresentations.GetMethodPresentations(method))
        .SelectNotNull(x => myAssembly.Internals.GetMethodFromToken(x).Method)
        .Where(x => IsMethodReferencesMethod(x, method))
        .ToImmutableArray();
    }

    [NotNull]
    public ImmutableArray<IMetadataMethod> FindUsagesOf([NotNull] IMetadataField field)
    {
      var possibleMethods = GetMethodsPossiblyContains(myAssembly.Internals.EntityPresentations.GetFieldPresentations(field));
      return possibleMethods
        .SelectNotNull(x => myAssembly.Internals.GetMethodFromToken(x).Method)
        .Where(x => IsMethodReferencesField(x, field))
        .ToImmutableArray();
    }

    [NotNull]
    public ImmutableArray<IMetadataMethod> FindUsagesOf([NotNull] IMetadataTypeInfo typeInfo)
    {
      // Collects every token whose appearance in a method body may mean the type is used: static
      // fields, static methods and constructors, the type's own tokens, and type specs, method
      // specs and local signatures that mention it.
      var result = new JetHashSet<MetadataToken>();
      
      var fields = typeInfo.GetFields().Where(f => f.IsStatic);
      foreach (var field in fields)
        result.UnionWith(myAssembly.Internals.EntityPresentations.GetFieldPresentations(field));

      var staticMethods = typeInfo.GetMethods().Where(IsStaticOrConstructor);
      foreach (var method in staticMethods)
        result.UnionWith(myAssembly.Internals.EntityPresentations.GetMethodPresentations(method));

      var typePresentations = new JetHashSet<MetadataToken>(myAssembly.Internals.EntityPresentations.GetTypePresentations(typeInfo));
      result.UnionWith(typePresentations);
      // The searcher sees only the type's own presentation tokens, not the members added to
      // result, so signature blobs match only when they name the type itself.
      var searcher = new TypeInfoFinderTypeAndMethodBuilder(typePresentations);
      // search in type specs
      var typeSpecs = myAssembly.MetadataAccess.GetTypeSpecs();
      foreach (var typeSpec in typeSpecs)
      {
        var blob = myAssembly.MetadataAccess.GetTypeSpecBlob(typeSpec);
        if (TypeBlobDecoder.DecodeType(blob.CreateReader(), searcher))
        {
          result.Add(typeSpec);
          // A type spec that mentions the type also makes the member refs FindMemberRefs returns
          // for it worth scanning for.
          result.UnionWith(myAssembly.MetadataAccess.FindMemberRefs(typeSpec));
        }
      }
      
      var methodSpecs = myAssembly.MetadataAccess.GetMethodSpecs();
      foreach (var methodSpec in methodSpecs)
      {
        var props = myAssembly.MetadataAccess.GetMethodSpecProperties(methodSpec);
        var reader = props.Instantiation.CreateReader();
        var compat = reader.ReadByte();

        // 0x0a is the ECMA-335 GENERICINST prolog of a method instantiation blob; any other prolog
        // is skipped without decoding.
        if (compat != 0x0a) continue;

        // Arguments are decoded in order from the same reader, so the loop stops at the first
        // matching argument and adds the spec once.
        var gargc = reader.ReadCompressedInteger();
        for (var i = 0; i < gargc; i++)
        {
          if (TypeBlobDecoder.DecodeType(reader, searcher))
          {
            result.Add(methodSpec);
            break;
          }
        }
      }

      var standaloneSigs = myAssembly.MetadataAccess.GetStandaloneSigs();
      foreach (var sig in standaloneSigs)
      {
        var blob = myAssembly.MetadataAccess.GetStandaloneSignatureBlob(sig);
        if (blob == null)
          continue;

        var reader = blob.CreateReader();
        var callingConvention = reader.ReadByte();
        // 0x07 is the ECMA-335 LOCAL_SIG prolog; other standalone signatures (such as method
        // signatures) are skipped.
        if (callingConvention != 0x07)
          continue;
        var countVariables = (int) reader.ReadCompressedInteger();
        for (var i = 0; i < countVariables; i++)
        {
          if (TypeBlobDecoder.DecodeType(reader, searcher))
          {
            result.Add(sig);
            break;
          }
        }
      }
      // The gathered tokens go through the same byte scan and body check as the method and field
      // queries.
      return GetMethodsPossiblyContains(result)
        .SelectNotNull(x => myAssembly.Internals.GetMethodFromToken(x).Method)
        .Where(x => IsMethodReferencesType(x, typeInfo))
        .ToImmutableArray();
    }

    public void Dispose()
    {
      myLifetimeDefinition.Terminate();
    }

    /// <summary>
    /// Returns, without duplicates, each MethodDef whose body might contain one of the tokens, by
    /// finding every 4-byte occurrence of a token value in the file and attributing it to the
    /// closest method body starting before it.
    /// </summary>
    private IEnumerable<MetadataToken> GetMethodsPossiblyContains(IEnumerable<MetadataToken> tokens)
    {
      var methodsOffsets = GetMethodsOffsets();
      // Sorting the body start positions allows binary search from a hit position to its owning
      // body.
      var offsets = methodsOffsets.Keys.ToArray();
      Array.Sort(offsets);
      var result = new JetHashSet<MetadataToken>();
      foreach (var token in tokens)
      {
        var searchStartIndex = 0;
        // IndexOf returns -1 when no further occurrence exists, which ends the scan for this
        // token.
        while (searchStartIndex >= 0)
        {
          searchStartIndex = IndexOf(myUnmanagedBlock, token.Value, searchStartIndex);
          if (searchStartIndex >= 0)
          {
            var location = Array.BinarySearch(offsets, searchStartIndex);
            // A non-negative result means the hit sits exactly at a body start and is not
            // attributed to any method.
            if (location < 0)
            {
              // The complement of a negative result is the insertion index, so minus one gives the
              // greatest start below the hit; with starts [100, 200, 300], a hit at 250 gives ~2,
              // then 2 - 1 = 1, owner 200; a hit at 50 gives -1 and is ignored.
              location = ~location - 1;
              if (location >= 0 && location < offsets.Length)
                result.Add(methodsOffsets[offsets[location]]);
            }
            // The next search resumes just past the four matched bytes.
            searchStartIndex += 4;
          }
        }
      }
      return result.ToArray();
    }

    /// <summary>
    /// Treats two methods as equal only within the same module (same MVID): equal non-nil tokens
    /// decide at once, otherwise declaring type full name, name and signature must all match; two
    /// nulls count as equal.
    /// </summary>
    private static bool IsMethodsEqual(IMetadataMethod method1, IMetadataMethod method2)
    {
      if ((object) method1 == null || (object) method2 == null)
        return (object) method1 == null && (object) method2 == null;

      if ((object) method1.Assembly == null || (object) method2.Assembly == null)
        return false;
      
      if (method1.Assembly.MetadataAccess.Mvid != method2.Assembly.MetadataAccess.Mvid)
        return false;

      if (!method1.Token.IsNil && method1.Token == method2.Token)
        return true;

      if ((object) method1.DeclaringType == null || (object) method2.DeclaringType == null)
        return false;
      if (method1.DeclaringType.FullyQualifiedName != method2.DeclaringType.FullyQualifiedName)
        return false;

      if (method1.Name != method2.Name)
        return false;

      return method1.Signature.Equals(method2.Signature);
    }

    /// <summary>
    /// Same rule as IsMethodsEqual for fields, comparing declaring type full name and name when
    /// tokens differ or are nil.
    /// </summary>
    private static bool IsFieldsEqual(IMetadataField field1, IMetadataField field2)
    {
      if ((object) field1 == null || (object) field2 == null)
        return (object) field1 == null && (object) field2 == null;

      if ((object) field1.Assembly == null || (object) field2.Assembly == null)
        return false;
      
      if (field1.Assembly.MetadataAccess.Mvid != field2.Assembly.MetadataAccess.Mvid)
        return false;

      if (!field1.Token.IsNil && field1.Token == field2.Token)
        return true;

      if (field1.DeclaringType.FullyQualifiedName != field2.DeclaringType.FullyQualifiedName)
        return false;

      return field1.Name == field2.Name;
    }

    /// <summary>
    /// Exact check on a candidate: true if any instruction operand is the method itself, or a
    /// method specification or instantiation whose underlying method equals it.
    /// </summary>
    private bool IsMethodReferencesMethod(IMetadataMethod method, IMetadataMethod searchFor)
    {
      var body = myBodyReader.GetMethodBody(method);
      // A method whose body cannot be read is treated as not referencing the target.
      if (body == null)
        return false;

      foreach (var instruction in body.Instructions)
      {
        if (instruction.Operand is IMetadataMethod && IsMethodsEqual((IMetadataMethod) instruction.Operand, searchFor))
          return true;
        if (instruction.Operand is MethodSpecification && IsMethodsEqual(((MethodSpecification)instruction.Operand).Method, searchFor))
          return true;
        
        if (instruction.Operand is MethodInstantiation)
        {
          var specification = (MethodInstantiation) instruction.Operand;
          if (IsMethodsEqual(specification.MethodSpecification.Method, searchFor))
            return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Exact check for type usage: local variable types, catch clause types and instruction
    /// operands are searched, including generic arguments nested inside them.
    /// </summary>
    private bool IsMethodReferencesType(IMetadataMethod method, IMetadataTypeInfo searchFor)
    {
      var body = myBodyReader.GetMethodBody(method);
      if (body == null)
        return false;
      
      foreach (var localVariable in body.LocalVariables)
        if (TypeHasTypeInfo(localVariable.Type, searchFor))
          return true;

      foreach (var handler in body.ExceptionHandlers)
      {
        if (handler.CatchType != null)
        {
          if (TypeHasTypeInfo(handler.CatchType, searchFor))
            return true;
        }
      }
      
      foreach (var instruction in body.Instructions)
      {
        if (instruction.Operand is IMetadataType && TypeHasTypeInfo((IMetadataType) instruction.Operand, searchFor))
          return true;
        if (instruction.Operand is IMetadataTypeInfo && searchFor.Equals(instruction.Operand))
          return true;
        if (instruction.Operand is MethodInstantiation)
        {
          var methodInstantiation = (MethodInstantiation) instruction.Operand;
          var methodSpecification = methodInstantiation.MethodSpecification.Method;
          // Owner types of calls are only considered for static methods and constructors, or when
          // the instantiation has its own generic arguments.
          if (IsStaticOrConstructor(methodSpecification) || methodInstantiation.GenericArguments.Length > 0)
          {
            if (IsMethodInstantiationReferencesType(methodInstantiation, searchFor))
              return true;
          }
        }
        if (instruction.Operand is MethodSpecification)
        {
          var methodSpecification = (MethodSpecification) instruction.Operand;
          var method2 = methodSpecification.Method;
          if (IsStaticOrConstructor(method2) && IsMethodSpecificationReferencesType(methodSpecification, searchFor))
            return true;
        }

        // Any field access whose declaring type equals the searched type counts as a use of the
        // type.
        if (instruction.Operand is IMetadataField && searchFor.Equals(((IMetadataField)instruction.Operand).DeclaringType))
          return true;
        if (instruction.Operand is FieldSpecification && searchFor.Equals(((FieldSpecification)instruction.Operand).Field.DeclaringType))
          return true;
      }
      return false;
    }

    private static bool IsStaticOrConstructor(IMetadataMethod method)
    {
      return method.IsStatic || method.Name.Equals(".ctor", StringComparison.Ordinal);
    }

    private static bool IsMethodInstantiationReferencesType(MethodInstantiation methodInstantiation, IMetadataTypeInfo searchFor)
    {
      foreach (var type in methodInstantiation.GenericArguments)
        if (TypeHasTypeInfo(type, searchFor))
          return true;
      return IsMethodSpecificationReferencesType(methodInstantiation.MethodSpecification, searchFor);
    }

    private static bool IsMethodSpecificationReferencesType(MethodSpecification methodSpecification, IMetadataTypeInfo searchFor)
    {
      return TypeHasTypeInfo(methodSpecification.OwnerType, searchFor);
    }

    /// <summary>
    /// Compares a uint read at every byte position from startOffset, unaligned and in native byte
    /// order, until four bytes before the end; returns the first matching position or -1, also when
    /// the block is shorter than four bytes.
    /// </summary>
    private static unsafe int IndexOf(UnmanagedBlock array, uint value, int startOffset)
    {
      var length = array.Length;
      if (length < 4)
        return -1;
      var arrayPtr = (byte*)array.Pointer;
      for (var i = startOffset; i <= length - 4; i++)
        if (*((uint*)(arrayPtr + i)) == value)
          return i;
      return -1;
    }

    private bool IsMethodReferencesField([NotNull] IMetadataMethod method, [NotNull] IMetadataField searchFor)
    {
      var body = myBodyReader.GetMethodBody(method);
      if (body == null)
        return false;

      foreach (var instruction in body.Instructions)
      {
        if (instruction.Operand is IMetadataField && IsFieldsEqual((IMetadataField) instruction.Operand, searchFor))
          return true;
        if (instruction.Operand is FieldSpecification && IsFieldsEqual(((FieldSpecification) instruction.Operand).Field, searchFor))
          return true;
      }
      return false;
    }

    /// <summary>
    /// Built once and cached; each later query reuses the same map.
    /// </summary>
    [NotNull]
    private ChunkHashMap<int, MetadataToken> GetMethodsOffsets()
    {
      if (myMethodsOffsets == null)
      {
        var rvaMap = myAssembly.MetadataAccess.GetMethodRvaMap();
        var result = new ChunkHashMap<int, MetadataToken>(rvaMap.Count);
        for (var i = 0; i < rvaMap.Count; i++)
        {
          // The RVA map is indexed from zero while MethodDef rows start at one, so entry i becomes
          // row i + 1; an RVA of zero means the method has no body and is left out.
          if (rvaMap[i] > 0)
          {
            var offset = myPeFile.RvaToVa(rvaMap[i]);
            result[offset] = new MetadataToken(MetadataTableId.MethodDef, i + 1);
          }
        }
        myMethodsOffsets = result;
      }
      return myMethodsOffsets;
    }
    
    /// <summary>
    /// Walks the type's structure with a fresh visitor and reports whether the searched type was
    /// met anywhere in it.
    /// </summary>
    private static bool TypeHasTypeInfo(IMetadataType type, IMetadataTypeInfo searchFor)
    {
      var visitor = new TypeInfoFinderVisitor(searchFor);
      type.Accept(visitor);
      return visitor.Found;
    }

    /// <summary>
    /// Decodes raw signature blobs into a single bool meaning "mentions one of the searched
    /// tokens": class tokens are looked up in the set, primitives and generic parameters yield
    /// false, and every composite form ORs the results of its parts.
    /// </summary>
    private class TypeInfoFinderTypeAndMethodBuilder : ITypeBuilder<bool, bool>, IMethodSignatureBuilder<bool, bool>
    {
      private readonly JetHashSet<MetadataToken> mySearchFor;

      public TypeInfoFinderTypeAndMethodBuilder([NotNull] JetHashSet<MetadataToken> searchFor)
      {
        if ((object)searchFor == null) throw new ArgumentNullException("searchFor");
        mySearchFor = searchFor;
      }

      public ITypeBuilder<bool, bool> GetTypeBuilder(uint methodGenericArgumentsCount)
      {
        return this;
      }

      /// <summary>
      /// A method signature (as in a function pointer) matches if its return type or any fixed or
      /// vararg parameter matches.
      /// </summary>
      public bool BuildMethodSignature(bool isVararg, bool hasThis, uint genericArgumentsCount, bool returnType, bool[] parameterTypes, bool[] varargParameterTypes)
      {
        if (returnType)
          return true;
        foreach (var type in parameterTypes)
          if (type)
            return true;
        foreach (var type in varargParameterTypes)
          if (type)
            return true;
        return false;
      }

      public IMethodSignatureBuilder<bool, bool> MethodSignatureBuilder
      {
        get
        {
          return this;
        }
      }

      public bool BuildWellKnownType(ElementType type)
      {
        return false;
      }

      public bool BuildPointerType(bool type)
      {
        return type;
      }

      public bool BuildReferenceType(bool type)
      {
        return type;
      }

      public bool BuildClassType(MetadataToken typeDefOrRefOrSpecToken)
      {
        return mySearchFor.Contains(typeDefOrRefOrSpecToken);
      }

      public bool BuildTypeGenericArgument(uint index)
      {
        return false;
      }

      public bool BuildGenericInst(bool type, bool[] args)
      {
        if (type)
          return true;
        foreach(var arg in args)
          if (arg)
            return true;
        return false;
      }

      public bool BuildMethodGenericArgument(uint index)
      {
        return false;
      }

      public bool BuildFunctionPointer(bool fnsig)
      {
        return fnsig;
      }

      public bool BuildArrayType(bool elementType, uint rank, uint[] sizes, int[] lBounds)
      {
        return elementType;
      }

      public bool BuildArrayType(bool elementType)
      {
        return elementType;
      }

      public bool AddRequiredModifier(bool type, bool modifier)
      {
        return type || modifier;
      }

      public bool AddOptionalModifier(bool type, bool modifier)
      {
        return type || modifier;
      }

      public bool AddPinnedConstraint(bool type)
      {
        return type;
      }

      public bool BuildUndecodedType()
      {
        return false;
      }
    }
    
    /// <summary>
    /// Visits a type and every type nested in it (array elements, generic arguments, pointer and
    /// byref targets, function pointer return and parameter types), setting myFound once a class
    /// type equals the searched type; it does not stop early.
    /// </summary>
    private class TypeInfoFinderVisitor : IMetadataTypeVisitor
    {
      [NotNull] private readonly IMetadataTypeInfo mySearchFor;
      private bool myFound;

      public TypeInfoFinderVisitor(IMetadataTypeInfo searchFor)
      {
        mySearchFor = searchFor;
      }

      public bool Found { get { return myFound; } }

      public void VisitUnknownType(IMetadataType unknownType)
      {
        // do nothing
      }

      public void VisitArrayType(IMetadataArrayType arrayType)
      {
        SearchInModifiers(arrayType);
        arrayType.ElementType.Accept(this);
      }

      public void VisitClassType(IMetadataClassType classType)
      {
        SearchInModifiers(classType);
        if (classType.Type.Equals(mySearchFor))
          myFound = true;
        foreach (var type in classType.Arguments)
          type.Accept(this);
      }

      public void VisitPointerType(IMetadataPointerType pointerType)
      {
        SearchInModifiers(pointerType);
        pointerType.Type.Accept(this);
      }

      public void VisitReferenceType(IMetadataReferenceType referenceType)
      {
        SearchInModifiers(referenceType);
        referenceType.Type.Accept(this);
      }

      /// <summary>
      /// Generic parameters have no nested types, so only their modifiers are examined.
      /// </summary>
      public void VisitGenericArgumentReferenceType(IMetadataGenericArgumentReferenceType genericArgumentReferenceType)
      {
        SearchInModifiers(genericArgumentReferenceType);
      }

      public void VisitFunctionPointer(IMetadataFunctionPointerType functionPointerType)
      {
        SearchInModifiers(functionPointerType);
        var methodSignature = functionPointerType.MethodSignature;
        if (methodSignature.ReturnType != null)
          methodSignature.ReturnType.Accept(this);
        foreach (var type in methodSignature.ParameterTypes)
          type.Accept(this);
      }

      private void SearchInModifiers(IMetadataType type)
      {
        foreach (var modifier in type.TypeModifiers)
        {
          if (MetadataTypeComparer.Instance.Equals(modifier.Type, type))
            myFound = true;
        }
      }
    }
  }
}
