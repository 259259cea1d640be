// Stand-in for the XML-RPC client library CookComputing.XmlRpc (not to be had here): writes a <methodCall> and reads a
// <methodResponse> (a <fault> is thrown as XmlRpcFaultException). Values: string, int, i8, boolean, double,
// dateTime.iso8601, base64 (byte[]), array (arrays and other sequences), struct (XmlRpcStruct and other dictionaries,
// and any other struct or class by its public fields and properties, named by XmlRpcMember where given; null members
// are left out, as XML-RPC has no null).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;

namespace CookComputing.XmlRpc
{
  internal static class XmlRpcSerializer
  {
    private const string DateTimeFormat = "yyyyMMdd'T'HH':'mm':'ss";

    private static readonly string[] ourDateTimeFormats =
      {
        DateTimeFormat, "yyyyMMdd'T'HH':'mm':'ss'Z'", "yyyyMMdd'T'HHmmss", "yyyy'-'MM'-'dd'T'HH':'mm':'ss",
        "yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'"
      };

    public static byte[] SerializeRequest(string methodName, object[] parameters, Encoding encoding)
    {
      var settings = new XmlWriterSettings { Encoding = encoding };
      using (var stream = new MemoryStream())
      {
        using (var writer = XmlWriter.Create(stream, settings))
        {
          writer.WriteStartDocument();
          writer.WriteStartElement("methodCall");
          writer.WriteElementString("methodName", methodName);
          writer.WriteStartElement("params");
          foreach (var parameter in parameters ?? new object[0])
          {
            writer.WriteStartElement("param");
            WriteValue(writer, parameter);
            writer.WriteEndElement();
          }
          writer.WriteEndElement();
          writer.WriteEndElement();
          writer.WriteEndDocument();
        }
        return stream.ToArray();
      }
    }

    private static void WriteValue(XmlWriter writer, object value)
    {
      if (value == null)
        throw new ArgumentException("XML-RPC has no null value: a parameter or an array item is null.");
      writer.WriteStartElement("value");
      if (value is string)
        writer.WriteElementString("string", (string) value);
      else if (value is int)
        writer.WriteElementString("i4", ((int) value).ToString(CultureInfo.InvariantCulture));
      else if (value is long)
        writer.WriteElementString("i8", ((long) value).ToString(CultureInfo.InvariantCulture));
      else if (value is bool)
        writer.WriteElementString("boolean", (bool) value ? "1" : "0");
      else if (value is double)
        writer.WriteElementString("double", ((double) value).ToString("R", CultureInfo.InvariantCulture));
      else if (value is DateTime)
        writer.WriteElementString("dateTime.iso8601", ((DateTime) value).ToString(DateTimeFormat, CultureInfo.InvariantCulture));
      else if (value is byte[])
        writer.WriteElementString("base64", Convert.ToBase64String((byte[]) value));
      else if (value is IDictionary)
      {
        writer.WriteStartElement("struct");
        foreach (DictionaryEntry entry in (IDictionary) value)
          WriteMember(writer, entry.Key.ToString(), entry.Value);
        writer.WriteEndElement();
      }
      else if (value is IEnumerable)
      {
        writer.WriteStartElement("array");
        writer.WriteStartElement("data");
        foreach (var item in (IEnumerable) value)
          WriteValue(writer, item);
        writer.WriteEndElement();
        writer.WriteEndElement();
      }
      else
      {
        writer.WriteStartElement("struct");
        foreach (var member in value.GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance))
        {
          var field = member as FieldInfo;
          var property = member as PropertyInfo;
          if (field != null)
            WriteMember(writer, WireName(member), field.GetValue(value));
          else if (property != null && property.CanRead && property.GetIndexParameters().Length == 0)
            WriteMember(writer, WireName(member), property.GetValue(value, null));
        }
        writer.WriteEndElement();
      }
      writer.WriteEndElement();
    }

    private static void WriteMember(XmlWriter writer, string name, object value)
    {
      if (value == null)
        return;
      writer.WriteStartElement("member");
      writer.WriteElementString("name", name);
      WriteValue(writer, value);
      writer.WriteEndElement();
    }

    private static string WireName(MemberInfo member)
    {
      var attribute = (XmlRpcMemberAttribute) Attribute.GetCustomAttribute(member, typeof (XmlRpcMemberAttribute));
      return attribute != null ? attribute.Member : member.Name;
    }

    /// <summary>
    /// Reads a methodResponse; its value is converted to returnType (null for void).
    /// </summary>
    public static object DeserializeResponse(Stream stream, Type returnType)
    {
      var document = new XmlDocument { XmlResolver = null };
      document.Load(stream);
      var root = document.DocumentElement;
      if (root == null || root.Name != "methodResponse")
        throw new XmlException("The response is no XML-RPC methodResponse.");

