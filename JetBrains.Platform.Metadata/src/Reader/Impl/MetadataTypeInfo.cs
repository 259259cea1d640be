/*
 * Presents one TypeDef row of an assembly as an IMetadataTypeInfo, reading it through the
 * assembly's IMetadataAccess. The constructor loads the row's TypeDefProperties, and the flag and
 * visibility properties are mask tests on their TypeDefFlags. The base type, declaring type,
 * interfaces, generic parameters, layout, members, nested types and security are fetched on first
 * access and kept in fields, so later reads reuse them. Names of nested types are built by walking
 * DeclaringType upward and joining the parts with "+".
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.Metadata.Reader.Impl
{
  public class MetadataTypeInfo : MetadataEntity, IMetadataTypeInfo
  {
    /// <summary>
    /// Stays null both before the first read of Base and when the type has no class-type base. In
    /// the second case GetBase runs again on every access.
    /// </summary>
    private IMetadataClassType myBase;
    private IMetadataGenericArgument[] myArguments;
    private ClassLayout myClassLayout;
    private IMetadataTypeInfo myDeclaringType;
    private string myFullName = string.Empty;
    private IMetadataEvent[] myEvents;
    private IMetadataField[] myFields;
    private IMetadataClassType[] myInterfaces;
    private IMetadataMethod[] myMethods;
    private IMetadataTypeInfo[] myNestedTypes;
    private TypeDefProperties myProperties;
    private IMetadataProperty[] myTypeProperties;
    private IMetadataSecurityRow[] mySecurity;
    private string[] mySecurityAttributesTypeName;

    /// <summary>
    /// This constructor is a bit unusual as it also triggers reading the TypeDefProperties
    /// </summary>
    public MetadataTypeInfo(MetadataToken token, [NotNull] IMetadataAssembly assembly)
      : base(token, assembly)
    {
      if (assembly == null) throw new ArgumentNullException("assembly");
      myAssembly = assembly;
      myProperties = myAssembly.MetadataAccess.GetTypeDefProperties(myToken);
      // Defer base till typedeftable is fully cached, as this avoids recursion issues with the lookup cache
      myBase = null;
    }

    private ClassLayout ClassLayout
    {
      // A missing layout row is replaced by ClassLayout.Empty. This keeps the cached value
      // non-null, so the access layer is asked only once.
      get { return myClassLayout ?? (myClassLayout = myAssembly.MetadataAccess.GetClassLayout(myToken) ?? ClassLayout.Empty); }
    }
    private bool IsNested
    {
      // Treats the type as nested when its visibility bits hold any of the six nested values.
      // DeclaringType relies on this to decide whether to look up an enclosing type.
      get { return IsNestedAssembly || IsNestedFamily || IsNestedFamilyAndAssembly || IsNestedFamilyOrAssembly || IsNestedPrivate || IsNestedPublic; }
    }

    #region IMetadataTypeInfo Members
    public string FullyQualifiedName
    {
      get
      {
        // An empty string marks the name as not yet computed, so a computed name that is itself
        // empty is rebuilt on every read. Each nesting level adds "+" and that row's FullName, so
        // a type nested two deep gives A+B+C.
        if (myFullName.Length == 0)
        {
          IMetadataTypeInfo declaringType = DeclaringType;
          if (declaringType != null)
            myFullName = declaringType.FullyQualifiedName + "+" + myProperties.FullName;
          else
            myFullName = myProperties.FullName;
        }
        return myFullName;
      }
    }

    public string AssemblyQualifiedName
    {
      get
      {
        // Appends the assembly's full name after a comma, as in "Ns.Type, AssemblyFullName".
        // Without an assembly name only the qualified name is returned.
        if (DeclaringAssemblyName != null)
          return string.Format("{0}, {1}", FullyQualifiedName, DeclaringAssemblyName.FullName);
        return FullyQualifiedName;
      }
    }

    public string Name
    {
      get { return myProperties.TypeName; }
    }

    public string NamespaceName
    {
      get
      {
        // Recurses up the nesting chain, so a nested type reports the namespace of its outermost
        // declaring type.
        IMetadataTypeInfo declaringType = DeclaringType;
        if (declaringType != null)
          return declaringType.NamespaceName;
        return myProperties.NamespaceName;
      }
    }
    public string TypeName
    {
      get
      {
        // Builds the nesting path from short names only, for example "Outer+Inner", with no
        // namespace.
        IMetadataTypeInfo declaringType = DeclaringType;
        if (declaringType != null)
          return declaringType.TypeName + "+" + Name;
        return Name;
      }
    }

    public AssemblyNameInfo DeclaringAssemblyName
    {
      get { return myAssembly.AssemblyName; }
    }

    public IMetadataClassType Base
    {
      get
      {
        if (myBase == null)
          myBase = GetBase();
        return myBase;
      }
    }

    public IMetadataTypeInfo DeclaringType
    {
      get
      {
        // A type that is not nested never queries for an enclosing type and stays null, so this
        // test repeats cheaply on each read.
        if (myDeclaringType == null && IsNested)
          myDeclaringType = myAssembly.GetTypeInfoFromToken(myAssembly.MetadataAccess.GetEnclosingType(myToken));
        return myDeclaringType;
      }
    }
    public IMetadataClassType[] Interfaces
    {
      get
      {
        if (myInterfaces == null)
        {
          // Interface tokens are decoded in a context built from this type. Each result is cast to
          // IMetadataClassType, so a token that decodes to another kind of type throws
          // InvalidCastException.
          TypeDecodeContext ctx = TypeDecodeContext.CreateContextFromType(this);
          MetadataToken[] tokens = myAssembly.MetadataAccess.GetInterfaceImplementations(myToken);
          if (tokens.Length == 0)
            myInterfaces = EmptyArray<IMetadataClassType>.Instance;
          else
          {
            myInterfaces = new IMetadataClassType[tokens.Length];
            for (int i = 0; i < myInterfaces.Length; i++)
              myInterfaces[i] = (IMetadataClassType) myAssembly.Internals.GetTypeFromToken(tokens[i], ctx);
          }
        }
        return myInterfaces;
      }
    }

    public IMetadataGenericArgument[] GenericParameters
    {
      get
      {
        if (myArguments == null)
        {
          MetadataTokenRange range = myAssembly.MetadataAccess.GetGenericParameters(myToken);
          if (range.Length == 0)
            myArguments = EmptyArray<IMetadataGenericArgument>.Instance;
          else
          {
            myArguments = new IMetadataGenericArgument[range.Length];
            int i = 0;
            // Parameters are wrapped in range order, so index i matches the i-th generic parameter
            // row.
            foreach (MetadataToken arg in range)
              myArguments[i++] = new MetadataGenericArgument(arg, myAssembly);
          }
        }

        return myArguments;
      }
    }
    public bool IsAbstract
    {
      get { return (myProperties.TypeDefFlags & CorTypeAttr.tdAbstract) == CorTypeAttr.tdAbstract; }
    }
    public bool IsSealed
    {
      get { return (myProperties.TypeDefFlags & CorTypeAttr.tdSealed) == CorTypeAttr.tdSealed; }
    }
    public bool IsImported
    {
      get { return (myProperties.TypeDefFlags & CorTypeAttr.tdImport) == CorTypeAttr.tdImport; }
    }

    public ClassLayoutType Layout
    {
      // The masked layout bits are cast straight to ClassLayoutType, so that enum's values must
      // equal the masked flag values.
      get { return (ClassLayoutType)(myProperties.TypeDefFlags & CorTypeAttr.tdLayoutMask); }
    }

    public PInvokeInfo.CharSetSpec InteropStringFormat
    {
      get
      {
        var cs = myProperties.TypeDefFlags & CorTypeAttr.tdStringFormatMask;
        // The tdNotPublic case and the default both give Ansi, so any string-format value other
        // than Unicode or Auto maps to Ansi.
        switch (cs)
        {
          case CorTypeAttr.tdUnicodeClass:
            return PInvokeInfo.CharSetSpec.Unicode;
          case CorTypeAttr.tdAutoClass:
            return PInvokeInfo.CharSetSpec.Auto;
          case CorTypeAttr.tdNotPublic:
            return PInvokeInfo.CharSetSpec.Ansi;
          default:
            return PInvokeInfo.CharSetSpec.Ansi;
        }
      }
    }

    public bool IsClass
    {
      get { return (myProperties.TypeDefFlags & CorTypeAttr.tdClassSemanticsMask) == CorTypeAttr.tdClass; }
    }
    public bool IsInterface
    {
      get { return (myProperties.TypeDefFlags & CorTypeAttr.tdClassSemanticsMask) == CorTypeAttr.tdInterface; }
    }
    public bool IsSerializable
    {
      get { return (myProperties.TypeDefFlags & CorTypeAttr.tdSerializable) == CorTypeAttr.tdSerializable; }
    }
    public bool IsWindowsRuntime
    {
      get { return (myProperties.TypeDefFlags & CorTypeAttr.tdWindowsRuntime) == CorTypeAttr.tdWindowsRuntime; }
    }
    public bool IsPublic
    {
      get { return (myProperties.TypeDefFlags & CorTypeAttr.tdVisibilityMask) == CorTypeAttr.tdPublic; }
    }
    public bool IsNotPublic
    {
      get { return (myProperties.TypeDefFlags & CorTypeAttr.tdVisibilityMask) == CorTypeAttr.tdNotPublic; }
    }
    bool IMetadataTypeInfo.IsNested
    {
      // Unlike the private IsNested, this tests the nested mask instead of listing each nested
      // visibility value.
      get { return (myProperties.TypeDefFlags & CorTypeAttr.tdNestedMask) != CorTypeAttr.tdNotPublic; }
    }
    public bool IsNestedPublic
    {
      get { return (myProperties.TypeDefFlags & CorTypeAttr.tdVisibilityMask) == CorTypeAttr.tdNestedPublic; }
    }
    public bool IsNestedPrivate
    {
      get { return (myProperties.TypeDefFlags & CorTypeAttr.tdVisibilityMask) == CorTypeAttr.tdNestedPrivate; }
    }
    public bool IsNestedFamily
    {
      get { return (myProperties.TypeDefFlags & CorTypeAttr.tdVisibilityMask) == CorTypeAttr.tdNestedFamily; }
    }
    public bool IsNestedAssembly
    {
      get { return (myProperties.TypeDefFlags & CorTypeAttr.tdVisibilityMask) == CorTypeAttr.tdNestedAssembly; }
    }
    public bool IsNestedFamilyAndAssembly
    {
      get { return (myProperties.TypeDefFlags & CorTypeAttr.tdVisibilityMask) == CorTypeAttr.tdNestedFamANDAssem; }
    }
    public bool IsNestedFamilyOrAssembly
    {
      get { return (myProperties.TypeDefFlags & CorTypeAttr.tdVisibilityMask) == CorTypeAttr.tdNestedFamORAssem; }
    }

    public int PackingSize
    {
      // PackingSize and ClassSize both read the cached ClassLayout, so a type without a layout row
      // yields whatever ClassLayout.Empty holds.
      get { return ClassLayout.PackingSize; }
    }

    public int ClassSize
    {
      get { return ClassLayout.ClassSize; }
    }

    public bool IsSpecialName
    {
      get { return (myProperties.TypeDefFlags & CorTypeAttr.tdSpecialName) == CorTypeAttr.tdSpecialName; }
    }

    public IEnumerable<MemberInfo> GetMemberInfos()
    {
      IMetadataAccess access = myAssembly.MetadataAccess;
      // Not cached: each enumeration re-reads the tokens and names. It yields fields, then
      // methods, then events, then properties.
      foreach (var fieldToken in access.GetFields(myToken))
        yield return new MemberInfo(access.GetMemberName(fieldToken), fieldToken);
      foreach (var methodToken in access.GetMethods(myToken))
        yield return new MemberInfo(access.GetMemberName(methodToken), methodToken);
      foreach (var eventToken in access.GetEvents(myToken))
        yield return new MemberInfo(access.GetMemberName(eventToken), eventToken);
      foreach (var propertyToken in access.GetProperties(myToken))
        yield return new MemberInfo(access.GetMemberName(propertyToken), propertyToken);
    }

    public bool HasSecurity
    {
      get { return (myProperties.TypeDefFlags & CorTypeAttr.tdHasSecurity) == CorTypeAttr.tdHasSecurity; }
    }

    public IMetadataSecurityRow[] Security
    {
      get
      {
        // A null result from SecurityUtil is not remembered and is computed again on the next
        // read.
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

    public IMetadataMethod[] GetMethods()
    {
      if (myMethods == null)
      {
        MetadataTokenRange range = myAssembly.MetadataAccess.GetMethods(myToken);
        if (range.Length == 0)
          myMethods = EmptyArray<IMetadataMethod>.Instance;
        else
        {
          myMethods = new IMetadataMethod[range.Length];
          int i = 0;
          foreach (MetadataToken method in range)
            myMethods[i++] = new MetadataMethod(method, myAssembly);
        }
      }
      return myMethods;
    }

    // Type can define extensions methods, but doesn't have to
    public bool HasExtensionMethods()
    {
      // Scenario 1: Type has the attribute already
      if (HasCustomAttribute("System.Runtime.CompilerServices.ExtensionAttribute")) return true;

      // Scenario 2: Type is static (sealed and abstract)
      if (!IsSealed || !IsAbstract) return false;

      // We can avoid loading methods if we've already done so earlier
      if (myMethods != null)
      {
        // Reuses MetadataMethod objects that were already built; otherwise the raw-token scan
        // below avoids creating them.
        foreach (var method in myMethods)
          if (method.HasCustomAttribute("System.Runtime.CompilerServices.ExtensionAttribute"))
            return true;
      }
      else
      {
        // Scenario 3: Type has at least one method with ExtensionAttribute - should never happen
        // if C# compiler does its job, but still verify this
        IMetadataAccess ma = myAssembly.MetadataAccess;
        MetadataTokenRange methods = ma.GetMethods(myToken);
        foreach (MetadataToken method in methods)
        {
          MetadataTokenRange customAttributes = ma.GetCustomAttributes(method);
          foreach (var attrToken in customAttributes)
          {
            MetadataTypeReference typeName = ma.GetCustomAttributeTypeName(attrToken);
            // The short type name is compared first as a cheap filter before the full-name
            // comparison.
            if ("ExtensionAttribute".Equals(typeName.TypeName))
              if (typeName.FullName.EqualTo("System.Runtime.CompilerServices.ExtensionAttribute"))
                return true;
          }
        }
      }
      return false;
    }

    public IMetadataField[] GetFields()
    {
      if (myFields == null)
      {
        MetadataTokenRange range = myAssembly.MetadataAccess.GetFields(myToken);
        if (range.Length == 0)
          myFields = EmptyArray<IMetadataField>.Instance;
        else
        {
          // Offsets come from the layout's per-field table. A field with no entry, or a type with
          // no table, gets offset -1.
          IDictionary<MetadataToken, int> offsets = ClassLayout.FieldOffsets;
          myFields = new IMetadataField[range.Length];
          int i = 0;
          foreach (MetadataToken field in range)
          {
            int offset;
            if (offsets == null || !offsets.TryGetValue(field, out offset))
              offset = -1;
            myFields[i++] = new MetadataField(field, myAssembly, offset);
          }
        }
      }
      return myFields;
    }

    public IMetadataProperty[] GetProperties()
    {
      if (myTypeProperties == null)
      {
        MetadataTokenRange range = myAssembly.MetadataAccess.GetProperties(myToken);
        if (range.Length == 0)
          myTypeProperties = EmptyArray<IMetadataProperty>.Instance;
        else
        {
          myTypeProperties = new IMetadataProperty[range.Length];
          int i = 0;
          foreach (MetadataToken property in range)
            myTypeProperties[i++] = new MetadataProperty(property, myAssembly);
        }
      }
      return myTypeProperties;
    }

    public IMetadataEvent[] GetEvents()
    {
      if (myEvents == null)
      {
        MetadataTokenRange range = myAssembly.MetadataAccess.GetEvents(myToken);
        if (range.Length == 0)
          myEvents = EmptyArray<IMetadataEvent>.Instance;
        else
        {
          myEvents = new IMetadataEvent[range.Length];
          int i = 0;
          foreach (MetadataToken evt in range)
            myEvents[i++] = new MetadataEvent(evt, myAssembly);
        }
      }
      return myEvents;
    }

    public IMetadataTypeInfo[] GetNestedTypes()
    {
      if (myNestedTypes == null)
      {
        // The map's entry for this token is used directly with Count, so the entry must be a
        // non-null collection, possibly empty.
        ICollection<MetadataToken> nested = myAssembly.MetadataAccess.NestedTypeMap[myToken];
        LocalList<IMetadataTypeInfo> l = new LocalList<IMetadataTypeInfo>(nested.Count);
        foreach (MetadataToken tok in nested)
        {
          IMetadataTypeInfo typeInfo = myAssembly.GetTypeInfoFromToken(tok);
          // Tokens that do not resolve are dropped, so the cached array can be shorter than the
          // map entry.
          if (typeInfo is UnresolvedTypeInfo) continue;
          l.Add(typeInfo);
        }
        myNestedTypes = l.ToArray();
      }
      return myNestedTypes;
    }

    private IMetadataClassType GetBase()
    {
      // A nil base token returns null without logging anything.
      if (myProperties.BaseToken.IsNil)
        return null;
      // The base is decoded in this type's own context. A result that is not a class type is
      // logged and returned as null, which leaves Base to try again on later reads.
      IMetadataClassType type = myAssembly.Internals.GetTypeFromToken(myProperties.BaseToken, TypeDecodeContext.CreateContextFromType(this)) as IMetadataClassType;
      if (type == null)
        Logger.LogError("Base type is not class type in {0} of {1}", FullyQualifiedName, myAssembly.Location);
      return type;
    }

    public override string ToString()
    {
      // Uses FullyQualifiedName, so printing a nested type may resolve and cache its declaring
      // types.
      return "MetadataType(" + FullyQualifiedName + ")";
    }
    #endregion
  }
}
