/*
 * Turns a type-name string into a type model defined by the subclass. Parse runs Parser and walks
 * the resulting ParsedName tree, and subclasses supply the factory methods that build unresolved,
 * named, pointer, array and reference types. CreateQualifiedType peels array, pointer and
 * reference layers from the outside in, building the inner type first and then wrapping it.
 * CreatePlainType builds a named type and recursively builds its generic arguments. The assembly
 * qualification read from the outermost node is passed down to the named type at the core. Any
 * exception thrown while parsing or building makes Parse return an unresolved type for the whole
 * input.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Metadata.Utils.TypeName
{
  public abstract class AbstractTypeNameParser<TType> where TType : class
  {
    private readonly TypeNameParserArrayRanksOrder myArrayRanksOrder;

    protected AbstractTypeNameParser([NotNull] string typeName)
      : this(typeName, TypeNameParserArrayRanksOrder.CSHARP)
    {
    }

    protected AbstractTypeNameParser([NotNull] string typeName, TypeNameParserArrayRanksOrder arrayRanksOrder)
    {
      // Whitespace-only text passes this check; it ends in an exception inside Parse, which then
      // returns an unresolved type.
      if (string.IsNullOrEmpty(typeName))
        throw new ArgumentNullException("typeName");

      TypeName = typeName;
      myArrayRanksOrder = arrayRanksOrder;
    }

    [NotNull]
    protected string TypeName { get; private set; }

    [NotNull]
    public TType Parse()
    {
      try
      {
        var parser = new Parser(TypeName);
        return CreateTypeFromParsedName(parser.TypeName);
      }
      catch (Exception)
      {
        // Catches every exception, including ones from the subclass factories, so one bad generic
        // argument turns the whole name into a single unresolved type covering the full input.
        return CreateUnresolvedType(TypeName, TextRange.FromLength(TypeName.Length));       
      }
    }

    [NotNull]
    protected abstract TType CreateUnresolvedType([NotNull] string typeName,
      TextRange typeNameRange);

    [NotNull]
    protected abstract TType CreateTypeByNameAndAssembly(string typeName, TextRange typeNameRange,
      string assemblyName, TextRange assemblyNameRange, TextRange assemblyFullNameRange, [NotNull] TType[] genericArguments);

    [NotNull]
    protected abstract TType CreatePointerType(TType elementType);

    [NotNull]
    protected abstract TType CreateArrayType(TType elementType, uint rank, uint[] sizes, int[] lBounds);

    [NotNull]
    protected abstract TType CreateArrayType(TType elementType);

    [NotNull]
    protected abstract TType CreateReferenceType(TType elementType);

    [NotNull]
    private TType CreatePlainType(Parser.ParsedName parsed, string assemblyName, TextRange assemblyNameRange,
      TextRange assemblyFullNameRange)
    {
      // A plain node's own assembly full name, when it has one, replaces the name passed down; the
      // ranges passed down are kept unchanged.
      if (!string.IsNullOrEmpty(parsed.AssemblyFullName))
      {
        assemblyName = parsed.AssemblyFullName;
      }

      // Each argument is built through CreateTypeFromParsedName, so it uses only its own assembly
      // qualification, never the enclosing type's.
      var genericArguments = new List<TType>();
      foreach (var generic in parsed.GenericArgs)
      {
        genericArguments.Add(CreateTypeFromParsedName(generic));
      }

      return CreateTypeByNameAndAssembly(parsed.Name, parsed.NameRange,
        assemblyName, assemblyNameRange, assemblyFullNameRange, genericArguments.ToArray());

    }

    [NotNull]
    private TType CreateQualifiedType(Parser.ParsedName parsed, string assemblyName,
      TextRange assemblyNameRange, TextRange assemblyFullNameRange)
    {
      if (parsed.IsArray || parsed.IsVector)
      {
        // For "int[][,]" the parser makes the last suffix outermost, so this loop collects (2,
        // false) then (1, true) and leaves parsed at "int".
        var qualifiers = new List<Pair<uint, bool>>();
        while (parsed.IsArray || parsed.IsVector)
        {
          qualifiers.Add(Pair.Of(parsed.Rank, parsed.IsVector));
          parsed = parsed.ElementType;
        }

        // MSIL order (the last suffix is the outermost array) reverses the collected ranks before
        // wrapping, CSHARP order keeps them, so "int[][,]" ends up with a different outer array kind
        // in each mode.
        if (myArrayRanksOrder == TypeNameParserArrayRanksOrder.MSIL)
        {
          qualifiers.Reverse();
        }

        // Recurses on the innermost element, which may itself be a pointer or reference, as in
        // "int*[]".
        var qualifiedType = CreateQualifiedType(parsed, assemblyName, assemblyNameRange, assemblyFullNameRange);
        foreach (var qualifier in qualifiers)
        {
          // A vector uses the one-argument overload. The "[*]" and "[,]" forms use the rank
          // overload with no sizes or lower bounds, so "[*]" becomes a rank-1 array distinct from
          // a vector.
          qualifiedType = qualifier.Second
                            ? CreateArrayType(qualifiedType)
                            : CreateArrayType(qualifiedType, qualifier.First,
                              EmptyArray<uint>.Instance, EmptyArray<int>.Instance);
        }

        return qualifiedType;
      }

      if (parsed.IsPointer)
        return CreatePointerType(CreateQualifiedType(parsed.ElementType, assemblyName, assemblyNameRange, assemblyFullNameRange));

      if (parsed.IsReference)
        return CreateReferenceType(CreateQualifiedType(parsed.ElementType, assemblyName, assemblyNameRange, assemblyFullNameRange));

      return CreatePlainType(parsed, assemblyName, assemblyNameRange, assemblyFullNameRange);

    }

    [NotNull]
    private TType CreateTypeFromParsedName(Parser.ParsedName parsed)
    {
      return CreateQualifiedType(parsed,
        parsed.AssemblyFullName, parsed.AssemblyNameRange, parsed.AssemblyFullNameRange);
    }    
  }
}
