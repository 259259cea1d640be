/*
 * Copies the values of fields and properties marked with XmlExternalizableAttribute to and from
 * XML, either as a streamed XmlReader/XmlWriter document under an XmlExternalizable root or as
 * child elements of a DOM XmlElement. GetExternalizableMembers wraps each marked member of an
 * object in an ExternalizableMember, sorted by external name. Reading first fills each member's
 * UserValue from XML, then ReadFromXmlCore falls back to parsed defaults and assigns the results.
 * Writing omits any value equal to the parsed default. Member values that are IUntypedProperty
 * instances are read and written through that wrapper with a caller-supplied token instead of
 * being replaced. Separate stream helpers embed a nested XML document under a Stream root inside a
 * CDATA section.
 */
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

namespace JetBrains.Util
{
  public static class XmlExternalizationUtil
  {
    /// <summary>
    /// Binds one marked field or property to the object that owns it. Equality, hashing and
    /// ordering use only Name, so two members with the same external name count as equal.
    /// </summary>
    public class ExternalizableMember : IEquatable<ExternalizableMember>, IComparable<ExternalizableMember>
    {
      readonly XmlExternalizableAttribute myAttribute;
      readonly object myInstance;
      readonly MemberInfo myMember;

      /// <summary>
      /// The member kind is validated before anything is stored. An unsupported member therefore
      /// throws here, and GetExternalizableMembers logs it and leaves it out.
      /// </summary>
      public ExternalizableMember([NotNull] object instance, [NotNull] MemberInfo member, [NotNull] XmlExternalizableAttribute attribute)
      {
        if (instance == null) throw new ArgumentNullException("instance");
        if (member == null) throw new ArgumentNullException("member");
        if (attribute == null) throw new ArgumentNullException("attribute");

        ValidateMemberKind(instance, member);

        myInstance = instance;
        myMember = member;
        myAttribute = attribute;
        // DBNull.Value marks "nothing read yet". It is kept apart from null because null is a
        // value a read can legitimately produce.
        UserValue = DBNull.Value;
      }

      /// <summary>
      /// Fields may be read-only, and properties may lack a setter, only when TryGetPropertyType
      /// returns a type for the declared member type. Properties must always have a getter. Any
      /// member that is neither a field nor a property, such as a method or event, is rejected with
      /// an InvalidOperationException.
      /// </summary>
      private static void ValidateMemberKind(object instance, MemberInfo member)
      {
        var fld = member as FieldInfo;
        if (fld != null)
        {
          if (fld.IsInitOnly && fld.FieldType.TryGetPropertyType() == null)
          {
            throw new InvalidOperationException(string.Format("XmlExternalizableAttribute is not supported on {0}::{1} because it's an init-only field.", TypeEx.QuoteIfNeeded(instance.GetType()), member.Name));
          }
          return; //OK
        }

        var prop = member as PropertyInfo;
        if (prop != null)
        {
          if (prop.GetIndexParameters().Length > 1)
          {
            throw new InvalidOperationException(string.Format("XmlExternalizableAttribute is not supported on {0}::{1} because this property has parameters.", TypeEx.QuoteIfNeeded(instance.GetType()), member.Name));
          }
          if (!prop.CanWrite && prop.PropertyType.TryGetPropertyType() == null)
          {
            throw new InvalidOperationException(string.Format("XmlExternalizableAttribute is not supported on {0}::{1} because this property is not writable.", TypeEx.QuoteIfNeeded(instance.GetType()), member.Name));
          }
          if (!prop.CanRead)
          {
            throw new InvalidOperationException(string.Format("XmlExternalizableAttribute is not supported on {0}::{1} because this property is not readable.", TypeEx.QuoteIfNeeded(instance.GetType()), member.Name));
          }
          return; //OK
        }

        throw new InvalidOperationException(string.Format("XmlExternalizableAttribute is not supported on {0}::{1} because it's a member of an unsupported kind {2}.", TypeEx.QuoteIfNeeded(instance.GetType()), member.Name, member.MemberType));
      }

      [NotNull]
      public XmlExternalizableAttribute Attribute
      {
        get
        {
          if (myAttribute == null)
          {
            throw new InvalidOperationException(string.Format("The object has not been initialized."));
          }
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
          {
            throw new InvalidOperationException(string.Format("The object has not been initialized."));
          }
          return myMember;
        }
      }

      /// <summary>
      /// External name of the member, no null.
      /// </summary>
      [NotNull]
      public string Name
      {
        get
        {
          return Attribute.SettingName ?? Member.Name;
        }
      }

      /// <summary>
      /// Set by the fill methods while reading and consumed by ReadFromXmlCore. It stays
      /// DBNull.Value when no element matched or when deserializing the element threw.
      /// </summary>
      [CanBeNull]
      public object UserValue { get; set; }