      var fault = root["fault"];
      if (fault != null)
      {
        var faultStruct = (XmlRpcStruct) ReadValue(Child(fault, "value"), typeof (XmlRpcStruct));
        var faultCode = faultStruct["faultCode"];
        throw new XmlRpcFaultException(faultCode is int ? (int) faultCode : 0, faultStruct["faultString"] as string);
      }

      var parameters = root["params"];
      var parameter = parameters != null ? parameters["param"] : null;
      if (returnType == typeof (void))
        return null;
      if (parameter == null)
        throw new XmlException("The methodResponse holds no value.");
      return ReadValue(Child(parameter, "value"), returnType);
    }

    private static XmlElement Child(XmlElement element, string name)
    {
      var child = element[name];
      if (child == null)
        throw new XmlException("<" + element.Name + "> lacks <" + name + ">.");
      return child;
    }

    private static object ReadValue(XmlElement valueElement, Type type)
    {
      XmlElement typed = null;
      foreach (XmlNode node in valueElement.ChildNodes)
      {
        typed = node as XmlElement;
        if (typed != null)
          break;
      }
      // A value without a type element is a string.
      if (typed == null)
        return Expect(valueElement.InnerText, type, "string");

      var text = typed.InnerText;
      switch (typed.Name)
      {
        case "string":
          return Expect(text, type, typed.Name);
        case "i4":
        case "int":
          return Expect(int.Parse(text.Trim(), CultureInfo.InvariantCulture), type, typed.Name);
        case "i8":
          return Expect(long.Parse(text.Trim(), CultureInfo.InvariantCulture), type, typed.Name);
        case "boolean":
          return Expect(text.Trim() == "1", type, typed.Name);
        case "double":
          return Expect(double.Parse(text.Trim(), CultureInfo.InvariantCulture), type, typed.Name);
        case "dateTime.iso8601":
          return Expect(DateTime.ParseExact(text.Trim(), ourDateTimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None), type, typed.Name);
        case "base64":
          return Expect(Convert.FromBase64String(text.Trim()), type, typed.Name);
        case "nil":
          if (type.IsValueType && type != typeof (void))
            throw new InvalidCastException("The response holds nil where " + type + " is expected.");
          return null;
        case "array":
          return ReadArray(typed, type);
        case "struct":
          return ReadStruct(typed, type);
        default:
          throw new XmlException("Unknown XML-RPC value type <" + typed.Name + ">.");
      }
    }

    private static object Expect(object value, Type type, string wireType)
    {
      if (type == typeof (object) || type == typeof (void) || type.IsInstanceOfType(value))
        return value;
      throw new InvalidCastException("The response holds " + wireType + " where " + type + " is expected.");
    }

    private static object ReadArray(XmlElement arrayElement, Type type)
    {
      Type itemType;
      if (type.IsArray)
        itemType = type.GetElementType();
      else if (type == typeof (object) || type == typeof (void))
        itemType = typeof (object);
      else
        throw new InvalidCastException("The response holds an array where " + type + " is expected.");

      var items = new ArrayList();
      foreach (XmlNode node in Child(arrayElement, "data").ChildNodes)
      {
        var itemElement = node as XmlElement;
        if (itemElement != null && itemElement.Name == "value")
          items.Add(ReadValue(itemElement, itemType));
      }
      var array = Array.CreateInstance(itemType, items.Count);
      items.CopyTo(array);
      return array;
    }

    private static object ReadStruct(XmlElement structElement, Type type)
    {
      if (type.IsAssignableFrom(typeof (XmlRpcStruct)) || type == typeof (void))
      {
        var result = new XmlRpcStruct();
        foreach (var member in Members(structElement))
          result[member.Key] = ReadValue(member.Value, typeof (object));
        return result;
      }
      if (type.IsPrimitive || type == typeof (string) || type.IsArray)
        throw new InvalidCastException("The response holds a struct where " + type + " is expected.");

      // Boxed, so that fields of a value type can be set.
      var instance = Activator.CreateInstance(type);
      foreach (var member in Members(structElement))
      {
        foreach (var target in type.GetMembers(BindingFlags.Public | BindingFlags.Instance))
        {
          if (WireName(target) != member.Key)
            continue;
          var field = target as FieldInfo;
          var property = target as PropertyInfo;
          if (field != null)
            field.SetValue(instance, ReadValue(member.Value, field.FieldType));
          else if (property != null && property.CanWrite)
            property.SetValue(instance, ReadValue(member.Value, property.PropertyType), null);
        }
      }
      return instance;
    }

    private static IEnumerable<KeyValuePair<string, XmlElement>> Members(XmlElement structElement)
    {
      foreach (XmlNode node in structElement.ChildNodes)
      {
        var member = node as XmlElement;
        if (member == null || member.Name != "member")
          continue;
        yield return new KeyValuePair<string, XmlElement>(Child(member, "name").InnerText, Child(member, "value"));
      }
    }
  }
}
