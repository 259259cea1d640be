/*
 * Turns an assembly's metadata into an XML tree built inside one caller-supplied XmlDocument.
 * SerializeAssembly is the entry point: it writes assembly-level attributes, references, exported,
 * forwarded and defined types, attaches the root to the document, then asserts that the reader's
 * name-to-token map agrees with the type list. Each type goes through SerializeClassType, which
 * fans out to fields, methods, parameters, custom attributes and type references.
 * SerializeValueType recurses through arrays, pointers and by-ref types. Types, forwarded types,
 * interfaces, fields and methods are sorted before output for a deterministic order. Literal
 * values that cannot be written as XML text fall back to hex.
 */
namespace JetBrains.Metadata
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.Linq;
  using System.Reflection;
  using System.Text;
  using System.Xml;
  using JetBrains.Annotations;
  using JetBrains.Metadata.Access;
  using JetBrains.Metadata.Reader.API;
  using JetBrains.Metadata.Reader.Impl;
  using JetBrains.Metadata.Utils;
  using JetBrains.Util;

  /// <summary>
  ///   Class for dumping metadata to XML
  /// </summary>
  public class AssemblySerializer
  {
    /// <summary>
    /// Owner document for every node this class creates. Nodes are created through it so they can
    /// be appended into its tree without importing.
    /// </summary>
    private readonly XmlDocument myDocument;
    /// <summary>
    /// Assembly used by the parameterless SerializeAssembly overload. SerializeClassType also
    /// compares each type's assembly against it to decide whether to write a declaringAssembly
    /// attribute.
    /// </summary>
    private readonly IMetadataAssembly myAssembly;

    /// <summary>
    /// Stores both references as given and does no work; serialization starts only when
    /// SerializeAssembly or SerializeType is called.
    /// </summary>
    public AssemblySerializer([NotNull] XmlDocument document, [NotNull] IMetadataAssembly assembly)
    {
      myDocument = document;
      myAssembly = assembly;
    }

    [NotNull]
    public XmlDocument Document
    {
      get { return myDocument; }
    }

    /// <summary>
    /// Default implementation, returns true forall.
    /// </summary>
    protected virtual bool DefaultMetadataEntityFilter(IMetadataEntity entity)
    {
      return true;
    }

    /// <summary>
    /// Serializes the assembly passed to the constructor, using DefaultMetadataEntityFilter as the
    /// predicate.
    /// </summary>
    public XmlElement SerializeAssembly()
    {
      return SerializeAssembly(myAssembly, DefaultMetadataEntityFilter);
    }

    [NotNull]
    public XmlElement SerializeAssembly([NotNull] IMetadataAssembly assembly, [NotNull] Predicate<IMetadataEntity> filter)
    {
      // Custom attributes are attached first, so an <attributes> child, when present, comes before
      // the references and type lists.
      XmlElement root = myDocument.CreateElement("assembly");

      SerializeAndAttachCustomAttributes(root, assembly);

      // mvid uses the "B" format, a GUID in braces. Platform is the enum name of the target
      // platform.
      root.SetAttribute("token", assembly.Token.ToString());
      root.SetAttribute("fullName", AssemblyNameToString(assembly.AssemblyName));
      root.SetAttribute("mvid", assembly.MetadataAccess.Mvid.ToString("B"));
      root.SetAttribute("platform", assembly.MetadataAccess.TargetPlatform.ToString());

      // references
      root.AppendChild(SerializeAssemblyReferences(assembly.Internals.ReferencedAssemblies));

      // exported types
      root.AppendChild(SerializeTypes("exportedTypes", assembly.GetExportedTypes()));

      // forwarded types
      root.AppendChild(SerializeForwardedTypes(assembly.GetForwardedTypes()));

      // internal types
      root.AppendChild(SerializeTypes("types", assembly.GetTypes()));

      // XmlDocument accepts only one document element, so a second SerializeAssembly call on the
      // same document throws here after the whole tree has been built.
      myDocument.AppendChild(root);

      // The checks below run after the XML is complete. A failed Assertion reports the
      // inconsistency instead of changing the output.
      var metadataAssembly = assembly.Assembly;
      Assertion.AssertNotNull(metadataAssembly, "metadataAssembly != null");
      var map = metadataAssembly.MetadataAccess.TypeName2TokenMapping;
      // First direction: every type the assembly lists must appear in the name-to-token map under
      // its full name and map to its own token.
      foreach (var type in assembly.GetTypes())
      {
        Assertion.Assert(map.ContainsKey(type.FullyQualifiedName),
                         "No {0} in TypeName2TokenMapping",
                         type.FullyQualifiedName);
        Assertion.Assert(map[type.FullyQualifiedName] == type.Token, "Wrong token for type {0}", type.FullyQualifiedName);
      }

      // Second direction: every map entry must resolve by token back to a type with the same full
      // name. Together with the loop above, this makes the map and the type list agree both ways.
      foreach (var pair in map)
      {
        IMetadataTypeInfo type = assembly.GetTypeInfoFromToken(pair.Value);
        Assertion.Assert(type.FullyQualifiedName == pair.Key, "Invalid FQN for type: {0}:{1}", pair.Key, pair.Value);
      }
      return root;
    }

    /// <summary>
    /// Builds one container element named by the caller ("exportedTypes" or "types") with one child
    /// per type, sorted by full name. For example, B.X and A.Y come out as A.Y then B.X.
    /// </summary>
    private XmlElement SerializeTypes(string elementName, IEnumerable<IMetadataTypeInfo> types)
    {
      var list = myDocument.CreateElement(elementName);
      var orderedTypes = from x in types orderby x.FullyQualifiedName select x;
      foreach (IMetadataTypeInfo type in orderedTypes)
      {
        // skip __TransparentProxy type
        if (type.FullyQualifiedName == "System.Runtime.Remoting.Proxies.__TransparentProxy")
          continue;
        list.AppendChild(SerializeType(type));
      }
      return list;
    }

    /// <summary>
    /// Lists forwarded types sorted by full name. Each entry is only a name plus the target
    /// assembly string from AssemblyNameToString, not a full type description.
    /// </summary>
    private XmlElement SerializeForwardedTypes(IEnumerable<IMetadataForwardedTypeInfo> types)
    {
      var root = myDocument.CreateElement("forwardedTypes");
      var orderedTypes = from x in types orderby x.FullName select x;

      XmlElement element;
      foreach (IMetadataForwardedTypeInfo type in orderedTypes)
      {
        element = Document.CreateElement("type");
        element.SetAttribute("fullName", type.FullName);
        element.SetAttribute("forwardedTo", AssemblyNameToString(type.AssemblyName));
        root.AppendChild(element);
      }
      return root;
    }


    /// <summary>
    /// Writes references in the order the enumeration yields them, unsorted. Each carries its
    /// reference token and the formatted assembly name.
    /// </summary>
    private XmlNode SerializeAssemblyReferences(IEnumerable<AssemblyReference> references)
    {
      XmlNode root = Document.CreateElement("AssemblyReferences");
      XmlElement element;
      foreach (AssemblyReference assemblyReference in references)
      {
        element = Document.CreateElement("AssemblyReference");
        element.SetAttribute("token", assemblyReference.AssemblyReferenceToken.ToString());
        element.SetAttribute("ref", AssemblyNameToString(assemblyReference.AssemblyName));
        root.AppendChild(element);
      }
      return root;
    }

    /// <summary>
    /// Adds the processor architecture to the full name unless it is MSIL. For example, an Amd64
    /// assembly gets ", ProcessorArchitecture=Amd64" appended, while an MSIL one keeps the plain
    /// full name.
    /// </summary>
    private static string AssemblyNameToString(AssemblyNameInfo assemblyName)
    {
      var result = assemblyName.FullName;
      if (assemblyName.ProcessorArchitecture != ProcessorArchitecture.MSIL)
        result += ", ProcessorArchitecture=" + assemblyName.ProcessorArchitecture;
      return result;
    }

    [NotNull]
    public XmlElement SerializeType([NotNull] IMetadataTypeInfo type)
    {
      // Accepts classes, interfaces and types whose base is System.ValueType. Any other type
      // reaches Assertion.Fail and returns null.
      if (type.IsClass || type.IsInterface || type.Base != null && type.Base.Type.FullyQualifiedName == "System.ValueType")
        return SerializeClassType(type);

      Assertion.Fail("Unknown type type");
      return null;
    }

    /// <summary>
    ///   Serializes a valuetype, that is an instance of IMetadataType.
    /// </summary>
    public XmlElement SerializeValueType(IMetadataType type)
    {
      // A missing type still yields an element, <type>(null)</type>, so callers that append the
      // result always get a node.
      if (type == null)
      {
        XmlElement e = myDocument.CreateElement("type");
        e.InnerText = "(null)";
        return e;
      }

      // Named types are checked first. A class type whose info is a class, interface, struct, enum
      // or unresolved type becomes a <class> element holding only its assembly-qualified name, not
      // its members.
      var classType = type as IMetadataClassType;
      IMetadataTypeInfo typeInfo = classType != null ? classType.Type : null;
      if (typeInfo != null)
      {
        if (typeInfo.IsClass || typeInfo.IsInterface ||
            typeInfo.Base != null && (typeInfo.Base.Type.FullyQualifiedName == "System.ValueType" ||
              typeInfo.Base.Type.FullyQualifiedName == "System.Enum") ||
            typeInfo is UnresolvedTypeInfo)
        {
          XmlElement element = myDocument.CreateElement("class");
          XmlAttribute nameAttribute = myDocument.CreateAttribute("name");
          nameAttribute.Value = type.AssemblyQualifiedName;
          element.Attributes.Append(nameAttribute);
          // Unresolved types keep their name but are flagged, so the dump shows a reference the
          // reader could not resolve.
          if (typeInfo is UnresolvedTypeInfo)
          {
            element.SetAttribute("unresolved", "True");
          }
          return element;
        }
      }

      // Compound types recurse through their element or target type. For example, a pointer to an
      // int array becomes <pointer><array><class name="…Int32…"/></array></pointer>.
      if (type is IMetadataArrayType)
        return SerializeArrayType((IMetadataArrayType) type);

      if (type is IMetadataPointerType)
        return SerializePointerType((IMetadataPointerType) type);

      if (type is IMetadataReferenceType)
        return SerializeByRefType((IMetadataReferenceType) type);

      if (type is IMetadataGenericArgumentReferenceType)
        return SerializeGenericArgumentReferenceType((IMetadataGenericArgumentReferenceType) type);

      // Reached when no branch above matched. The message includes the runtime type and, if any,
      // the type info name; the method then returns null.
      Logger.Fail("Unknown type type: " + type.GetType().FullName + "(typeInfo " + (typeInfo == null ? "" : typeInfo.FullyQualifiedName) + ")");
      return null;
    }

    /// <summary>
    /// Wraps the element type's serialization. Rank and bounds are not written here.
    /// </summary>
    private XmlElement SerializeArrayType(IMetadataArrayType type)
    {
      XmlElement element = myDocument.CreateElement("array");
      element.AppendChild(SerializeValueType(type.ElementType));
      return element;
    }

    private XmlElement SerializePointerType(IMetadataPointerType type)
    {
      XmlElement element = myDocument.CreateElement("pointer");
      element.AppendChild(SerializeValueType(type.Type));
      return element;
    }

    private XmlElement SerializeByRefType(IMetadataReferenceType type)
    {
      XmlElement element = myDocument.CreateElement("byref");
      element.AppendChild(SerializeValueType(type.Type));
      return element;
    }

    /// <summary>
    /// Writes only the generic parameter's name, for example "T", not its position or owner.
    /// </summary>
    private XmlElement SerializeGenericArgumentReferenceType(IMetadataGenericArgumentReferenceType metadataGenericArgumentReferenceType)
    {
      XmlElement element = myDocument.CreateElement("genericparam");
      XmlAttribute name = myDocument.CreateAttribute("name");
      name.Value = metadataGenericArgumentReferenceType.Argument.Name;
      element.Attributes.Append(name);
      return element;
    }

    /// <summary>
    /// Produces the full description of one type: attributes, flags, layout, generic parameters,
    /// interfaces, fields, methods, properties, events and nested type names. Attributes are
    /// appended in a fixed sequence, so their order in the output is stable.
    /// </summary>
    private XmlElement SerializeClassType(IMetadataTypeInfo type)
    {
      XmlElement element = myDocument.CreateElement("class");

      // Called before any other child is added, so <attributes> is the first child of <class>.
      SerializeAndAttachCustomAttributes(element, type);

      XmlAttribute fullNameAttribute = myDocument.CreateAttribute("fullName");
      XmlAttribute kindAttribute = myDocument.CreateAttribute("kind");
      XmlAttribute baseAttribute = myDocument.CreateAttribute("base");
      XmlAttribute declaringTypeAttribute = myDocument.CreateAttribute("declaringType");
      XmlAttribute tokenAttribute = myDocument.CreateAttribute("token");
      XmlAttribute isPublicAttribute = myDocument.CreateAttribute("isPublic");
      XmlAttribute isNotPublicAttribute = myDocument.CreateAttribute("isNotPublic");
      XmlAttribute isNestedPublicAttribute = myDocument.CreateAttribute("isNestedPublic");
      XmlAttribute isNestedPrivateAttribute = myDocument.CreateAttribute("isNestedPrivate");
      XmlAttribute isNestedFamilyAttribute = myDocument.CreateAttribute("isNestedFamily");
      XmlAttribute isNestedAssemblyAttribute = myDocument.CreateAttribute("isNestedAssembly");
      XmlAttribute isNestedFamilyAndAssemblyAttribute = myDocument.CreateAttribute("isNestedFamilyAndAssembly");
      XmlAttribute isNestedFamilyOrAssemblyAttribute = myDocument.CreateAttribute("isNestedFamilyOrAssembly");
      XmlAttribute isSpecialNameAttribute = myDocument.CreateAttribute("isSpecialName");

      fullNameAttribute.Value = type.FullyQualifiedName;
      // Interface is checked before value type, so an interface is never labelled valueType. Any
      // type that is neither is written as "class".
      if (type.IsInterface)
        kindAttribute.Value = "interface";
      else if (type.Base != null && type.Base.Type.FullyQualifiedName == "System.ValueType")
        kindAttribute.Value = "valueType";
      else
        kindAttribute.Value = "class";
      // The string "none" stands for a missing base type or declaring type, so the attribute is
      // always present.
      baseAttribute.Value = type.Base == null ? "none" : type.Base.AssemblyQualifiedName;
      declaringTypeAttribute.Value = type.DeclaringType == null ? "none" : type.DeclaringType.FullyQualifiedName;
      // InvariantCulture keeps the flag text the same on every machine ("True"/"False").
      isPublicAttribute.Value = type.IsPublic.ToString(CultureInfo.InvariantCulture);
      isNotPublicAttribute.Value = type.IsNotPublic.ToString(CultureInfo.InvariantCulture);
      isNestedPublicAttribute.Value = type.IsNestedPublic.ToString(CultureInfo.InvariantCulture);
      isNestedPrivateAttribute.Value = type.IsNestedPrivate.ToString(CultureInfo.InvariantCulture);
      isNestedFamilyAttribute.Value = type.IsNestedFamily.ToString(CultureInfo.InvariantCulture);
      isNestedAssemblyAttribute.Value = type.IsNestedAssembly.ToString(CultureInfo.InvariantCulture);
      isNestedFamilyAndAssemblyAttribute.Value = type.IsNestedFamilyAndAssembly.ToString(CultureInfo.InvariantCulture);
      isNestedFamilyOrAssemblyAttribute.Value = type.IsNestedFamilyOrAssembly.ToString(CultureInfo.InvariantCulture);
      tokenAttribute.Value = type.Token.ToString();
      isSpecialNameAttribute.Value = type.IsSpecialName.ToString(CultureInfo.InvariantCulture);

      element.Attributes.Append(fullNameAttribute);
      element.Attributes.Append(kindAttribute);
      element.Attributes.Append(baseAttribute);
      element.Attributes.Append(declaringTypeAttribute);
      element.Attributes.Append(tokenAttribute);

      // declaringAssembly is written only for types from an assembly other than the serializer's
      // own, and "(null)" marks a missing declaring assembly name.
      if (!Equals(type.Assembly, myAssembly))
      {
        AssemblyNameInfo declaringAssemblyName = type.DeclaringAssemblyName;
        var declaringAssemblyAttribute = myDocument.CreateAttribute("declaringAssembly");
        declaringAssemblyAttribute.Value = declaringAssemblyName == null ? "(null)" : declaringAssemblyName.FullName;
        element.Attributes.Append(declaringAssemblyAttribute);
      }

      element.Attributes.Append(isPublicAttribute);
      element.Attributes.Append(isNotPublicAttribute);
      element.Attributes.Append(isNestedPublicAttribute);
      element.Attributes.Append(isNestedPrivateAttribute);
      element.Attributes.Append(isNestedFamilyAttribute);
      element.Attributes.Append(isNestedAssemblyAttribute);
      element.Attributes.Append(isNestedFamilyAndAssemblyAttribute);
      element.Attributes.Append(isNestedFamilyOrAssemblyAttribute);
      element.Attributes.Append(isSpecialNameAttribute);

      // Layout is written as its enum name. Class size and packing size use invariant formatting.
      element.SetAttribute("layout", type.Layout.ToString());
      element.SetAttribute("classSize", type.ClassSize.ToString(CultureInfo.InvariantCulture));
      element.SetAttribute("packingSize", type.PackingSize.ToString(CultureInfo.InvariantCulture));

      // Generic parameters keep declaration order. Each one gets its custom attributes, name and
      // attribute flags, plus a <constraints> list only when it has type constraints.
      if (type.GenericParameters.Length > 0)
      {
        XmlElement genericArgumentsElement = myDocument.CreateElement("genericArguments");
        foreach (IMetadataGenericArgument genericArgument in type.GenericParameters)
        {
          XmlElement genericArgumentElement = myDocument.CreateElement("genericArgument");

          SerializeAndAttachCustomAttributes(genericArgumentElement, genericArgument);

          XmlAttribute nameAttribute = myDocument.CreateAttribute("name");
          XmlAttribute attributesAttribute = myDocument.CreateAttribute("attributes");
          nameAttribute.Value = genericArgument.Name;
          attributesAttribute.Value = genericArgument.Attributes.ToString();

          genericArgumentElement.Attributes.Append(nameAttribute);
          genericArgumentElement.Attributes.Append(attributesAttribute);
          genericArgumentsElement.AppendChild(genericArgumentElement);

          if (genericArgument.TypeConstraints.Length > 0)
          {
            XmlElement constraintsElement = myDocument.CreateElement("constraints");
            foreach (IMetadataType type1 in genericArgument.TypeConstraints)
            {
              XmlElement constraintElement = myDocument.CreateElement("constraint");
              XmlAttribute nameAttribute2 = myDocument.CreateAttribute("name");
              // A constraint that could not be obtained is written as "no-type-found" instead of
              // failing.
              nameAttribute2.Value = type1 == null ? "no-type-found" : type1.AssemblyQualifiedName;
              constraintElement.Attributes.Append(nameAttribute2);
              constraintsElement.AppendChild(constraintElement);
            }
            genericArgumentElement.AppendChild(constraintsElement);
          }
        }
        element.AppendChild(genericArgumentsElement);
      }

      // interfaces
      {
        var interfaces = new List<IMetadataClassType>();
        // Walks from the type up its base chain, collecting interfaces each class lists directly,
        // so inherited interfaces appear too. The break below runs before the loop step, so
        // Base.Type is read only when Base is non-null. List.Contains removes duplicates declared
        // at several levels.
        for (var currentType = type; currentType != null; currentType = currentType.Base.Type)
        {
          foreach (var inter in currentType.Interfaces)
          {
            if (!interfaces.Contains(inter))
            {
              interfaces.Add(inter);
            }
          }
          if (currentType.Base == null)
            break;
        }

        // Deterministic order
        interfaces.Sort(new ClassTypeSorter());

        if (interfaces.Count > 0)
        {
          XmlElement interfacesElement = myDocument.CreateElement("interfaces");
          foreach (var metadataClassType in interfaces)
          {
            XmlElement interfaceElement = myDocument.CreateElement("interface");
            XmlAttribute nameAttribute = myDocument.CreateAttribute("name");
            nameAttribute.Value = metadataClassType.AssemblyQualifiedName;
            interfaceElement.Attributes.Append(nameAttribute);
            interfacesElement.AppendChild(interfaceElement);
          }
          element.AppendChild(interfacesElement);
        }
      }

      // fields
      {
        // Copied into a list so it can be sorted with FieldSorter without relying on the reader's
        // order.
        var fields = new List<IMetadataField>(type.GetFields());

        // Deterministic order
        fields.Sort(new FieldSorter());

        if (fields.Count > 0)
        {
          XmlElement fieldsElement = myDocument.CreateElement("fields");
          foreach (var field in fields)
          {
            var fieldElement = SerializeField(field);
            fieldsElement.AppendChild(fieldElement);
          }
          element.AppendChild(fieldsElement);
        }
      }

      // methods
      if (type.GetMethods().Length > 0)
      {
        XmlElement methodsElement = myDocument.CreateElement("methods");

        // Deterministic order
        var methods = new List<IMetadataMethod>(type.GetMethods());
        methods.Sort(new MethodSorter());

        foreach (var method in methods)
        {
          var methodElement = SerializeMethod(method);
          methodsElement.AppendChild(methodElement);
        }
        element.AppendChild(methodsElement);
      }

      // properties
      if (type.GetProperties().Length > 0)
      {
        XmlElement propertiesElement = myDocument.CreateElement("properties");
        foreach (IMetadataProperty property in type.GetProperties())
        {
          XmlElement pElement = myDocument.CreateElement("property");

          SerializeAndAttachCustomAttributes(pElement, property);

          XmlAttribute name = myDocument.CreateAttribute("name");
          name.Value = property.Name;
          pElement.Attributes.Append(name);

          if (property.OtherAccessors.Length > 0)
          {
            XmlElement accessorsElement = myDocument.CreateElement("accessors");
            foreach (IMetadataMethod method in property.OtherAccessors)
            {
              accessorsElement.AppendChild(SerializeMethod(method));
            }
            pElement.AppendChild(accessorsElement);
          }
          propertiesElement.AppendChild(pElement);
        }
        element.AppendChild(propertiesElement);
      }

      // events
      if (type.GetEvents().Length > 0)
      {
        XmlElement propertiesElement = myDocument.CreateElement("events");
        foreach (IMetadataEvent property in type.GetEvents())
        {
          XmlElement eventElement = myDocument.CreateElement("event");

          SerializeAndAttachCustomAttributes(eventElement, property);

          XmlAttribute name = myDocument.CreateAttribute("name");
          name.Value = property.Name;
          eventElement.Attributes.Append(name);

          if (property.Raiser != null)
          {
            XmlElement raise = myDocument.CreateElement("raise");
            raise.AppendChild(SerializeMethod(property.Raiser));
            eventElement.AppendChild(raise);
          }

          propertiesElement.AppendChild(eventElement);
        }
        element.AppendChild(propertiesElement);
      }

      // Nested types are listed only by full name. Their contents are not serialized here.
      if (type.GetNestedTypes().Length > 0)
      {
        // Types
        XmlElement nestedTypes = myDocument.CreateElement("types");
        foreach (IMetadataTypeInfo property in type.GetNestedTypes())
        {
          XmlElement nestedTypeEl = myDocument.CreateElement("type");
          XmlAttribute name = myDocument.CreateAttribute("name");
          name.Value = property.FullyQualifiedName;
          nestedTypeEl.Attributes.Append(name);

          nestedTypes.AppendChild(nestedTypeEl);
        }
        element.AppendChild(nestedTypes);
      }

      return element;
    }

    /// <summary>
    /// Each byte becomes two lowercase hex digits. For example, the bytes 0x41, 0x00 become "4100".
    /// </summary>
    private static string BufToHex(byte[] buf)
    {
      var result = new StringBuilder();

      foreach (byte b in buf)
      {
        result.Append(b.ToString("x2").ToLower());
      }
      return result.ToString();
    }

    /// <summary>
    /// Writes a field's custom attributes, a &lt;type&gt; child for its field type, its access and
    /// storage flags, offset, optional marshalling spec and, for a literal, its value.
    /// </summary>
    private XmlElement SerializeField(IMetadataField field)
    {
      XmlElement element = myDocument.CreateElement("field");

      SerializeAndAttachCustomAttributes(element, field);

      XmlAttribute nameAttribute = myDocument.CreateAttribute("name");
      XmlAttribute declaringTypeAttribute = myDocument.CreateAttribute("declaringType");
      XmlAttribute tokenAttribute = myDocument.CreateAttribute("token");
      XmlAttribute isAssemblyAttribute = myDocument.CreateAttribute("isAssembly");
      XmlAttribute isPrivateAttribute = myDocument.CreateAttribute("isPrivate");
      XmlAttribute isPublicAttribute = myDocument.CreateAttribute("isPublic");
      XmlAttribute isFamilyAttribute = myDocument.CreateAttribute("isFamily");
      XmlAttribute isFamilyAndAssemblyAttribute = myDocument.CreateAttribute("isFamilyAndAssembly");
      XmlAttribute isFamilyOrAssemblyAttribute = myDocument.CreateAttribute("isFamilyOrAssembly");
      XmlAttribute isSpecialNameAttribute = myDocument.CreateAttribute("isSpecialName");
      XmlAttribute isStaticAttribute = myDocument.CreateAttribute("isStatic");
      XmlAttribute isInitOnlyAttribute = myDocument.CreateAttribute("isInitOnly");
      XmlAttribute isLiteralAttribute = myDocument.CreateAttribute("isLiteral");

      var typeElement = myDocument.CreateElement("type");
      typeElement.AppendChild(SerializeValueType(field.Type));
      element.AppendChild(typeElement);

      nameAttribute.Value = field.Name;
      declaringTypeAttribute.Value = field.DeclaringType.FullyQualifiedName;
      isAssemblyAttribute.Value = field.IsAssembly.ToString(CultureInfo.InvariantCulture);
      isPrivateAttribute.Value = field.IsPrivate.ToString(CultureInfo.InvariantCulture);
      isPublicAttribute.Value = field.IsPublic.ToString(CultureInfo.InvariantCulture);
      isFamilyAttribute.Value = field.IsFamily.ToString(CultureInfo.InvariantCulture);
      isFamilyAndAssemblyAttribute.Value = field.IsFamilyAndAssembly.ToString(CultureInfo.InvariantCulture);
      isFamilyOrAssemblyAttribute.Value = field.IsFamilyOrAssembly.ToString(CultureInfo.InvariantCulture);
      isSpecialNameAttribute.Value = field.IsSpecialName.ToString(CultureInfo.InvariantCulture);
      isStaticAttribute.Value = field.IsStatic.ToString(CultureInfo.InvariantCulture);
      isInitOnlyAttribute.Value = field.IsInitOnly.ToString(CultureInfo.InvariantCulture);
      isLiteralAttribute.Value = field.IsLiteral.ToString(CultureInfo.InvariantCulture);

      // Offset is always written, using invariant formatting.
      element.SetAttribute("offset", field.Offset.ToString(CultureInfo.InvariantCulture));
      // The marshalling blob is parsed by MarshalSpecParser and written as that result's string
      // form.
      if (field.MarshalSpec != null)
        element.SetAttribute("marshalSpec", MarshalSpecParser.Parse(field.MarshalSpec).ToString());
      // Only literal fields with a non-null value get an <initialValue> child. A literal whose
      // value is null gets none.
      if (field.IsLiteral && field.GetLiteralValue() != null)
        element.AppendChild(SerializeValue("initialValue", field.GetLiteralValue()));

      // The token is set after the children are added. Attribute order on the element depends only
      // on the Append sequence below.
      tokenAttribute.Value = field.Token.ToString();

      element.Attributes.Append(nameAttribute);
      element.Attributes.Append(declaringTypeAttribute);
      element.Attributes.Append(tokenAttribute);
      element.Attributes.Append(isAssemblyAttribute);
      element.Attributes.Append(isPrivateAttribute);
      element.Attributes.Append(isPublicAttribute);
      element.Attributes.Append(isFamilyAttribute);
      element.Attributes.Append(isFamilyAndAssemblyAttribute);
      element.Attributes.Append(isFamilyOrAssemblyAttribute);
      element.Attributes.Append(isSpecialNameAttribute);
      element.Attributes.Append(isStaticAttribute);
      element.Attributes.Append(isInitOnlyAttribute);
      element.Attributes.Append(isLiteralAttribute);

      return element;
    }

    /// <summary>
    /// Writes the value's ToString text when an XmlWriter accepts it as text; otherwise writes the
    /// UTF-16 bytes in hex. A null value becomes "(null)". For example, "A" has the bytes 41 00, so
    /// its hex form would be "4100".
    /// </summary>
    private XmlElement SerializeValue(string elementName, object value)
    {
      var valueToSerialize = value == null ? "(null)" : value.ToString();
      var hex = BufToHex(Encoding.Unicode.GetBytes(valueToSerialize));

      var valueElement = myDocument.CreateElement(elementName);
      valueElement.InnerText = IsValidTextString(valueToSerialize) ? valueToSerialize : hex;
      return valueElement;
    }

    /// <summary>
    /// Tests a string by actually writing it with an XmlWriter. Any exception, for example from a
    /// character XML text cannot hold, makes the result false and sends the caller to the hex
    /// fallback.
    /// </summary>
    private static bool IsValidTextString(string str)
    {
      try
      {
        var stringBuilder = new StringBuilder();
        // ConformanceLevel.Auto allows writing bare text with no enclosing element.
        var xmlWriterSettings = new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Auto };
        using (var xmlWriter = XmlWriter.Create(stringBuilder, xmlWriterSettings))
        {
          Assertion.Assert(xmlWriter != null, "writer != null");
          xmlWriter.WriteString(str);
        }
        return true;
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// Each CreateAttributeWithValueFluent call returns the element it was called on, so the whole
    /// chain yields the &lt;pinvoke&gt; element.
    /// </summary>
    private XmlElement SerializePInvokeInfo(PInvokeInfo info)
    {
      return myDocument.CreateElement("pinvoke")
        .CreateAttributeWithValueFluent("module", info.ModuleName)
        .CreateAttributeWithValueFluent("importName", info.ImportName)
        .CreateAttributeWithValueFluent("charset", info.CharSet.ToString())
        .CreateAttributeWithValueFluent("callconv", info.CallConv.ToString())
        .CreateAttributeWithValueFluent("bestfit", info.BestFit.ToString())
        .CreateAttributeWithValueFluent("throwOnUnmappable", info.ThrowOnUnmappable.ToString());
    }

    [NotNull]
    private XmlElement SerializeMethod([NotNull] IMetadataMethod method)
    {
      XmlElement element = myDocument.CreateElement("method");

      SerializeAndAttachCustomAttributes(element, method);

      element.CreateAttributeWithValueFluent("name", method.Name)
        .CreateAttributeWithValueFluent("token", method.Token.ToString())
        .CreateAttributeWithValueFluent("declaringType", method.DeclaringType.FullyQualifiedName)
        .CreateAttributeWithValueFluent("isAssembly", method.IsAssembly.ToString(CultureInfo.InvariantCulture))
        .CreateAttributeWithValueFluent("isPrivate", method.IsPrivate.ToString(CultureInfo.InvariantCulture))
        .CreateAttributeWithValueFluent("isPublic", method.IsPublic.ToString(CultureInfo.InvariantCulture))
        .CreateAttributeWithValueFluent("isFamily", method.IsFamily.ToString(CultureInfo.InvariantCulture))
        .CreateAttributeWithValueFluent("isFamilyAndAssembly", method.IsFamilyAndAssembly.ToString(CultureInfo.InvariantCulture))
        .CreateAttributeWithValueFluent("isFamilyOrAssembly", method.IsFamilyOrAssembly.ToString(CultureInfo.InvariantCulture))
        .CreateAttributeWithValueFluent("isSpecialName", method.IsSpecialName.ToString(CultureInfo.InvariantCulture))
        .CreateAttributeWithValueFluent("isStatic", method.IsStatic.ToString(CultureInfo.InvariantCulture))
        .CreateAttributeWithValueFluent("isAbstract", method.IsAbstract.ToString(CultureInfo.InvariantCulture))
        .CreateAttributeWithValueFluent("isVirtual", method.IsVirtual.ToString(CultureInfo.InvariantCulture))
        .CreateAttributeWithValueFluent("isFinal", method.IsFinal.ToString(CultureInfo.InvariantCulture))
        .CreateAttributeWithValueFluent("isHideBySig", method.IsHideBySig.ToString(CultureInfo.InvariantCulture))
        .CreateAttributeWithValueFluent("isNewSlot", method.IsNewSlot.ToString(CultureInfo.InvariantCulture))
        .CreateAttributeWithValueFluent("isPInvokeImpl", method.IsPInvokeImpl.ToString(CultureInfo.InvariantCulture));

      // The <impl> element is added only when a code type is set or one of these implementation
      // flags is true, so ordinary methods have no <impl> child.
      if (method.CodeType != 0 || method.IsForwardRef || method.IsPreserveSig || method.IsInternalCall || method.IsSynchronized || method.NoInlining)
        element.AppendChild(myDocument.CreateElement("impl").CreateAttributeWithValueFluent("CodeType", method.CodeType.ToString())
          .CreateAttributeWithValueFluent("isForwardRef", method.IsForwardRef.ToString(CultureInfo.InvariantCulture))
          .CreateAttributeWithValueFluent("isPreserveSig", method.IsPreserveSig.ToString(CultureInfo.InvariantCulture))
          .CreateAttributeWithValueFluent("isInternalCall", method.IsInternalCall.ToString(CultureInfo.InvariantCulture))
          .CreateAttributeWithValueFluent("isSynchronized", method.IsSynchronized.ToString(CultureInfo.InvariantCulture))
          .CreateAttributeWithValueFluent("noInlining", method.NoInlining.ToString(CultureInfo.InvariantCulture)));

      // The return type is wrapped in <type> like field and parameter types. A null return type
      // becomes <type><type>(null)</type></type>.
      var returnValue = myDocument.CreateElement("type");
      returnValue.AppendChild(SerializeValueType(method.ReturnValue.Type));
      element.AppendChild(returnValue);

      // P/Invoke details are written only when the flag is set and the info object exists. Either
      // one alone is not enough.
      if (method.IsPInvokeImpl && method.PInvokeInfo != null)
      {
        element.AppendChild(SerializePInvokeInfo(method.PInvokeInfo));
      }

      // parameters
      if (method.Parameters.Length > 0)
      {
        XmlElement parametersElement = myDocument.CreateElement("parameters");
        foreach (IMetadataParameter parameter in method.Parameters)
        {
          parametersElement.AppendChild(SerializeParameter(parameter));
        }
        element.AppendChild(parametersElement);
      }

      return element;
    }

    /// <summary>
    /// Does nothing for an entity without custom attributes, so no empty &lt;attributes&gt; element
    /// appears. Otherwise it writes one &lt;a&gt; per attribute in the order given.
    /// </summary>
    private void SerializeAndAttachCustomAttributes(XmlNode target, IMetadataEntity entity)
    {
      if (entity.CustomAttributes.Length <= 0)
        return;

      var attributesElement = myDocument.CreateElement("attributes");

      foreach (var attribute in entity.CustomAttributes)
      {
        var aElement = myDocument.CreateElement("a");
        aElement.SetAttribute("token", attribute.Token.ToString());

        // The constructor text is the declaring type's full name, a dot and the constructor name.
        // It is "unresolved" when the constructor or its declaring type is missing.
        if (attribute.UsedConstructor != null && attribute.UsedConstructor.DeclaringType != null)
          aElement.SetAttribute("contructor",
                                attribute.UsedConstructor.DeclaringType.FullyQualifiedName + "." +
                                attribute.UsedConstructor.Name);
        else
          aElement.SetAttribute("contructor", "unresolved");

        // Positional arguments become children named by index: two arguments give farg0 and farg1.
        // A null array is marked by a "fargs" attribute with the value "null" instead of children.
        var fargs = attribute.ConstructorArguments;
        if (fargs != null)
        {
          for (int i = 0; i < fargs.Length; i++)
          {
            aElement.AppendChild(SerializeValue("farg" + i, fargs[i]));
          }
        }
        else
        {
          aElement.SetAttribute("fargs", "null");
        }

        // Named field arguments become field0, field1 and so on. Each carries the field's name and
        // a child describing the field type, after the value text from SerializeValue.
        var fields = attribute.InitializedFields;
        if (fields != null)
        {
          for (int i = 0; i < fields.Length; i++)
          {
            var fieldElement = SerializeValue("field" + i, fields[i].Value);
            fieldElement.SetAttribute("name", fields[i].Field.Name);
            fieldElement.AppendChild(SerializeValueType(fields[i].Field.Type));
            aElement.AppendChild(fieldElement);
          }
        }
        else
        {
          aElement.SetAttribute("fields", "null");
        }

        // Named property arguments follow the same scheme as fields, as prop0, prop1 and so on. A
        // null array is recorded as a "properties" attribute with the value "null".
        var properties = attribute.InitializedProperties;
        if (properties != null)
        {
          for (int i = 0; i < properties.Length; i++)
          {
            var propertyElement = SerializeValue("prop" + i, properties[i].Value);
            propertyElement.SetAttribute("name", properties[i].Property.Name);
            propertyElement.AppendChild(SerializeValueType(properties[i].Property.Type));
            aElement.AppendChild(propertyElement);
          }
        }
        else
        {
          aElement.SetAttribute("properties", "null");
        }
        
        attributesElement.AppendChild(aElement);
      }

      target.AppendChild(attributesElement);
    }

    [NotNull]
    private XmlElement SerializeParameter([NotNull] IMetadataParameter parameter)
    {
      var element = myDocument.CreateElement("parameter");

      SerializeAndAttachCustomAttributes(element, parameter);

      element.CreateAttributeWithValueFluent("name", parameter.Name)
        .CreateAttributeWithValueFluent("isIn", parameter.IsIn.ToString(CultureInfo.InvariantCulture))
        .CreateAttributeWithValueFluent("isOptional", parameter.IsOptional.ToString(CultureInfo.InvariantCulture))
        .CreateAttributeWithValueFluent("isOut", parameter.IsOut.ToString(CultureInfo.InvariantCulture))
        .CreateAttributeWithValueFluent("isParamArray", parameter.IsParamArray.ToString(CultureInfo.InvariantCulture));

      if (parameter.MarshalSpec != null)
        element.SetAttribute("marshalSpec", MarshalSpecParser.Parse(parameter.MarshalSpec).ToString());

      var typeElement = myDocument.CreateElement("type");
      typeElement.AppendChild(SerializeValueType(parameter.Type));
      element.AppendChild(typeElement);

      // The default value goes through SerializeValue, so a null default becomes "(null)" and text
      // XML cannot hold is written as hex.
      if (parameter.HasDefaultValue)
        element.AppendChild(SerializeValue("defaultValue", parameter.GetDefaultValue()));

      return element;
    }
  }
}