      /// <summary>
      /// Delegates to the static object.Equals, which handles nulls and then calls the overridden
      /// Equals. As a result, two null operands are equal and other members compare by Name.
      /// </summary>
      public static bool operator ==(ExternalizableMember left, ExternalizableMember right)
      {
        return Equals(left, right);
      }

      public static bool operator !=(ExternalizableMember left, ExternalizableMember right)
      {
        return !Equals(left, right);
      }

      /// <summary>
      /// Reads the current value first. If that value is an IUntypedProperty, its PropertyType is
      /// reported instead of the declared field or property type. This means the property getter
      /// runs on every call, and ReadFromXml uses the returned type to parse element text.
      /// </summary>
      [NotNull]
      public Type GetMemberType()
      {
        var val = GetMemberValueRaw();
        {
          var p = val as IUntypedProperty;
          if (p != null)
          {
            return p.PropertyType;
          }
        }

        {
          var prop = Member as FieldInfo;
          if (prop != null)
          {
            return prop.FieldType;
          }
        }

        {
          var prop = Member as PropertyInfo;
          if (prop != null)
          {
            return prop.PropertyType;
          }
        }
        throw new InvalidOperationException(string.Format("The member type “{0}” is not supported.", TypeEx.QuoteIfNeeded(Member.GetType())));
      }

      /// <summary>
      /// With a wrapper, the token is passed to its GetValue and the unwrapped content is returned.
      /// Otherwise the raw member value is returned unchanged.
      /// </summary>
      public object GetMemberValue([CanBeNull] object token)
      {
        var val = GetMemberValueRaw();
        var p = val as IUntypedProperty;
        return p == null ? val : p.GetValue(token);
      }

      //Do not return a wrapper - used for comparing default and user values
      public object GetMemberValueRaw()
      {
        {
          var prop = Member as FieldInfo;
          if (prop != null)
          {
            return prop.GetValue(Instance);
          }
        }

        {
          var prop = Member as PropertyInfo;
          if (prop != null)
          {
            return prop.GetValue(Instance, null);
          }
        }

        throw new InvalidOperationException(string.Format("The member type “{0}” is not supported.", TypeEx.QuoteIfNeeded(GetType())));
      }

      /// <summary>
      /// Only a non-null DefaultValue on the attribute counts. Members without one keep their
      /// current value in ApplyDefaults, and also in ReadFromXmlCore when no element is read for
      /// them.
      /// </summary>
      public bool HasDefaultValue()
      {
        return Attribute.DefaultValue != null;
      }

      /// <summary>
      /// The attribute converts its default against GetMemberType. On any failure the exception is
      /// logged and the member type's default value is returned, so callers that compare against or
      /// assign the default do not throw.
      /// </summary>
      public object ParseDefaultValue()
      {
        var memtype = GetMemberType();
        try
        {
          return Attribute.ParseDefaultValue(memtype);
        }
        catch (Exception ex)
        {
          Logger.LogException(string.Format("Could not read the default value for the {0}.", this), ex);
          return memtype.GetDefaultValue();
        }
      }

      /// <summary>
      /// Returns true when property was changed
      /// </summary>
      public bool SetMemberValue([CanBeNull] object value, [CanBeNull] object proptoken)
      {
        var val = GetMemberValueRaw();
        var prop = val as IUntypedProperty;
        if (prop != null)
        {
          return prop.SetValue(value, proptoken);
        }
        if (EqualsWithArrays(val, value))
        {
          return false;
        }
        SetMemberValueRaw(value);
        return true;
      }

      private void SetMemberValueRaw(object value)
      {
        {
          var prop = Member as FieldInfo;
          if (prop != null)
          {
            prop.SetValue(Instance, value);
            return;
          }
        }

        {
          var prop = Member as PropertyInfo;
          if (prop != null)
          {
            prop.SetValue(Instance, value, null);
            return;
          }
        }

        throw new InvalidOperationException(string.Format("The member type “{0}” is not supported.", TypeEx.QuoteIfNeeded(GetType())));
      }

      /// <summary>
      /// The exact type check means an instance of a derived class never equals an
      /// ExternalizableMember.
      /// </summary>
      public override bool Equals(
        [CanBeNull] object obj)
      {
        if (ReferenceEquals(null, obj))
        {
          return false;
        }
        if (ReferenceEquals(this, obj))
        {
          return true;
        }
        if (obj.GetType() != typeof(ExternalizableMember))
        {
          return false;
        }
        return Equals((ExternalizableMember)obj);
      }

      /// <summary>
      /// Hashing by Name keeps this consistent with Equals, which also compares only Name.
      /// </summary>
      public override int GetHashCode()
      {
        return Name.GetHashCode();
      }

