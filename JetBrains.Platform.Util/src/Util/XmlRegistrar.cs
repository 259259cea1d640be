/*
 * Loads an XML registry description once, at construction. Each Register or Unregister call
 * rebuilds a tree of keys and values from it. Every child element of the document root names a
 * hive, and each element under a hive becomes a top-level key whose nested key and val elements
 * form its subtree. Attribute text passes through ActualizeString, which replaces {name}
 * placeholders using the substitution dictionary. An element whose condition attribute resolves to
 * the undefined marker is skipped along with its whole subtree. Register creates keys and sets
 * values; Unregister deletes values and, for keys marked deletable, whole key trees.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using JetBrains.Annotations;
using Microsoft.Win32;

namespace JetBrains.Util
{
  public class XmlRegistrar
  {
    /// <summary>
    /// Placeholders are delimited by braces. A '/' makes the next brace or slash literal.
    /// </summary>
    private const char PARAM_START = '{';
    private const char PARAM_END = '}';
    private const char ESCAPE = '/';
    private const string KEY_ELEMENT = "key";
    private const string VAL_ELEMENT = "val";
    private const string NAME_ATTR = "name";
    private const string VALUE_ATTR = "value";
    private const string TYPE_ATTR = "type";
    private const string DELETE_ATTR = "delete";
    private const string CONDITION_ATTR = "condition";

    private const string BINARY = "BINARY";
    private const string DWORD = "DWORD";
    private const string STRING = "STRING";

    /// <summary>
    /// Stands in for any parameter name missing from the dictionary; EvaluateCondition compares a
    /// whole resolved condition against it.
    /// </summary>
    private const string UNDEFINED_VALUE = "!UNDEFINED!";

    /// <summary>
    /// Maps parameter names to replacement text. StringDictionary looks keys up case-insensitively.
    /// </summary>
    private readonly StringDictionary myParameterSubstitutions;
    private readonly XmlDocument myXmlDocument;

    private static void ThrowFormatException(char unexpectedChar)
    {
      throw new FormatException(string.Format("Symbol {0} unexpected", unexpectedChar));
    }

    /// <summary>
    /// Returns null when the element's condition fails. The condition is checked before the type,
    /// so a skipped element with an unknown type never throws. A missing type attribute reads as ""
    /// and means STRING.
    /// </summary>
    private RegistryValue GetRegistryValue(XmlElement xmlElement)
    {
      RegistryValueType type;

      string typeString = xmlElement.GetAttribute(TYPE_ATTR);
      string condition = xmlElement.GetAttribute(CONDITION_ATTR);
      if (condition != string.Empty &&  !EvaluateCondition(condition))
        return null;

      switch (typeString)
      {
        case STRING:
        case "":
          type = RegistryValueType.STRING;
          break;
        case BINARY:
          type = RegistryValueType.BINARY;
          break;
        case DWORD:
          type = RegistryValueType.DWORD;
          break;
        default:
          throw new ArgumentException(string.Format("Invalid registry type {0}", typeString));
      }

      string name = ActualizeString(xmlElement.GetAttribute(NAME_ATTR));
      string strValue = ActualizeString(xmlElement.GetAttribute(VALUE_ATTR));
      return new RegistryValue(name, strValue, type);
    }

    /// <summary>
    /// The condition holds unless the entire resolved text equals the marker. For example, "{X}"
    /// with X undefined gives "!UNDEFINED!" and is false, while "a{X}" gives "a!UNDEFINED!" and is
    /// true.
    /// </summary>
    private bool EvaluateCondition(string condition)
    {
      string actualizedString = ActualizeString(condition);
      return actualizedString != UNDEFINED_VALUE;
    }

    /// <summary>
    /// The deletable flag only propagates downward: once a key has delete="true", every descendant
    /// is deletable, and a child cannot clear the flag. Children are resolved only when this
    /// element's condition passes.
    /// </summary>
    [CanBeNull]
    private RegistryNode GetRegistryNode(XmlElement xmlElement, bool deletable)
    {
      string name = ActualizeString(xmlElement.GetAttribute(NAME_ATTR));
      string deleteString = xmlElement.GetAttribute(DELETE_ATTR);
      string condition = xmlElement.GetAttribute(CONDITION_ATTR);
      if (condition != string.Empty && !EvaluateCondition(condition))
        return null;
      if (deleteString.Equals("TRUE", StringComparison.OrdinalIgnoreCase))
        deletable = true;
      var node = new RegistryNode(name, deletable);

      // SelectNodes with a bare name matches only direct child elements of that name, in document
      // order.
      foreach (XmlElement ke in xmlElement.SelectNodes(KEY_ELEMENT))
      {
        RegistryNode childNode = GetRegistryNode(ke, deletable);
        if (childNode != null)
          node.AddChild(childNode);
      }

      foreach (XmlElement ve in xmlElement.SelectNodes(VAL_ELEMENT))
      {
        RegistryValue value = GetRegistryValue(ve);
        if (value != null)
        node.AddValue(value);
      }

      return node;
    }

    private RegistryDataInfo[] GetRegistryDataInfos()
    {
      var result = new List<RegistryDataInfo>();
      foreach (XmlNode xmlNode in myXmlDocument.DocumentElement.ChildNodes)
      {
        var xmlElement = xmlNode as XmlElement;
        if (xmlElement != null)
        {
          string rootKeyString = ActualizeString(xmlElement.GetAttribute(NAME_ATTR));
          RegistryKey key;
          // The hive name is resolved after substitution. An unknown name throws ArgumentException
          // before any registry change, because every hive is parsed before Register or Unregister
          // touches the registry.
          switch (rootKeyString)
          {
            case "HKCU":
              key = Registry.CurrentUser;
              break;
            case "HKLM":
              key = Registry.LocalMachine;
              break;
            case "HKU":
              key = Registry.Users;
              break;
            case "HKCR":
              key = Registry.ClassesRoot;
              break;
            default:
              throw new ArgumentException(string.Format("Can't locate registry root {0}", rootKeyString));
          }
          // Any element under a hive is treated as a key, whatever its element name.
          foreach (XmlNode childNode in xmlNode.ChildNodes)
          {
            var childElement = childNode as XmlElement;
            if (childElement != null)
            {
              RegistryNode node = GetRegistryNode(childElement, false);
              if (node != null)
                result.Add(new RegistryDataInfo(node, key));
            }
          }
        }
      }
      return result.ToArray();
    }

    /// <summary>
    /// A single pass with two flags: inString collects a parameter name between braces, and
    /// inEscapeMode makes the next brace or slash literal. Traces: "a{P}b" with P=x gives "axb";
    /// "//" gives "/"; "/{" gives "{"; "{{" and a lone "}" throw FormatException. A slash before
    /// any other character is dropped, so "/a" gives "a".
    /// </summary>
    private string ActualizeString(string inputString)
    {
      var resultString = new StringBuilder(inputString.Length);
      var paramName = new StringBuilder(5);
      bool inString = false;
      bool inEscapeMode = false;
      for (int i = 0; i < inputString.Length; i++)
      {
        char cl = inputString[i];
        switch (cl)
        {
          case PARAM_START:
            if (!inEscapeMode)
            {
              if (inString)
                ThrowFormatException(PARAM_START);
              else
                inString = true;
            }
            else
              if (inString)
              ThrowFormatException(PARAM_START);
            else
              resultString.Append(cl);
            // Every brace, literal or not, ends escape mode.
            inEscapeMode = false;
            break;
          case PARAM_END:
            if (!inEscapeMode)
            {
              if (inString == false)
                ThrowFormatException(PARAM_END);
              else
              {
                string name = paramName.ToString();
                paramName.Length = 0;
                // The StringDictionary indexer yields null for an unknown name, and that null is
                // replaced by the marker.
                string value = myParameterSubstitutions[name];
                value = value ?? UNDEFINED_VALUE;
                resultString.Append(value);
                inString = false;
              }
            }
            else
              resultString.Append(cl);
            inEscapeMode = false;
            break;
          case ESCAPE:
            if (inEscapeMode)
            {
              resultString.Append(cl);
              inEscapeMode = false;
            }
            else
              inEscapeMode = true;
            break;
          default:
            inEscapeMode = false;
            if (inString)
              paramName.Append(cl);
            else
              resultString.Append(cl);
            break;
        }
      }
      return resultString.ToString();
    }

    /// <summary>
    /// The whole document is parsed here, so malformed XML fails in the constructor and not in
    /// Register.
    /// </summary>
    public XmlRegistrar(StringDictionary parameterSubstitutions, TextReader textReader)
    {
      if (parameterSubstitutions == null)
        throw new ArgumentNullException("parametersSubstitutions");
      if (textReader == null)
        throw new ArgumentNullException("textReader");
      myParameterSubstitutions = parameterSubstitutions;
      myXmlDocument = new XmlDocument();
      using (var xmlReader = XmlReader.Create(textReader))
        myXmlDocument.Load(xmlReader);
    }

    /// <summary>
    /// The full tree is built before any write, so substitution, format and hive errors throw with
    /// the registry untouched. Value conversion errors, such as a BINARY value or an unparsable
    /// DWORD, throw mid-way, after earlier keys were already written.
    /// </summary>
    public void Register()
    {
      RegistryDataInfo[] registryDataInfos = GetRegistryDataInfos();
      foreach (RegistryDataInfo info in registryDataInfos)
      {
        info.RegistryNode.Register(info.RegistryKey);
      }
    }

    /// <summary>
    /// Conditions and substitutions are evaluated again here, so the same dictionary values are
    /// needed to reach the keys that Register created.
    /// </summary>
    public void Unregister()
    {
      RegistryDataInfo[] registryDataInfos = GetRegistryDataInfos();
      foreach (RegistryDataInfo info in registryDataInfos)
      {
        info.RegistryNode.Unregister(info.RegistryKey);
      }
    }

    private enum RegistryValueType
    {
      STRING,
      BINARY,
      DWORD
    }

    /// <summary>
    /// Keeps the resolved name and text of a registry value. The text is converted to its typed
    /// form only when it is written.
    /// </summary>
    private class RegistryValue
    {
      private readonly string myName;
      private readonly string myStrValue;
      private readonly RegistryValueType myType;

      public RegistryValue(string name, string strValue, RegistryValueType type)
      {
        myName = name;
        myStrValue = strValue;
        myType = type;
      }

      public string Name
      {
        get { return myName; }
      }

      public string StrValue
      {
        get { return myStrValue; }
      }

      public RegistryValueType Type
      {
        get { return myType; }
      }

      /// <summary>
      /// A DWORD is always parsed as hexadecimal, with an optional "0x" prefix, so "0x10" and "10"
      /// both give 16, and "FFFFFFFF" gives -1. A string value is passed to SetValue as a string,
      /// and an int as an int.
      /// </summary>
      private object GetValue()
      {
        switch (myType)
        {
          case RegistryValueType.STRING:
            return myStrValue;
          case RegistryValueType.BINARY:
            throw new NotSupportedException("Binary values are not currently supported");
          case RegistryValueType.DWORD:
            string intValue = myStrValue.StartsWith("0x") ? myStrValue.Substring(2) : myStrValue;
            return int.Parse(intValue, NumberStyles.HexNumber);
        }
        Logger.Fail("Unknown RegistryValueType: {0}", myType);
        return null;
      }

      public void Register(RegistryKey registryKey)
      {
        registryKey.SetValue(myName, GetValue());
      }

      public void Unregister(RegistryKey registryKey)
      {
        // Passing false makes a missing value a no-op instead of an exception.
        registryKey.DeleteValue(myName, false);
      }
    }

    /// <summary>
    /// One registry key: the key's name, its child keys and values in document order, and whether
    /// Unregister removes the key itself.
    /// </summary>
    private class RegistryNode
    {
      private readonly List<RegistryNode> myChildNodes = new List<RegistryNode>();
      private readonly bool myIsDeletable;
      private readonly string myName;
      private readonly List<RegistryValue> myValues = new List<RegistryValue>();

      public RegistryNode(string name, bool deletable)
      {
        myName = name;
        myIsDeletable = deletable;
      }

      public bool IsDeletable
      {
        get { return myIsDeletable; }
      }

      public string Name
      {
        get { return myName; }
      }

      public RegistryNode[] GetChildNodes()
      {
        return myChildNodes.ToArray();
      }

      public RegistryValue[] GetValues()
      {
        return myValues.ToArray();
      }

      public RegistryNode AddChild(RegistryNode childNode)
      {
        myChildNodes.Add(childNode);
        return childNode;
      }

      public RegistryValue AddValue(RegistryValue registryValue)
      {
        myValues.Add(registryValue);
        return registryValue;
      }

      /// <summary>
      /// CreateSubKey opens the key if it already exists or creates it. Child keys are written
      /// before this key's values, and the handle is closed when the work is done.
      /// </summary>
      public void Register(RegistryKey parentKey)
      {
        using(RegistryKey registryKey = parentKey.CreateSubKey(myName))
        {
          foreach(RegistryNode childNode in myChildNodes)
          {
            childNode.Register(registryKey);
          }
          foreach(RegistryValue value in myValues)
          {
            value.Register(registryKey);
          }
        }
      }

      /// <summary>
      /// A missing key is skipped without error. Children and values are removed first; then, if
      /// deletable, the whole key tree is deleted through the parent. An InvalidOperationException
      /// from that delete is ignored, so sibling keys still get processed.
      /// </summary>
      public void Unregister(RegistryKey parentKey)
      {
        RegistryKey key = parentKey.OpenSubKey(myName, true);
        if (key != null)
        {
          using (key)
          {
            foreach (RegistryNode childNode in myChildNodes)
            {
              childNode.Unregister(key);
            }
            foreach (RegistryValue value in myValues)
            {
              value.Unregister(key);
            }
            if (IsDeletable)
            {
              try
              {
                parentKey.DeleteSubKeyTree(myName);
              }
              catch (InvalidOperationException)
              {
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Pairs a top-level key tree with the hive it is written under.
    /// </summary>
    private class RegistryDataInfo
    {
      public readonly RegistryKey RegistryKey;
      public readonly RegistryNode RegistryNode;

      public RegistryDataInfo(RegistryNode registryNode, RegistryKey registryKey)
      {
        RegistryNode = registryNode;
        RegistryKey = registryKey;
      }
    }
  }
}
