namespace JetBrains.Application.Configuration
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.IO;
  using System.Linq;
  using System.Reflection;
  using System.Xml;
  using System.Xml.Serialization;

  using JetBrains.Annotations;
  using JetBrains.DataFlow;
  using JetBrains.Extension;
  using JetBrains.Reflection;
  using JetBrains.Util;

  /// <summary>
  /// Provides primitive utilities to support Xml externalizable classes, i.e. classes that are able to partially save and read their state to and from an Xml element.
  /// </summary>
  public static class XmlExternalizationUtil
  {
    private static readonly string XmlArrayItemElemName = "Item";

    private static readonly string XmlIsNullAttrName = "IsNull";

    public static string XmlExternalizableElementName = "XmlExternalizable";

    public static readonly string XmlStreamElementName = "Stream";

    /// <summary>
    /// Applies default values to members of an externalizable instance according to its attributes.
    /// </summary>
    /// <param name="externalizable">An xml-externalizable instance.</param>
    public static void ApplyDefaults([NotNull] object externalizable)
    {
      ApplyDefaults(externalizable, null);
    }

    /// <summary>
    /// Applies default values to members of an externalizable instance according to its attributes.
    /// </summary>
    /// <param name="externalizable">An xml-externalizable instance.</param>
    /// <param name="proptoken">A property transaction token.</param>
    public static void ApplyDefaults([NotNull] object externalizable, [CanBeNull] object proptoken)
    {
      foreach (var item in GetExternalizableMembers(externalizable))
      {
        try
        {
          if (item.HasDefaultValue())
          {
            item.SetMemberValue(item.ParseDefaultValue(), proptoken);
          }
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }
      }
    }

    public static void ReadFromXml([NotNull] XmlReader reader, [NotNull] object externalizable)
    {
      ReadFromXml(reader, externalizable, null);
    }

    public static void ReadFromXml([CanBeNull] XmlElement parent, [NotNull] object externalizable)
    {
      ReadFromXml(parent, externalizable, null);
    }

    public static void ReadFromXml([CanBeNull] XmlElement parent, [NotNull] object externalizable, [CanBeNull] object proptoken)
    {
      ReadFromXmlCore(externalizable,
        members => ReadFromXml_FillMembersWithValues(parent, members),
        proptoken);
    }

    public static void ReadFromXml([NotNull] XmlReader reader, [NotNull] object externalizable, [CanBeNull] object proptoken)
    {
      if (reader == null)
        throw new ArgumentNullException("reader");
      ReadFromXmlCore(externalizable,
        members => ReadFromXml_FillMembersWithValues(reader, members),
        proptoken);
    }

    public static void ReadStreamElementsFromXml([CanBeNull] XmlElement parent, [NotNull] Action<XmlReader> action)
    {
      ReadStreamFromXml(parent,
        reader =>
          {
            reader.ReadToElementStart();
            reader.ReadSiblingElements(action);
          });
    }

    public static void ReadStreamFromXml([CanBeNull] XmlElement parent, [NotNull] Action<XmlReader> action)
    {
      if (action == null)
        throw new ArgumentNullException("action");

      if (parent == null)
        return;

      if (parent.ChildNodes.Count != 1)
        return;

      // Only a single CDATA child is accepted; any other node kind in that position makes the cast
      // throw, and a missing or extra child makes the method return earlier without reading.
      var dataElement = parent.ChildNodes.Cast<XmlCDataSection>().Single();
      if (dataElement.Data.Trim().IsEmpty())
        return;

      using (var reader = XmlReader.Create(new StringReader(dataElement.Data)))
      {
        if (!reader.ReadToElementStart())
          return;

        if (reader.LocalName != XmlStreamElementName)
          throw new InvalidOperationException(string.Format("The XML Stream contains a wrong root element. Expected: {0}, actual: {1}.", XmlStreamElementName, reader.LocalName));
        
        reader.ReadStartElement();
        action(reader);
      }
    }

    public static void ReadStructFromXml<T>(XmlElement parent, ref T externalizable)
      where T : struct
    {
      ReadStructFromXml(parent, ref externalizable, null);
    }

    public static void ReadStructFromXml<T>(XmlElement parent, ref T externalizable, object proptoken)
      where T : struct
    {
      // The struct is boxed so the reflection-based reader can modify the copy; the boxed copy is
      // unboxed back into the caller's variable, otherwise the changes would be lost.
      object boxed = externalizable;
      ReadFromXml(parent, boxed, proptoken);
      // Unboxing copies the modified values back; without this assignment the ref argument would
      // stay unchanged.
      externalizable = (T) boxed;
    }

    /// <summary>
    /// Read externalizable data from reader if cursor is on start element
    /// </summary>
    /// <param name="reader"> </param>
    /// <param name="externalizable">
    /// An externalizable instance.
    /// </param>
    public static void TryReadFromXml([NotNull] XmlReader reader, [NotNull] object externalizable)
    {
      TryReadFromXml(reader, externalizable, null);
    }

    /// <summary>
    /// Read externalizable data from reader if cursor is on start element
    /// </summary>
    /// <param name="reader"> </param>
    /// <param name="externalizable">
    /// An externalizable instance.
    /// </param>
    /// <param name="proptoken">A property transaction token.</param>
    public static void TryReadFromXml([NotNull] XmlReader reader, [NotNull] object externalizable, [CanBeNull] object proptoken)
    {
      if (reader == null) throw new ArgumentNullException("reader");
      if (externalizable == null) throw new ArgumentNullException("externalizable");

      if (reader.NodeType == XmlNodeType.Element && reader.LocalName == XmlExternalizableElementName)
        ReadFromXml(reader, externalizable, proptoken);
    }

    public static void WriteStreamToXml([NotNull] XmlElement parent, [NotNull] Action<XmlWriter> action)
    {
      if (parent == null)
        throw new ArgumentNullException("parent");

      if (action == null)
        throw new ArgumentNullException("action");

      // The parent must start empty so that the single-child rule applied on reading holds.
      if (parent.ChildNodes.Count != 0)
        throw new InvalidOperationException(string.Format("Parent must be empty."));
            
      // The stream is written to a string and stored as CDATA, so the streamed XML is kept as text
      // inside the DOM parent and ReadStreamFromXml can later parse it back.
      var streamContents = new StringWriter();
      var writerSettings = XmlWriterEx.WriterSettings;
      // This mutates the settings object returned by XmlWriterEx.WriterSettings.
      writerSettings.OmitXmlDeclaration = true;
      using (var xmlWriter = XmlWriter.Create(streamContents, writerSettings))
      {
        xmlWriter.InElement(XmlStreamElementName, () => action(xmlWriter));
      }

      // Exactly one CDATA child is produced, which matches the single-child check in
      // ReadStreamFromXml.
      parent.AppendChild(parent.OwnerDocument.CreateCDataSection(streamContents.ToString()));
    }

    /// <summary>
    /// Saves an externalizable instance to an Xml element.
    /// </summary>
    /// <param name="parent">Parent element.</param>
    /// <param name="externalizable">An externalizable instance.</param>
    public static void WriteToXml([NotNull] XmlElement parent, [NotNull] object externalizable)
    {
      WriteToXml(parent, externalizable, null);
    }

    /// <summary>
    /// Saves an externalizable instance to an Xml element.
    /// </summary>
    /// <param name="writer">Writer to write the instance to.</param>
    /// <param name="externalizable">An externalizable instance.</param>
    public static void WriteToXml([NotNull] XmlWriter writer, [NotNull] object externalizable)
    {
      WriteToXml(writer, externalizable, null);
    }

    /// <summary>
    /// Saves an externalizable instance to an Xml element.
    /// </summary>
    /// <param name="parent">Parent element.</param>
    /// <param name="externalizable">An externalizable instance.</param>
    /// <param name="proptoken">A property transaction token.</param>
    public static void WriteToXml([NotNull] XmlElement parent, [NotNull] object externalizable, object proptoken)
    {
      if (parent == null)
        throw new ArgumentNullException("parent");

      if (externalizable == null)
        throw new ArgumentNullException("externalizable");

      // Get values to externalize
      foreach (var item in GetExternalizableMembers(externalizable))
      {
        object val;
        try
        {
          // The DOM path cannot host XmlSerializer output, so such members are only logged and
          // skipped here. They can be written only through the XmlWriter overload.
          if (item.Attribute.UseXmlSerializer)
            throw new InvalidOperationException(string.Format("XML Serializer is not supported for DOM-based serialization. Use streaming serialization instead."));

          val = item.GetMemberValue(proptoken);
          // Values equal to the default are not written. On reading, the missing element makes the
          // default get applied again, so the round trip holds as long as the default does not
          // change.
          if (!EqualsWithArrays(val, item.ParseDefaultValue()))
            WriteToXml_Value(parent, item.Name, val);
        }
        catch (Exception ex)
        {
          Logger.LogException(string.Format("Could not serialize the value of {0}.", item), ex);
        }
      }
    }

    /// <summary>
    /// Saves an externalizable instance to an Xml element.
    /// </summary>
    /// <param name="writer">Writer to write the instance to.</param>
    /// <param name="externalizable">An externalizable instance.</param>
    /// <param name="proptoken">A property transaction token.</param>
    public static void WriteToXml([NotNull] XmlWriter writer, [NotNull] object externalizable, object proptoken)
    {
      if (writer == null) throw new ArgumentNullException("writer");
      if (externalizable == null) throw new ArgumentNullException("externalizable");

      writer.InElement(
        XmlExternalizableElementName,
        () =>
          {
            // Get values to externalize
            foreach (var item in GetExternalizableMembers(externalizable))
            {
              object val;
              try
              {
                val = item.GetMemberValue(proptoken);
                // The default-value check comes before the serializer choice, so a null equal to a
                // null default is skipped and never reaches WriteToXml_XmlSerializerValue, which
                // rejects null.
                if (!EqualsWithArrays(val, item.ParseDefaultValue()))
                {
                  if (item.Attribute.UseXmlSerializer)
                    WriteToXml_XmlSerializerValue(writer, item, val);
                  else
                    WriteToXml_Value(writer, item.Name, val);
                }
              }
              catch (Exception ex)
              {
                Logger.LogException(string.Format("Could not serialize the value of {0}.", item), ex);
              }
            }
          });
    }

    /// <summary>
    /// A private clone of <see cref="object.Equals(object, object)"/>.
    /// </summary>
    /// <param name="o1">
    /// An object to compare.
    /// </param>
    /// <param name="o2">
    /// Another object to compare.
    /// </param>
    /// <returns>
    /// <c>true</c> if the specified objects are equal, <code>false</code> otherwise.
    /// </returns>
    private static bool EqualsWithArrays(object o1, object o2)
    {
      // Arrays are compared item by item because Equals on two different array instances compares
      // references. For example, new[]{1,2} and new[]{1,2} would otherwise count as different, and
      // a default-valued array would always be written.
      if (o1 is Array)
        return o2 is Array && ArrayEquals((Array) o1, (Array) o2);

      return Equals(o1, o2);
    }

    /// <summary>
    /// Gets a set of readable and writable properties of an object that should be externalized.
    /// </summary>
    /// <param name="instance">
    /// An object to get properties from.
    /// </param>
    /// <returns>
    /// A <see cref="List{T}"/> with externalizable properties of <paramref name="instance"/>.
    /// </returns>
    [NotNull]
    private static List<ExternalizableMember> GetExternalizableMembers([NotNull] object instance)
    {
      if (instance == null)
        throw new ArgumentNullException("instance");

      var retval = new List<ExternalizableMember>();

      // Non-public instance members are scanned too, so private fields and properties that carry
      // the attribute are also externalized.
      foreach (var info in instance.GetType().GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
      {
        try
        {
          // Get the property attributes
          object[] attrs = info.GetCustomAttributes(typeof(XmlExternalizableAttribute), true);
          if (attrs.Length > 0)
          {
            // Only one attribute of this type autorized by property
            var attr = (XmlExternalizableAttribute) attrs.Single("WTF?", string.Format("Ambiguous XmlExternalizableAttribute on {0}::{1}.", instance.GetType().QuoteIfNeeded(), info.Name));
            retval.Add(new ExternalizableMember(instance, info, attr));
          }
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }
      }

      // The sort orders members by Name (CompareTo), which gives a stable element order in the
      // written XML whatever order reflection returns.
      retval.Sort();
      return retval;
    }

    /// <summary>
    /// Parses a value of a primitive type.
    /// Unlike the Convert.ChangeType, handles <see cref="int?"/> types.
    /// </summary>
    /// <param name="value">
    /// A string value to parse.
    /// </param>
    /// <param name="targetType">
    /// A type of the value to parse.
    /// </param>
    /// <returns>
    /// A value of the parsed string.
    /// </returns>
    private static object ParseValue([NotNull] string value, [NotNull] Type targetType)
    {
      if (value == null)
        throw new ArgumentNullException("value");

      if (targetType == null)
        throw new ArgumentNullException("targetType");

      try
      {
        // This extension uses the CultureInfo.InvariantCulture.
        return TypeDescriptor.GetConverter(targetType).ConvertFromInvariantString(value);
      }
      catch (Exception ex)
      {
        throw new InvalidOperationException(string.Format("The target type “{0}” or its value “{1}” is not supported by XML externalization. {2}", targetType.AssemblyQualifiedName, value, ex.Message), ex);
      }
    }

    /// <summary>
    /// Fills certain members of a given dictionary with values from an Xml element.
    /// </summary>
    /// <param name="reader">Xml element reader.</param>
    /// <param name="members">A dictionary of externalizable members to get the values for.</param>
    private static void ReadFromXml_FillMembersWithValues([NotNull] XmlReader reader, [NotNull] IDictionary<string, ExternalizableMember> members)
    {
      if (reader == null) throw new ArgumentNullException("reader");
      if (members == null) throw new ArgumentNullException("members");

      // The starting depth is captured so the search for the root element stays at this level and
      // does not wander into siblings or parents.
      int readerDepth = reader.Depth;
      
      // ensuring depth is not changed - although should be by the code below
      reader.KeepDepth(() =>
      {
        if (!reader.ReadToElementStart(readerDepth))
          throw new InvalidOperationException(string.Format("Could find the settings root element, {0}.", XmlExternalizableElementName));

        if (reader.LocalName != XmlExternalizableElementName)
          throw new InvalidOperationException(string.Format("Could find the settings root element. Expected: {0}, found: {1}.", XmlExternalizableElementName, reader.LocalName));

        reader.ReadElementChildren(
          reader2 =>
            {
              // trying to find a corresponding member
              ExternalizableMember item;
              if (members.TryGetValue(reader2.LocalName, out item))
              {
                // trying to parse the value
                try
                {
                  if (item.Attribute.UseXmlSerializer)
                    ReadFromXml_FillMembersWithValues_ValueXmlSerializer(reader2, item);
                  else
                    item.UserValue = ReadFromXml_FillMembersWithValues_Value(reader2, item.GetMemberType());
                }
                catch (Exception ex)
                {
                  // A value that fails to parse is logged and its UserValue stays DBNull.Value, so
                  // the member later gets its default as if the element were missing.
                  Logger.LogException(string.Format("Could not deserialize the {0}.", item), ex);
                }
              }
              else
                // skipping
                reader2.Read();
            });
      });
    }

    /// <summary>
    /// Iterates the descendant nodes of the parent node and fills any found members that are in the member list with the found value.
    /// </summary>
    /// <remarks>
    /// If no data for the member is found, the default value will be loaded (if any was specified in the attributes for the member).
    /// </remarks>
    /// <param name="parent">Parent of the setting nodes to get the values from.</param>
    /// <param name="members">A dictionary of externalizable members to get the values for.</param>
    private static void ReadFromXml_FillMembersWithValues([CanBeNull] XmlElement parent, [NotNull] IDictionary<string, ExternalizableMember> members)
    {
      if (members == null) throw new ArgumentNullException("members");

      if (parent == null)
        return;

      parent.ChildElements().ForEach(
        child =>
          {
            ExternalizableMember item;
            if (members.TryGetValue(child.LocalName, out item))
            {
              try
              {
                if (item.Attribute.UseXmlSerializer)
                  throw new InvalidOperationException(string.Format("XML Serializer is not supported for DOM-based serialization. Use streaming serialization instead."));
                item.UserValue = ReadFromXml_FillMembersWithValues_Value(child, item.GetMemberType());
              }
              catch (Exception ex)
              {
                Logger.LogException(string.Format("Failed to deserialize the {0}.", item), ex);
              }
            }
          });
    }

    /// <summary>
    /// Given a type, reads a node to get a value of this type.
    /// </summary>
    /// <param name="reader">A pair of value nodes to read.</param>
    /// <param name="type">A target .NET value type.</param>
    /// <returns>A value read from the node.</returns>
    [CanBeNull]
    private static object ReadFromXml_FillMembersWithValues_Value([NotNull] XmlReader reader, [NotNull] Type type)
    {
      if (reader == null) throw new ArgumentNullException("reader");
      if (type == null) throw new ArgumentNullException("type");
      if (reader.NodeType != XmlNodeType.Element) throw new InvalidOperationException(string.Format("Must be at the element start."));

      if (type.IsArray)
      {
        var typeArrayItem = type.GetElementType();
        var items = new ArrayList();

        reader.ReadElementChildren(
          reader2 =>
          {
            items.Add(ReadFromXml_FillMembersWithValues_Value(reader2, typeArrayItem));
          });

        // The collected items are typed to the element type; a plain object[] could not be
        // assigned to, say, an int[] member.
        return items.ToArray(typeArrayItem);
      }

      // the value is a string that should be parsed to the right type
      return ParseValue(reader.ReadElementString(), type);
    }

    /// <summary>
    /// Given a type, reads an element to get a value of this type; returns null if the element marks the value as null.
    /// </summary>
    /// <param name="element">An XML element containing the value in either <see cref="XmlElement.InnerText"/> or its children.</param>
    /// <param name="target">A type to parse the value(s) into.</param>
    /// <returns>The parsed value.</returns>
    [CanBeNull]
    private static object ReadFromXml_FillMembersWithValues_Value([NotNull] XmlElement element, [NotNull] Type target)
    {
      if (element == null) throw new ArgumentNullException("element");
      if (target == null) throw new ArgumentNullException("target");

      string value = element.InnerText;

      // read the IsNull attribute
      string isNullValue = element.GetAttribute(XmlIsNullAttrName).Trim();
      // An explicit IsNull attribute takes priority: "true" gives null, and "false" falls through
      // so empty text is parsed as a value, such as an empty string.
      if (!StringUtil.IsEmpty(isNullValue))
      {
        if (isNullValue.ParseInvariantString<bool>())
          return null; // IsNull="true" means the value was null
      }
      else if (value.IsEmpty() && element.IsEmpty)
      {
        // An empty element without IsNull means null, except for an array that carries a length
        // attribute, which is read as an empty array.
        if (!target.IsArray || element.GetAttribute("length").IsEmpty())
          return null;
      }

      if (target.IsArray)
      {
        var type = target.GetElementType();
        return element.ChildElements().Select(
          itemelem => ReadFromXml_FillMembersWithValues_Value(itemelem, type)).
          Where(
            value2 => value2 != DBNull.Value).ToArrayOfType(type);
      }

      // the value is a string that should be parsed to the right type
      return ParseValue(value, target);
    }

    /// <summary>
    /// Works like <see cref="ReadFromXml_FillMembersWithValues_Value(XmlReader,Type)"/> but uses XML serializer.
    /// </summary>
    /// <param name="reader">A pair of value nodes to read.</param>
    /// <param name="item">An externalizable item to read the value for. Its type is used to allocate correct value.</param>
    private static void ReadFromXml_FillMembersWithValues_ValueXmlSerializer(XmlReader reader, [NotNull] ExternalizableMember item)
    {
      if (reader == null)
        throw new ArgumentNullException("reader");
      if (reader.NodeType != XmlNodeType.Element)
        throw new InvalidOperationException("Must be at the element start.");

      var memberType = item.GetMemberType();
      try
      {
        reader.ReadElement(readElem =>
                             {
                               // The root element name must match the member's name, because the
                               // writer used the same XmlRootAttribute when serializing.
                               var rootAttribute = new XmlRootAttribute(item.Name);
                               var serializer = new XmlSerializer(memberType, rootAttribute);
                               item.UserValue = serializer.Deserialize(readElem);
                             });
      }
      catch (Exception ex)
      {
        throw new InvalidOperationException("XmlSerializer failed. {0}".FormatEx(ex.Message), ex);
      }
    }

    /// <summary>
    /// Core method that reads Xml-externalized values to a given object. Since the code that fills the properties with the actual data
    /// differs a lot between the <see cref="XmlElement"/>-based externalization and the streamed externalization, the method accepts a
    /// <see cref="Action{T}"/> that should do the filling.
    /// </summary>
    /// <param name="externalizable">
    /// An object to externalize to.
    /// </param>
    /// <param name="funcFillMembersWithValues">
    /// A method the core should call to fill the properties.
    /// </param>
    /// <param name="proptoken">A property transaction token.</param>
    private static void ReadFromXmlCore([NotNull] object externalizable,
                                        [NotNull] Action<Dictionary<string, ExternalizableMember>> funcFillMembersWithValues,
                                        [CanBeNull] object proptoken)
    {
      if (externalizable == null) throw new ArgumentNullException("externalizable");
      if (funcFillMembersWithValues == null) throw new ArgumentNullException("funcFillMembersWithValues");

      // A compact list of properties that should be externalized. We won't want to look for a property more than once.
      var members = GetExternalizableMembers(externalizable).ToDictionary(item => item.Name);

      funcFillMembersWithValues(members);

      // Now we have filled the UserValue for all members - we need to assign them.
      foreach (var item in members.Values)
      {
        // DBNull.Value means no data was read for this member, as opposed to null, which is a
        // value read from IsNull="true". Only unread members fall back to the declared default.
        if (item.UserValue == DBNull.Value && item.HasDefaultValue())
        {
          item.UserValue = item.ParseDefaultValue();
        }

        // Members that were not read and have no default keep their current value rather than
        // being reset.
        if (item.UserValue != DBNull.Value)
          item.SetMemberValue(item.UserValue, proptoken);
      }
    }

    /// <summary>
    /// Used to write a simple value with a given name.
    /// </summary>
    /// <param name="parent">Parent element.</param>
    /// <param name="name">Node name.</param>
    /// <param name="val">The value.</param>
    private static void WriteToXml_Value([NotNull] XmlElement parent, string name, object val)
    {
      if (parent == null)
        throw new ArgumentNullException("parent");

      // Deal with NULL
      if (val == null)
      {
        XmlElement elm_nullval;
        parent.AppendChild(elm_nullval = parent.OwnerDocument.CreateElement(name));
        // An IsNull="true" marker is needed because an empty element alone would be ambiguous with
        // an empty string.
        elm_nullval.SetAttribute(XmlIsNullAttrName, true.ToInvariantString());
        return;
      }

      // Deal with array (not multidimensional)
      if (val.GetType().IsArray)
      {
        var prop_elem = parent.CreateElement(name);
        // An array element is marked IsNull="false" so that an empty array, written as an element
        // with no children, is not read back as null.
        prop_elem.SetAttribute(XmlIsNullAttrName, false.ToInvariantString());

        if (val.GetType().GetArrayRank() != 1)
          throw new InvalidOperationException(string.Format("Only one-dimensional arrays are supported for serialization."));

        foreach (var item in (Array) val)
        {
          WriteToXml_Value(prop_elem, XmlArrayItemElemName, item);
        }
      }
      else
      {
        // Deal with a primitive type
        var value = val.ToInvariantString();
        var elm =
          parent.CreateLeafElementWithValue(name, value);
        // An empty string is marked IsNull="false"; without it the reader would treat the empty
        // element as null.
        if (value.IsEmpty())
          elm.SetAttribute(XmlIsNullAttrName, false.ToInvariantString());
      }
    }

    private static void WriteToXml_Value([NotNull] XmlWriter writer, string name, object val)
    {
      if (writer == null) throw new ArgumentNullException("writer");

      // In the streamed form a null value is written as no element at all, so on reading it falls
      // back to the default rather than null.
      if (val == null)
        return;

      if (val.GetType().IsArray)
      {
        if (val.GetType().GetArrayRank() != 1)
          throw new InvalidOperationException("Serialization of multidimensional arrays is not supported.");

        writer.InElement(name,
          () =>
          {
            ((Array)val).Cast<object>().ForEach(item =>
              {
                WriteToXml_Value(writer, XmlArrayItemElemName, item);
              });
          });
      }
      else
      {
        writer.WriteElementString(name, val.ToInvariantString());
      }
    }

    /// <summary>
    /// Writes an item that has the <see cref="XmlExternalizableAttribute.UseXmlSerializer"/> flag to true using XML serializer.
    /// </summary>
    /// <param name="writer">
    /// A writer to write to.
    /// </param>
    /// <param name="item">
    /// An externalizable item whose member to write.
    /// </param>
    /// <param name="value">
    /// The value of the <paramref name="item"/> to write.
    /// </param>
    private static void WriteToXml_XmlSerializerValue([NotNull] XmlWriter writer, [NotNull] ExternalizableMember item, [NotNull] object value)
    {
      if (writer == null) throw new ArgumentNullException("writer");
      if (item == null) throw new ArgumentNullException("item");
      // A null value can only get here when it differs from the member's default, and
      // XmlSerializer output has no null marker.
      if (value == null) throw new ArgumentNullException("value", "Non-default Null values are not supported for XmlSerializer members.");

      var memberType = item.GetMemberType();
      try
      {
        var rootAttr = new XmlRootAttribute(item.Name);
        var serializer = new XmlSerializer(memberType, rootAttr);
        serializer.Serialize(writer, value);
      }
      catch (Exception ex)
      {
        throw new InvalidOperationException("XmlSerializer failed. {0}".FormatEx(ex.Message), ex);
      }
    }

    /// <summary>
    /// Reads an <see cref="IXmlReadable"/> instance from a subelement.
    /// </summary>
    /// <param name="element"> An xml setting node. </param>
    /// <param name="externalizable"> A setting instance. </param>
    /// <param name="tagName"> Setting tag name. </param>
    public static void ReadFromSubTag([CanBeNull] XmlElement element, [NotNull] IXmlReadable externalizable, [NotNull] string tagName)
    {
      if (externalizable == null) throw new ArgumentNullException("externalizable");
      if (tagName == null) throw new ArgumentNullException("tagName");

      XmlElement elt = null;
      if (element != null)
      {
        // GetElementsByTagName searches all descendants, not only direct children, so a nested
        // element with the same tag name also counts towards the ambiguity check.
        var l = element.GetElementsByTagName(tagName);
        if (l.Count == 1)
          elt = (XmlElement) l[0];
        if (l.Count > 1)
          throw new InvalidOperationException("Ambiguous settings element {0}.".FormatEx(tagName.QuoteIfNeeded()));
      }

      // When no element is found, the instance still receives null, which lets it apply its own
      // defaults.
      externalizable.ReadFromXml(elt);
    }

    /// <summary>
    /// Writes an <see cref="IXmlWritable"/> instance in a subelement.
    /// </summary>
    /// <param name="element"> An xml element. </param>
    /// <param name="setting"> Object instance. </param>
    /// <param name="tagName"> Setting tag name. </param>
    public static void WriteToSubTag([NotNull] XmlElement element, [NotNull] IXmlWritable setting, [NotNull] string tagName)
    {
      if (element == null) throw new ArgumentNullException("element");
      if (setting == null) throw new ArgumentNullException("setting");
      if (tagName == null) throw new ArgumentNullException("tagName");

      // CreateElement is expected to append the new child to element before the setting writes
      // into it.
      setting.WriteToXml(element.CreateElement(tagName));
    }

    /// <summary>
    /// Safely compares two arrays for equality.
    /// </summary>
    /// <param name="array1">
    /// An object to compare.
    /// </param>
    /// <param name="array2">
    /// Another object to compare.
    /// </param>
    /// <returns>
    /// <c>true</c> if the two arrays are not <c>null</c> and are both have the same number of elements and all the items in the arrays are pairwise equal (<see cref="object.Equals(object)"/>); <c>false</c> otherwise.
    /// </returns>
    public static bool ArrayEquals(Array array1, Array array2)
    {
      if (ReferenceEquals(array1, array2))
        return true;

      if (ReferenceEquals(array1, null))
        return false;

      if (ReferenceEquals(array2, null))
        return false;

      if (array1.Length != array2.Length)
        return false;

      for (int i = 0; i < array1.Length; i++)
      {
        object left = array1.GetValue(i);
        object right = array2.GetValue(i);

        var leftArray = left as Array;
        var rightArray = right as Array;
        // Nested arrays are compared deeply; when only one side is an array, the items are
        // compared with Equals.
        if (leftArray != null && rightArray != null)
        {
          // deep comparison
          if (!ArrayEquals(leftArray, rightArray))
            return false;
        }
        else
        {
          // non-deep comparison
          if (!Equals(left, right))
            return false;
        }
      }

      return true;
    }

    public class ExternalizableMember : IEquatable<ExternalizableMember>, IComparable<ExternalizableMember>
    {
      private readonly XmlExternalizableAttribute myAttribute;

      private readonly object myInstance;

      private readonly MemberInfo myMember;

      /// <summary>
      /// Initializes a new instance of the <see cref="ExternalizableMember"/> class.
      /// </summary>
      /// <param name="instance">
      /// An object instance
      /// </param>
      /// <param name="member">
      /// The <see cref="MemberInfo"/> that represents instance member
      /// </param>
      /// <param name="attribute">
      /// The <see cref="XmlExternalizableAttribute"/> associated with the <paramref name="member"/>
      /// </param>
      public ExternalizableMember([NotNull] object instance, [NotNull] MemberInfo member, [NotNull] XmlExternalizableAttribute attribute)
      {
        if (instance == null) throw new ArgumentNullException("instance");
        if (member == null) throw new ArgumentNullException("member");
        if (attribute == null) throw new ArgumentNullException("attribute");
        ValidateMemberKind(instance, member);
        myInstance = instance;
        myMember = member;
        myAttribute = attribute;
        // DBNull.Value is the "not read yet" marker, which lets a read null be told apart from a
        // missing element.
        UserValue = DBNull.Value; // marks the value as not read yet
      }

      [NotNull]
      public XmlExternalizableAttribute Attribute
      {
        get
        {
          if (myAttribute == null)
            throw new InvalidOperationException("The object has not been initialized.");
          return myAttribute;
        }
      }

      [NotNull]
      public object Instance
      {
        get
        {
          return myInstance;
        }
      }

      [NotNull]
      public MemberInfo Member
      {
        get
        {
          if (myMember == null)
            throw new InvalidOperationException("The object has not been initialized.");
          return myMember;
        }
      }

      [NotNull]
      public string Name
      {
        get { return Attribute.SettingName ?? Member.Name; }
      }

      [CanBeNull]
      public object UserValue { get; set; }

      public static bool operator ==(ExternalizableMember left, ExternalizableMember right)
      {
        return Equals(left, right);
      }

      public static bool operator !=(ExternalizableMember left, ExternalizableMember right)
      {
        return !Equals(left, right);
      }

      /// <summary>
      /// Gets the type of the <see cref="Member"/>.
      /// </summary>
      /// <returns>
      /// The type of the member value, as an instance of <see cref="Type"/>.
      /// </returns>
      [NotNull]
      public Type GetMemberType()
      {
        // A member that holds a property object (IUntypedProperty) reports the wrapped value type
        // rather than the holder's own declared type.
        var memberValue = GetMemberValueRaw();
        var uProp = memberValue as IUntypedProperty;
        if (uProp != null)
          return uProp.PropertyType;

        var haveUProp = memberValue as IHaveUntypedProperty;
        if (haveUProp != null)
          return haveUProp.AsUntyped.PropertyType;

        var field = Member as FieldInfo;
        if (field != null)
          return field.FieldType;

        var property = Member as PropertyInfo;
        if (property != null)
          return property.PropertyType;

        throw new InvalidOperationException("The member type “{0}” is not supported.".FormatEx(Member.GetType().QuoteIfNeeded()));
      }

      /// <summary>
      /// Gets the value of the <see cref="Member"/>.
      /// </summary>
      /// <returns>
      /// The value of the property, as an instance of <see cref="object"/>.
      /// </returns>
      public object GetMemberValue([CanBeNull] object token)
      {
        var memberValue = GetMemberValueRaw();
        var uProp = memberValue as IUntypedProperty;
        if (uProp == null)
        {
          var haveUProp = memberValue as IHaveUntypedProperty;
          if (haveUProp != null)
            uProp = haveUProp.AsUntyped;
        }
        if (uProp == null)
          return memberValue;

        return uProp.GetValue(token);
      }


      /// <summary>
      /// Gets the value of the <see cref="Member"/>.
      /// </summary>
      /// <returns>
      /// The value of the property, as an instance of <see cref="object"/>.
      /// </returns>
      public object GetMemberValueRaw()
      {
        var field = Member as FieldInfo;
        if (field != null)
          return field.GetValue(Instance);

        var property = Member as PropertyInfo;
        if (property != null)
          return property.GetValue(Instance, null);

        throw new InvalidOperationException("The member type “{0}” is not supported.".FormatEx(GetType().QuoteIfNeeded()));
      }

      public bool HasDefaultValue()
      {
        // A null DefaultValue means there is no default, so a member cannot declare null as its
        // default through this attribute.
        return Attribute.DefaultValue != null;
      }

      public object ParseDefaultValue()
      {
        var type = GetMemberType();
        try
        {
          return Attribute.DefaultValue.CoercePrimitiveValueToType(type);
        }
        catch (Exception ex)
        {
          Logger.LogException(string.Format("Could not read the default value for the {0}.", this), ex);
          // When the default cannot be converted, the failure is logged and the type's natural
          // default (for example 0 or null) is used instead.
          return TypeEx.GetDefaultValue(type);
        }
      }

      /// <summary>
      /// Sets the value of the <see cref="Member"/>.
      /// </summary>
      /// <param name="value">
      /// The new property value, as an instance of <see cref="object"/>. Must be of the same type as the one returned by <see cref="GetMemberType"/>.
      /// </param>
      public bool SetMemberValue([CanBeNull] object value, [CanBeNull] object proptoken)
      {
        var memberValue = GetMemberValueRaw();
        var uProp = memberValue as IUntypedProperty;
        if (uProp == null)
        {
          var haveUProp = memberValue as IHaveUntypedProperty;
          if (haveUProp != null)
            uProp = haveUProp.AsUntyped;
        }
        if (uProp != null)
          return uProp.SetValue(value, proptoken);

        // A plain member is left untouched when the value is equal, and false reports that nothing
        // changed.
        if (EqualsWithArrays(memberValue, value))
          return false;

        SetMemberValueRaw(value);
        return true;
      }

      private static void ValidateMemberKind(object instance, MemberInfo member)
      {
        if (member is FieldInfo)
        {
          var info = (FieldInfo) member;
          // Read-only fields are allowed only when they hold a property object, since the value is
          // then set through that object rather than by reassigning the field.
          if (info.IsInitOnly && IPropertyEx.TryGetPropertyType(info.FieldType) == null)
          {
            throw new InvalidOperationException("XmlExternalizableAttribute is not supported on {0}::{1} because it's an init-only field.".FormatEx(instance.GetType().QuoteIfNeeded(), member.Name));
          }
          return;
        }
        if (member is PropertyInfo)
        {
          var info = (PropertyInfo) member;
          if (info.GetIndexParameters().Length > 1)
          {
            throw new InvalidOperationException("XmlExternalizableAttribute is not supported on {0}::{1} because this property has parameters.".FormatEx(instance.GetType().QuoteIfNeeded(), member.Name));
          }
          // A property without a setter is allowed on the same condition as a read-only field: its
          // value must be a property object.
          if (!info.CanWrite && IPropertyEx.TryGetPropertyType(info.PropertyType) == null)
          {
            throw new InvalidOperationException("XmlExternalizableAttribute is not supported on {0}::{1} because this property is not writable.".FormatEx(instance.GetType().QuoteIfNeeded(), member.Name));
          }
          if (!info.CanRead)
          {
            throw new InvalidOperationException("XmlExternalizableAttribute is not supported on {0}::{1} because this property is not readable.".FormatEx(instance.GetType().QuoteIfNeeded(), member.Name));
          }
          return;
        }
        throw new InvalidOperationException("XmlExternalizableAttribute is not supported on {0}::{1} because it's a member of an unsupported kind {2}.".FormatEx(instance.GetType().QuoteIfNeeded(), member.Name, member.MemberType));
      }

      private void SetMemberValueRaw(object value)
      {
        var field = Member as FieldInfo;
        if (field != null)
        {
          field.SetValue(Instance, value);
          return;
        }

        var property = Member as PropertyInfo;
        if (property != null)
        {
          property.SetValue(Instance, value, null);
          return;
        }
        throw new InvalidOperationException("The member type “{0}” is not supported.".FormatEx(GetType().QuoteIfNeeded()));
      }

      /// <summary>
      /// Determines whether the specified <see cref="ExternalizableMember"/> instances are equal.
      /// </summary>
      /// <param name="obj">
      /// The <see cref="System.Object"/> to compare with the current <see cref="ExternalizableMember"/>.
      /// </param>
      /// <returns>
      /// Value of <see cref="true"/> if the specified <paramref name="obj"/> is equal to the current <see cref="ExternalizableMember"/>; otherwise, <see cref="false"/>.
      /// </returns>
      public override bool Equals(object obj)
      {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        if (obj.GetType() != typeof(ExternalizableMember)) return false;
        return Equals((ExternalizableMember) obj);
      }

      /// <summary>
      /// Gets a hash code for the current <see cref="ExternalizableMember"/>.
      /// </summary>
      /// <returns>
      /// A hash code for the current <see cref="ExternalizableMember"/>.
      /// </returns>
      public override int GetHashCode()
      {
        // The hash uses Name only, which agrees with Equals and CompareTo; members are identified
        // by their setting name.
        return Name.GetHashCode();
      }

      /// <summary>
      /// Gets a human-readable string representation of the current <see cref="ExternalizableMember"/>.
      /// </summary>
      /// <returns>
      /// A human-readable string representation of the current <see cref="ExternalizableMember"/>.
      /// </returns>
      public override string ToString()
      {
        var memberName = Member != null ? Member.Name.QuoteIfNeeded() : "<NULL>";
        var memberType = "<FAIL>";
        try
        {
          memberType = GetMemberType().QuoteIfNeeded();
        }
        catch (Exception ex)
        {
          // ToString must not throw, so a failure to resolve the member type is dropped and shown
          // as "<FAIL>".
          Logger.DropException(ex);
        }
        var instanceType = Instance != null ? Instance.GetType().QuoteIfNeeded() : "<NULL>";
        return string.Format("Xml Externalizable Member {0} of type {1} in class {2}", memberName, memberType, instanceType);
      }

      public int CompareTo(ExternalizableMember other)
      {
        if (ReferenceEquals(other, null))
          return 1;

        return Name.CompareTo(other.Name);
      }

      public bool Equals(ExternalizableMember other)
      {
        if (ReferenceEquals(null, other)) return false;
        if (ReferenceEquals(this, other)) return true;
        return Equals(other.Name, Name);
      }
    }
  }
}