      /// <summary>
      /// Used in log messages. GetMemberType can throw because it calls the getter, so the type
      /// falls back to "&lt;FAIL&gt;" and the exception is dropped rather than escaping from the
      /// logging path.
      /// </summary>
      public override string ToString()
      {
        string membname = Member != null ? StringUtil.QuoteIfNeeded(Member.Name) : "<NULL>";
        string membtype = "<FAIL>";
        try
        {
          membtype = TypeEx.QuoteIfNeeded(GetMemberType());
        }
        catch (Exception ex)
        {
          Logger.DropException(ex);
        }
        string classname = Instance != null ? TypeEx.QuoteIfNeeded(Instance.GetType()) : "<NULL>";
        return string.Format("Xml Externalizable Member {0} of type {1} in class {2}", membname, membtype, classname);
      }

      /// <summary>
      /// A null other sorts before any member. Non-null members order by String.CompareTo on Name,
      /// which is a culture-sensitive comparison.
      /// </summary>
      public int CompareTo([CanBeNull] ExternalizableMember other)
      {
        if (ReferenceEquals(other, null))
        {
          return 1;
        }
        return Name.CompareTo(other.Name);
      }

      public bool Equals([CanBeNull] ExternalizableMember other)
      {
        if (ReferenceEquals(null, other))
        {
          return false;
        }
        if (ReferenceEquals(this, other))
        {
          return true;
        }
        return Equals(other.Name, Name);
      }
    }

    /// <summary>
    /// Overwrites every marked member that declares a default with that parsed default. A failure
    /// on one member is logged and the loop continues with the next.
    /// </summary>
    public static void ApplyDefaults([NotNull] object externalizable)
    {
      ApplyDefaults(externalizable, null);
    }

