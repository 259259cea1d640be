/*
 * Defines the response base type and builds typed responses from server XML by reflection.
 * CreateResponse picks the concrete class from the root element's name in this namespace and
 * creates it from the executing assembly. It then fills each public field whose lower-camel name
 * matches a child element, converting the text by field type. Any failure while parsing becomes an
 * ERROR response with salt -1. Error and NetworkError build a blank instance and set the three
 * base fields through reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Remoting;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.UI.Application.LicenseServerSupport {
  public class AbstractResponse {
    public readonly ResponseCode ResponseCode;
    public readonly long Salt;
    public readonly string Message;

    public AbstractResponse() {
    }

    public AbstractResponse(ResponseCode responseCode, string message, long salt) {
      ResponseCode = responseCode;
      Salt = salt;
      Message = message;
    }

    /// <summary>
    /// Splits tab-separated pairs at the first '=', so values may contain '='; "a=1\tb=x=y" gives
    /// a→"1" and b→"x=y". Parts without '=' are skipped, null gives an empty map, and a repeated
    /// key makes Dictionary.Add throw.
    /// </summary>
    public static Dictionary<string, string> ParseTicketProperties(string ticketProperties) {
      Dictionary<string, string> result = new Dictionary<string, string>();
      if (ticketProperties == null) {
        return result;
      }

      string[] splits = ticketProperties.Split(new[] { '\t' });
      for (int i = 0; i < splits.Length; i++) {
        int index = splits[i].IndexOf('=');
        if (index >= 0) {
          string key = splits[i].Substring(0, index);
          string value = splits[i].Substring(index + 1);
          result.Add(key, value);
        }
      }

      return result;
    }

    [NotNull]
    public static Response CreateResponse<Response>(string xml) where Response : AbstractResponse {
      Response response;
      response = null;
      try {
        XmlDocument document = new XmlDocument();
        document.LoadXml(xml);

        XmlElement rootElement = document.DocumentElement;

        // The class name is this type's namespace with its trailing dot plus the root name; a root
        // named GetPermanentActivationResponse resolves to that class in this namespace.
        string responseClassName =
          typeof(AbstractResponse).FullName.Substring(0, typeof(AbstractResponse).FullName.LastIndexOf('.') + 1) +
          rootElement.Name;

        // create instance of specified class
        ObjectHandle objectHandle =
          Activator.CreateInstance(Assembly.GetExecutingAssembly().FullName, responseClassName);
        if (objectHandle == null) {
          return Error<Response>("Failed to load class " + responseClassName, -1);
        }

        // A root that names a class which is not a Response throws InvalidCastException here,
        // which the catch below turns into an error response.
        response = (Response)objectHandle.Unwrap();

        // fill fields with data
        foreach (FieldInfo field in response.GetType().GetFields()) {
          // Inherited fields are included, so ResponseCode is read from a child named
          // responseCode; a field with no matching child keeps its default.
          XmlNode itemElement = rootElement.SelectSingleNode(ConvertFieldName(field.Name));
          if (itemElement != null) {
            string valueAsString = itemElement.InnerText;
            field.SetValue(response, ConvertValue(field.FieldType, valueAsString));
          }
        }
      } catch (Exception e) {
        // The exception message becomes the response Message.
        response = Error<Response>(e.Message, -1);
      }

      return response;
    }

    /// <summary>
    /// Parsing uses the current culture, and a field of any other type throws, which turns the
    /// whole response into an error.
    /// </summary>
    private static object ConvertValue(Type type, string value) {
      if (type == typeof(Int32)) {
        return Int32.Parse(value);
      }
      if (type == typeof(Int64)) {
        return Int64.Parse(value);
      }
      if (type == typeof(String)) {
        return value;
      }
      if (type == typeof(ResponseCode)) {
        return StringEx.ToEnum<ResponseCode>(value, false);
      }
      throw new Exception("Unexpected type: " + type);
    }

    public static string ConvertFieldName(string fieldName) {
      // Lowercases only the first character, so "ProductFamilyId" becomes "productFamilyId"; an
      // empty name throws.
      return char.ToLower(fieldName[0]) + fieldName.Substring(1);
    }

    public static Response Error<Response>(string message, long salt) where Response : AbstractResponse {
      // Needs a public parameterless constructor; the readonly fields are written through
      // reflection after construction.
      Response response = (Response)Activator.CreateInstance(typeof(Response));
      response.GetType().GetField("Salt").SetValue(response, salt);
      response.GetType().GetField("Message").SetValue(response, message);
      response.GetType().GetField("ResponseCode").SetValue(response, ResponseCode.ERROR);

      return response;
    }

    /// <summary>
    /// Same as Error except the code is NETWORK_ERROR, which lets callers tell failed connections
    /// apart from bad replies.
    /// </summary>
    public static Response NetworkError<Response>(string message, long salt) where Response : AbstractResponse {
      Response response = (Response)Activator.CreateInstance(typeof(Response));
      response.GetType().GetField("Salt").SetValue(response, salt);
      response.GetType().GetField("Message").SetValue(response, message);
      response.GetType().GetField("ResponseCode").SetValue(response, ResponseCode.NETWORK_ERROR);

      return response;
    }
  }
}