    /// <summary>
    /// The token is forwarded to IUntypedProperty.SetValue for wrapped members and is not used
    /// otherwise.
    /// </summary>
    public static void ApplyDefaults([NotNull] object externalizable, [CanBeNull] object proptoken)
    {
      foreach (ExternalizableMember item in GetExternalizableMembers(externalizable))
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

    /// <summary>
    /// Root element of the streamed form. TryReadFromXml and the reader-based fill check for it by
    /// local name.
    /// </summary>
    public static string XmlExternalizableElementName = "XmlExternalizable";

    /// <summary>
    /// Root element inside the CDATA text written by WriteStreamToXml and expected by
    /// ReadStreamFromXml.
    /// </summary>
    public static readonly string XmlStreamElementName = "Stream";

    /// <summary>
    /// Element name for each array entry, in both the DOM and the streamed writers.
    /// </summary>
    private static readonly string XmlArrayItemElemName = "Item";
    /// <summary>
    /// Written only by the DOM writer: True marks a null value, and False marks an empty string or
    /// an array so that they are not read back as null.
    /// </summary>
    private static readonly string XmlIsNullAttrName = "IsNull";


    ///<summary>Reads an X{ml} serializable object</summary>
    ///<param name="reader">XmlReader to read from.</param>
    ///<param name="externalizable">Object whose properties are to be deserialized.</param>
    ///<remarks>Properties marked with member attribute XmlExternalizableAttribute (not Attribute) are read from the node tree.</remarks>
    public static void ReadFromXml([NotNull] XmlReader reader, [NotNull] object externalizable)
    {
      ReadFromXml(reader, externalizable, null);
    }

    ///<summary>Reads an X{ml} serializable object</summary>
    ///<param name="reader">XmlReader to read from.</param>
    ///<param name="externalizable">Object whose properties are to be deserialized.</param>
    ///<remarks>Properties marked with member attribute XmlExternalizableAttribute (not Attribute) are read from the node tree.</remarks>
    public static void ReadFromXml([NotNull] XmlReader reader, [NotNull] object externalizable, [CanBeNull] object proptoken)
    {
      // The externalizable argument is checked in ReadFromXmlCore, which also applies defaults
      // after the fill step.
      if (reader == null) throw new ArgumentNullException("reader");

      ReadFromXmlCore(externalizable, members =>
                                      ReadFromXml_FillMembersWithValues(reader, members), proptoken);
    }

    ///<summary>Reads an X{ml} serializable object from a DOM subtree</summary>
    ///<param name="parent">XmlElement to read from. Can be null, in this case, no deserialization is performed.</param>
    ///<param name="externalizable">Object whose properties are to be deserialized.</param>
    ///<remarks>Properties marked with member attribute XmlExternalizableAttribute (not Attribute) are read from DOM.</remarks>
    public static void ReadFromXml([CanBeNull] XmlElement parent, [NotNull] object externalizable)
    {
      ReadFromXml(parent, externalizable, null);
    }

    ///<summary>Reads an X{ml} serializable object from a DOM subtree</summary>
    ///<param name="parent">XmlElement to read from. Can be null, in this case, no deserialization is performed.</param>
    ///<param name="externalizable">Object whose properties are to be deserialized.</param>
    ///<remarks>Properties marked with member attribute XmlExternalizableAttribute (not Attribute) are read from DOM.</remarks>
    public static void ReadFromXml([CanBeNull] XmlElement parent, [NotNull] object externalizable, [CanBeNull] object proptoken)
    {
      // With a null parent the fill step reads nothing. ReadFromXmlCore still runs, so every
      // member that has a default is reset to it.
      ReadFromXmlCore(externalizable, members => ReadFromXml_FillMembersWithValues(parent, members), proptoken);
    }

    /// <summary>
    /// After the Stream root start tag has been consumed, the reader is moved to the first element,
    /// and action is invoked once per sibling element.
    /// </summary>
    public static void ReadStreamElementsFromXml([CanBeNull] XmlElement parent, [NotNull] Action<XmlReader> action)
    {
      ReadStreamFromXml(parent, reader =>
      {
        reader.ReadToElementStart();
        reader.ReadSiblingElements(action);
      });
    }

    /// <summary>
    /// Expects parent to hold exactly the single CDATA child produced by WriteStreamToXml. A null
    /// parent, zero children or several children return silently. A single child that is not CDATA
    /// makes the cast throw InvalidCastException.
    /// </summary>
    public static void ReadStreamFromXml([CanBeNull] XmlElement parent, [NotNull] Action<XmlReader> action)
    {
      if (action == null) throw new ArgumentNullException("action");
      if (parent == null) return;
      if (parent.ChildNodes.Count != 1) return;

      var node = (XmlCDataSection)parent.ChildNodes.Cast<XmlNode>().Single();
      // Whitespace-only text is treated as an empty stream and yields no call to action.
      if (node.Data.Trim().IsEmpty())
      {
        return;
      }

      // The reader is disposed when action returns, so action must finish all reading before it
      // returns.
      using (XmlReader reader = XmlReader.Create(new StringReader(node.Data)))
      {
        if (!reader.ReadToElementStart())
        {
          return;
        }
        if (reader.LocalName != XmlStreamElementName)
        {
          throw new InvalidOperationException(string.Format("The XML Stream contains a wrong root element. Expected: {0}, actual: {1}.", XmlStreamElementName, reader.LocalName));
        }
        // Consumes the Stream start tag, so action begins at the root's content.
        reader.ReadStartElement();
        action(reader);
      }
    }

    /// <summary>
    ///   XmlSerializer doesn't support serializing external structs by reference, so
    ///   you should use this helper for XML serialization. This method handles structs
    ///   by value, i.e. it accepts the given struct in ``externalized'' by an in-out parameter
    ///   and replaces the struct with the updated one at the end of the call.
    /// </summary>
    /// <seealso href="http://support.microsoft.com/kb/810238">Why must you use the ref keyword to serialize a struct object by using the XmlSerializer class in Visual C# .NET?</seealso>
    /// <param name = "parent">XmlElement to read from. Can be null, in this case, no deserialization is performed.</param>
    /// <param name = "externalizable">Struct object whose properties are to be deserialized. Output by reference.</param>
    public static void ReadStructFromXml<T>(XmlElement parent, ref T externalizable)
    where T : struct
    {
      ReadStructFromXml(parent, ref externalizable, null);
    }

    /// <summary>
    /// The struct is boxed into tmp so that reflection writes its fields into that single boxed
    /// copy. Unboxing afterwards copies the updated fields back into the caller's variable. Passing
    /// the struct directly would let each SetValue change a separate temporary copy.
    /// </summary>
    public static void ReadStructFromXml<T>(XmlElement parent, ref T externalizable, object proptoken)
    where T : struct
    {
      object tmp = externalizable;
      ReadFromXml(parent, tmp, proptoken);
      externalizable = (T)tmp;
    }

    public static void TryReadFromXml([NotNull] XmlReader reader, [NotNull] object externalizable)
    {
      TryReadFromXml(reader, externalizable, null);
    }

    /// <summary>
    /// Reads only when the reader is already on an XmlExternalizable element. Otherwise nothing
    /// happens, and unlike a null-parent ReadFromXml, no defaults are applied either.
    /// </summary>
    public static void TryReadFromXml([NotNull] XmlReader reader, [NotNull] object externalizable, [CanBeNull] object proptoken)
    {
      if (reader == null) throw new ArgumentNullException("reader");
      if (externalizable == null) throw new ArgumentNullException("externalizable");
      if (reader.NodeType == XmlNodeType.Element && reader.LocalName == XmlExternalizableElementName)
      {
        ReadFromXml(reader, externalizable, proptoken);
      }
    }

    /// <summary>
    /// Writes action's output as a separate XML document wrapped in a Stream element and stores the
    /// text as one CDATA child. The parent must be empty, so that ReadStreamFromXml later finds
    /// exactly that one child.
    /// </summary>
    public static void WriteStreamToXml([NotNull] XmlElement parent, [NotNull] Action<XmlWriter> action)
    {
      if (parent == null) throw new ArgumentNullException("parent");
      if (action == null) throw new ArgumentNullException("action");
      if (parent.ChildNodes.Count != 0) throw new InvalidOperationException(string.Format("Parent must be empty."));

      StringWriter sw = new StringWriter();
      var ws = XmlWriterEx.WriterSettings;
      // Without the declaration, the CDATA text begins directly with the Stream root, which
      // ReadStreamFromXml checks.
      ws.OmitXmlDeclaration = true;
      // Disposing the writer flushes everything into sw before sw.ToString() is read below.
      using (XmlWriter writer = XmlWriter.Create(sw, ws))
      {
        writer.InElement(XmlStreamElementName, () => action(writer));
      }

      parent.AppendChild(parent.OwnerDocument.CreateCDataSection(sw.ToString()));
    }

    /// <summary>Writes an X{ml} serializable object as a DOM subtree</summary>
    /// <param name="parent">XmlElement to serialize to. Can't be null.</param>
    /// <param name="externalizable">Object whose properties are to be serialized.</param>
    /// <remarks>Properties marked with member attribute XmlExternalizableAttribute (not Attribute) are added to DOM.</remarks>
    /// <exception cref="InvalidOperationException">Value type is not supported by XML external.</exception>
    public static void WriteToXml([NotNull] XmlElement parent, [NotNull] object externalizable)
    {
      WriteToXml(parent, externalizable, null);
    }

    /// <summary>Writes an X{ml} serializable object to an XML writer</summary>
    /// <param name="writer">XmlWriter to serialize to. Can't be null.</param>
    /// <param name="externalizable">Object whose properties are to be serialized.</param>
    /// <remarks>Properties marked with member attribute XmlExternalizableAttribute (not Attribute) are written.</remarks>
    /// <exception cref="InvalidOperationException">Value type is not supported by XML external.</exception>
    public static void WriteToXml([NotNull] XmlWriter writer, [NotNull] object externalizable)
    {
      WriteToXml(writer, externalizable, null);
    }

    /// <summary>
    /// Members using XmlSerializer throw inside the try, so they are logged and left out of DOM
    /// output. Values equal to the parsed default are not written, so a later read restores them
    /// from the default. For example, an int member with default "5" and value 5 produces no
    /// element.
    /// </summary>
    public static void WriteToXml([NotNull] XmlElement parent, [NotNull] object externalizable, object proptoken)
    {
      if (parent == null) throw new ArgumentNullException("parent");
      if (externalizable == null) throw new ArgumentNullException("externalizable");

      foreach (ExternalizableMember item in GetExternalizableMembers(externalizable))
      {
        try
        {
          if (item.Attribute.UseXmlSerializer)
          {
            throw new InvalidOperationException(string.Format("XML Serializer is not supported for DOM-based serialization. Use streaming serialization instead."));
          }
          object val = item.GetMemberValue(proptoken);
          if (!EqualsWithArrays(val, item.ParseDefaultValue()))
          {
            WriteToXml_Value(parent, item.Name, val);
          }
        }
        catch (Exception ex)
        {
          Logger.LogException(string.Format("Could not serialize the value of {0}.", item), ex);
        }
      }
    }

    /// <summary>
    /// All member elements go under one XmlExternalizable root, which the reader-based fill
    /// requires. Unlike the DOM overload, XmlSerializer members are supported here. A failure on
    /// one member is logged, and the remaining members are still written.
    /// </summary>
    public static void WriteToXml([NotNull] XmlWriter writer, [NotNull] object externalizable, object proptoken)
    {
      if (writer == null) throw new ArgumentNullException("writer");
      if (externalizable == null) throw new ArgumentNullException("externalizable");

      writer.InElement(XmlExternalizableElementName, () =>
                                                     {
                                                       foreach (ExternalizableMember item in GetExternalizableMembers(externalizable))
                                                       {
                                                         try
                                                         {
                                                           object val = item.GetMemberValue(proptoken);
                                                           if (!EqualsWithArrays(val, item.ParseDefaultValue()))
                                                           {
                                                             if (item.Attribute.UseXmlSerializer)
                                                             {
                                                               WriteToXml_XmlSerializerValue(writer, item, val);
                                                             }
                                                             else
                                                             {
                                                               WriteToXml_Value(writer, item.Name, val);
                                                             }
                                                           }
                                                         }
                                                         catch (Exception ex)
                                                         {
                                                           Logger.LogException(string.Format("Could not serialize the value of {0}.", item), ex);
                                                         }
                                                       }
                                                     });
    }

    // Comparing two float[] returns false in object.Equals. Hacked this way.
    static bool EqualsWithArrays(object o1, object o2)
    {
      if (o1 is Array)
      {
        return o2 is Array && ArrayUtil.Equals((Array)o1, (Array)o2);
      }
      else
      {
        return Equals(o1, o2);
      }
    }

    /// <summary>
    /// Scans public and non-public instance members of the runtime type and reads attributes with
    /// inherit set to true. A member with more than one attribute, or one rejected by
    /// ValidateMemberKind, is logged and skipped. The list is sorted, so output order follows Name.
    /// </summary>
    [NotNull]
    private static List<ExternalizableMember> GetExternalizableMembers([NotNull] object instance)
    {
      if (instance == null) throw new ArgumentNullException("instance");
      var ret = new List<ExternalizableMember>();
      foreach (var mbr in instance.GetType().GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
      {
        try
        {
          //Collect property and field info
          {
            object[] ats = mbr.GetCustomAttributes(typeof(XmlExternalizableAttribute), true);
            if (ats.Length <= 0)
            {
              continue;
            }
            // More than one XmlExternalizableAttribute on a member makes this throw, and the
            // member is skipped through the catch below.
            var at = (XmlExternalizableAttribute)ats.Single("WTF?", string.Format("Ambiguous XmlExternalizableAttribute on {0}::{1}.", instance.GetType().QuoteIfNeeded(), mbr.Name));
            ret.Add(new ExternalizableMember(instance, mbr, at));
          }
        }
        catch (Exception e)
        {
          Logger.LogException(e);
        }
      }
      ret.Sort();
      return ret;
    }

    /// <exception cref="InvalidOperationException">Parse failed.</exception>
    private static object ParseValue([NotNull] string value, [NotNull] Type targetType)
    {
      if (value == null)
      {
        throw new ArgumentNullException("value");
      }
      if (targetType == null)
      {
        throw new ArgumentNullException("targetType");
      }
      try
      {
        return TypeDescriptor.GetConverter(targetType).ConvertFromInvariantString(value);
      }
      catch (Exception ex)
      {
        throw new InvalidOperationException(string.Format("The target type “{0}” or its value “{1}” is not supported by XML externalization. {2}", targetType.AssemblyQualifiedName, value, ex.Message), ex);
      }
    }

    /// <summary>
    /// The root-element checks are outside any per-member try. A missing or misnamed root therefore
    /// escapes ReadFromXml before ReadFromXmlCore assigns anything, including defaults.
    /// </summary>
    private static void ReadFromXml_FillMembersWithValues([NotNull] XmlReader reader, [NotNull] IDictionary<string, ExternalizableMember> members)
    {
      if (reader == null) throw new ArgumentNullException("reader");
      if (members == null) throw new ArgumentNullException("members");

      var depth = reader.Depth; //To recover at the end of work
      reader.KeepDepth(delegate
                       {
                         //Find root element
                         if (!reader.ReadToElementStart(depth))
                         {
                           throw new InvalidOperationException(string.Format("Could find the settings root element, {0}.", XmlExternalizableElementName));
                         }
                         if (reader.LocalName != XmlExternalizableElementName)
                         {
                           throw new InvalidOperationException(string.Format("Could find the settings root element. Expected: {0}, found: {1}.", XmlExternalizableElementName, reader.LocalName));
                         }
                         reader.ReadElementChildren(reader2 =>
                                                    {
                                                      ExternalizableMember item;
                                                      // Child elements are matched to members by local
                                                      // name. If the same name appears twice, the later
                                                      // element's value replaces the earlier one in
                                                      // UserValue.
                                                      if (members.TryGetValue(reader2.LocalName, out item))
                                                      {
                                                        //Familiar property read
                                                        try
                                                        {
                                                          if (item.Attribute.UseXmlSerializer)
                                                          {
                                                            ReadFromXml_FillMembersWithValues_ValueXmlSerializer(reader2, item);
                                                          }
                                                          else
                                                          {
                                                            item.UserValue = ReadFromXml_FillMembersWithValues_Value(reader2, item.GetMemberType());
                                                          }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                          // After a failed element, UserValue stays
                                                          // DBNull.Value, so ReadFromXmlCore applies the
                                                          // default if the member has one.
                                                          Logger.LogException(string.Format("Could not deserialize the {0}.", item), ex);
                                                        }
                                                      }
                                                      else
                                                      {
                                                        // Elements that match no member are passed over and
                                                        // leave no trace.
                                                        reader2.Read(); //Move out obsolete node
                                                      }
                                                    });
                       });
    }

    /// <summary>
    /// A null parent reads nothing. Repeated child names follow last-wins, and a failure on one
    /// child leaves that member's UserValue as DBNull.Value.
    /// </summary>
    private static void ReadFromXml_FillMembersWithValues([CanBeNull] XmlElement parent, [NotNull] IDictionary<string, ExternalizableMember> members)
    {
      if (members == null) throw new ArgumentNullException("members");

      if (parent == null)
      {
        return;
      }

      parent.ChildElements().ForEach(child =>
                                     {
                                       ExternalizableMember item;
                                       if (members.TryGetValue(child.LocalName, out item))
                                       {
                                         //Familiar property read
                                         try
                                         {
                                           if (item.Attribute.UseXmlSerializer)
                                           {
                                             throw new InvalidOperationException(string.Format("XML Serializer is not supported for DOM-based serialization. Use streaming serialization instead."));
                                           }
                                           else
                                           {
                                             item.UserValue = ReadFromXml_FillMembersWithValues_Value(child, item.GetMemberType());
                                           }
                                         }
                                         catch (Exception ex)
                                         {
                                           Logger.LogException(string.Format("Failed to deserialize the {0}.", item), ex);
                                         }
                                       }
                                     });
    }

    [CanBeNull]
    private static object ReadFromXml_FillMembersWithValues_Value([NotNull] XmlReader reader, [NotNull] Type type)
    {
      if (reader == null) throw new ArgumentNullException("reader");
      if (type == null) throw new ArgumentNullException("type");

      // Must start on the member's element, because both branches consume that whole element.
      if (reader.NodeType != XmlNodeType.Element)
      {
        throw new InvalidOperationException(string.Format("Must be at the element start."));
      }
      // Each child element, whatever its name, is read recursively as the array's element type and
      // collected in order. Nested arrays therefore work the same way.
      if (type.IsArray) //Read array
      {
        Type typeArrayItem = type.GetElementType();
        ArrayList items = new ArrayList();
        reader.ReadElementChildren(reader2 => items.Add(ReadFromXml_FillMembersWithValues_Value(reader2, typeArrayItem)));
        return items.ToArray(typeArrayItem);
      }
      else
      {
        // Takes the element's text content. An empty element yields "", which is then handed to
        // the type converter.
        string val = reader.ReadElementString();
        return ParseValue(val, type);
      }
    }

    [CanBeNull]
    private static object ReadFromXml_FillMembersWithValues_Value([NotNull] XmlElement element, [NotNull] Type target)
    {
      if (element == null) throw new ArgumentNullException("element");
      if (target == null) throw new ArgumentNullException("target");

      // Decision order: an IsNull attribute wins, and "True" yields null while "False" falls
      // through to parsing. Without the attribute, an empty element with no text yields null,
      // unless the target is an array and the element carries a length attribute. For example, an
      // array written as <Arr IsNull="False"/> reads back as an empty array, not null.
      string value = element.InnerText;
      string isnull = element.GetAttribute(XmlIsNullAttrName).Trim();
      if (!isnull.IsEmpty())
      {
        if (isnull.ParseInvariantString<bool>())
        {
          return null;
        }
      }
      else if (value.IsEmpty() && element.IsEmpty)
      {
        if (!(target.IsArray && !element.GetAttribute("length").IsEmpty()))
        {
          return null;
        }
      }

      if (target.IsArray)
      {
        //Form the array itself
        Type elementType = target.GetElementType();
        //Collect non-null items
        return element.ChildElements().Select(itemelem => ReadFromXml_FillMembersWithValues_Value(itemelem, elementType)).Where(value2 => value2 != DBNull.Value).ToArrayOfType(elementType);
      }
      else
      {
        // Scalars parse InnerText, so an empty string marked with IsNull="False" converts from "".
        return ParseValue(value, target);
      }
    }

    /// <summary>
    /// The serializer's root name is item.Name, matching WriteToXml_XmlSerializerValue, so the
    /// member's element is the serializer's root. Failures are rethrown as
    /// InvalidOperationException and logged by the caller's per-member catch.
    /// </summary>
    private static void ReadFromXml_FillMembersWithValues_ValueXmlSerializer(XmlReader reader, ExternalizableMember item)
    {
      if (reader == null) throw new ArgumentNullException("reader");
      if (reader.NodeType != XmlNodeType.Element)
      {
        throw new InvalidOperationException(string.Format("Must be at the element start."));
      }

      Type membertype = item.GetMemberType();
      try
      {
        reader.ReadElement(readelem =>
                           {
                             var serializer = new XmlSerializer(membertype, new XmlRootAttribute(item.Name));
                             item.UserValue = serializer.Deserialize(readelem);
                           });
      }
      catch (Exception ex)
      {
        throw new InvalidOperationException(string.Format("XmlSerializer failed. {0}", ex.Message), ex);
      }
    }

    private static void ReadFromXmlCore([NotNull] object externalizable, [NotNull] Action<Dictionary<string, ExternalizableMember>> funcFillMembersWithValues, [CanBeNull] object proptoken)
    {
      if (externalizable == null) throw new ArgumentNullException("externalizable");
      if (funcFillMembersWithValues == null) throw new ArgumentNullException("funcFillMembersWithValues");

      // Members are keyed by Name, so two members sharing a name make ToDictionary throw
      // ArgumentException before any XML is read.
      Dictionary<string, ExternalizableMember> members = GetExternalizableMembers(externalizable).ToDictionary(item => item.Name);
      funcFillMembersWithValues(members);
      // Runs only after all XML has been read. A member with no read value takes its default if it
      // has one. A member with neither keeps its current value, and this SetMemberValue call is
      // not inside a try.
      foreach (ExternalizableMember item in members.Values)
      {
        if (item.UserValue == DBNull.Value && item.HasDefaultValue())
        {
          item.UserValue = item.ParseDefaultValue();
        }
        if (item.UserValue != DBNull.Value)
        {
          item.SetMemberValue(item.UserValue, proptoken);
        }
      }
    }

    /// <summary>
    /// Null values become an empty element with IsNull="True". Arrays get IsNull="False" and one
    /// Item child per entry, written recursively, so null entries survive as IsNull="True" items.
    /// </summary>
    private static void WriteToXml_Value([NotNull] XmlElement parent, string name, object val)
    {
      if (parent == null) throw new ArgumentNullException("parent");

      if (val == null)
      {
        XmlElement node = parent.OwnerDocument.CreateElement(name);
        parent.AppendChild(node);
        node.SetAttribute(XmlIsNullAttrName, true.ToInvariantString());
      }
      else if (val.GetType().IsArray)
      {
        //Array handling
        XmlElement node = parent.CreateElement(name);
        node.SetAttribute(XmlIsNullAttrName, false.ToInvariantString());
        // Only rank-one arrays are written; multidimensional arrays throw, which the caller logs.
        if (val.GetType().GetArrayRank() != 1)
        {
          throw new InvalidOperationException(string.Format("Only one-dimensional arrays are supported for serialization."));
        }
        foreach (object item in ((Array)val))
        {
          WriteToXml_Value(node, XmlArrayItemElemName, item);
        }
      }
      else
      {
        // Scalars are stored as invariant strings. An empty result is marked IsNull="False", so
        // the reader returns "" instead of null.
        string strval = val.ToInvariantString();
        XmlElement node = parent.CreateLeafElementWithValue(name, strval);
        if (strval.IsEmpty())
        {
          node.SetAttribute(XmlIsNullAttrName, false.ToInvariantString());
        }
      }
    }

    /// <summary>
    /// Null values produce no element at all, so on reading such a member is treated as unread and
    /// gets its default if it has one. Null array entries are skipped as well. For example, new
    /// int[]{1,2} becomes
    /// &lt;Name&gt;&lt;Item&gt;1&lt;/Item&gt;&lt;Item&gt;2&lt;/Item&gt;&lt;/Name&gt;.
    /// </summary>
    private static void WriteToXml_Value([NotNull] XmlWriter writer, string name, object val)
    {
      if (writer == null) throw new ArgumentNullException("writer");

      if (val == null)
      {
        return;
      }
      if (val.GetType().IsArray)
      {
        //Use array serializer
        if (val.GetType().GetArrayRank() != 1)
        {
          throw new InvalidOperationException(string.Format("Serialization of multidimensional arrays is not supported."));
        }
        writer.InElement(name, delegate
                               {
                                 ((Array)val).Cast<object>().ForEach(item => WriteToXml_Value(writer, XmlArrayItemElemName, item));
                               });
      }
      else
      {
        writer.WriteElementString(name, val.ToInvariantString());
      }
    }

    /// <summary>
    /// Reached only for values that differ from the parsed default, so a null here means a null
    /// that differs from a non-null default, which this path rejects. The serializer uses
    /// GetMemberType rather than the value's runtime type, with item.Name as the root element name.
    /// </summary>
    private static void WriteToXml_XmlSerializerValue([NotNull] XmlWriter writer, [NotNull] ExternalizableMember item, [NotNull] object value)
    {
      if (writer == null) throw new ArgumentNullException("writer");
      if (item == null) throw new ArgumentNullException("item");
      if (value == null) throw new ArgumentNullException("value", "Non-default Null values are not supported for XmlSerializer members.");

      Type membertype = item.GetMemberType();
      try
      {
        var serializer = new XmlSerializer(membertype, new XmlRootAttribute(item.Name));
        serializer.Serialize(writer, value);
      }
      catch (Exception ex)
      {
        throw new InvalidOperationException(string.Format("XmlSerializer failed. {0}", ex.Message), ex);
      }
    }
  }
}
