/*
 * Extension helpers over the System.Xml DOM for building elements and attributes, reading
 * attributes as typed values with fallbacks, XPath selection, escaping and unescaping XML text,
 * and inserting siblings. The typed GetAttribute overloads all start from the string overload that
 * returns its default when the attribute is absent, and they fall back to their own default when
 * parsing fails. Escaping and unescaping share the XmlPredefinedEntities table. UnescapeXmlString
 * walks the text and calls ParseEscapedEntity at each position, which either decodes one reference
 * and returns the index of its closing ';' or returns -1. Both directions can record offset
 * mappings in a RangeTranslator.
 */
namespace JetBrains.Util
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.Linq;
  using System.Text;
  using System.Xml;

  using JetBrains.Annotations;

  public static class XmlUtil
  {
    /// <summary>
    /// OfType drops text, comment and other non-element children; the sequence is lazy and reads
    /// the live ChildNodes list when enumerated.
    /// </summary>
    [NotNull]
    public static IEnumerable<XmlElement> ChildElements([NotNull] this XmlElement parent)
    {
      if (parent == null)
      {
        throw new ArgumentNullException("parent");
      }

      return parent.ChildNodes.OfType<XmlElement>();
    }

    /// <summary>
    /// A null or empty value adds nothing and returns null. Otherwise SetAttributeNode returns the
    /// existing attribute with this local name in the element's own namespace, or adds a new one,
    /// and its value is overwritten.
    /// </summary>
    [CanBeNull]
    public static XmlAttribute CreateAttributeWithNonEmptyValue([NotNull] this XmlElement element, [NotNull] string attrName, [CanBeNull] string value)
    {
      if (StringUtil.IsEmpty(value))
      {
        return null;
      }

      var result = element.SetAttributeNode(attrName, element.NamespaceURI);
      result.Value = value;
      return result;
    }

    /// <summary>
    /// Chaining form: the created attribute is dropped and the element is returned, unchanged when
    /// the value is empty.
    /// </summary>
    [NotNull]
    public static XmlElement CreateAttributeWithNonEmptyValueFluent([NotNull] this XmlElement element, [NotNull] string attrName, [CanBeNull] string value)
    {
      element.CreateAttributeWithNonEmptyValue(attrName, value);
      return element;
    }

    /// <summary>
    /// The attribute is created through OwnerDocument and appended; XmlAttributeCollection.Append
    /// replaces an existing attribute of the same name.
    /// </summary>
    [NotNull]
    [Obsolete("Use XmlElement::SetAttribute(string, string).")]
    public static XmlAttribute CreateAttributeWithValue([NotNull] this XmlElement element, [NotNull] string attrName, [NotNull] string value)
    {
      if (element == null)
      {
        throw new ArgumentNullException("element");
      }

      if (attrName == null)
      {
        throw new ArgumentNullException("attrName");
      }

      if (value == null)
      {
        throw new ArgumentNullException("value");
      }

      var attrNode = element.OwnerDocument.CreateAttribute(attrName);
      attrNode.Value = value;
      element.Attributes.Append(attrNode);
      return attrNode;
    }

    [NotNull]
    public static XmlElement CreateAttributeWithValueFluent([NotNull] this XmlElement element, [NotNull] string attrName, [NotNull] string value)
    {
      element.SetAttribute(attrName, value);
      return element;
    }

    /// <summary>
    /// An XmlDocument has a null OwnerDocument, so the document itself is used when the parent is
    /// one. The new element gets a null namespace URI, so it does not take on the parent's default
    /// namespace, and it becomes the last child.
    /// </summary>
    [NotNull]
    public static XmlElement CreateElement([NotNull] this XmlNode parent, [NotNull] string tagName)
    {
      if (parent == null)
      {
        throw new ArgumentNullException("parent");
      }

      if (tagName == null)
      {
        throw new ArgumentNullException("tagName");
      }

      var doc = parent as XmlDocument ?? parent.OwnerDocument;

      var elem = doc.CreateElement(tagName, null);
      parent.AppendChild(elem);
      return elem;
    }



    /// <summary>
    /// Plain values are stored as inner text and the rest as a CDATA section, as decided by
    /// CanSaveAsInnerText: "abc" becomes text, while "a&lt;b" or " abc" becomes CDATA.
    /// ReadLeafElementValue reads either form back.
    /// </summary>
    [NotNull]
    public static XmlElement CreateLeafElementWithValue([NotNull] this XmlElement parent, [NotNull] string tagName, [NotNull] string value)
    {
      if (parent == null)
      {
        throw new ArgumentNullException("parent");
      }

      if (tagName == null)
      {
        throw new ArgumentNullException("tagName");
      }

      if (value == null)
      {
        throw new ArgumentNullException("value");
      }

      var result = parent.CreateElement(tagName);
      if (CanSaveAsInnerText(value))
      {
        result.InnerText = value;
      }
      else
      {
        var dataNode = parent.OwnerDocument.CreateCDataSection(value);
        result.AppendChild(dataNode);
      }

      return result;
    }

    /// <summary>
    /// The instance GetAttribute returns an empty string for a missing attribute, so missing and
    /// empty both give null. Convert.ChangeType parses with the current culture. Format and cast
    /// failures map to null, but an out-of-range value such as "300" for byte raises
    /// OverflowException to the caller.
    /// </summary>
    public static T? GetAttribute<T>([NotNull] this XmlElement element, [NotNull] string attributeName) where T : struct
    {
      var strValue = element.GetAttribute(attributeName);
      if (StringUtil.IsEmpty(strValue))
      {
        return null;
      }
      try
      {
        return (T)Convert.ChangeType(strValue, typeof(T));
      }
      catch (FormatException)
      {
        return null;
      }
      catch (InvalidCastException)
      {
        return null;
      }
    }

    /// <summary>
    /// The instance method XmlElement.GetAttribute takes precedence over this extension, so the
    /// call does not recurse; it yields an empty string when the attribute is absent.
    /// </summary>
    public static string GetAttribute([NotNull] this XmlElement element, [NotNull] string attributeName)
    {
      return element.GetAttribute(attributeName);
    }


    /// <summary>
    /// Falls back to the default when the attribute is missing or empty, or when the conversion
    /// fails with a format or cast error.
    /// </summary>
    public static T GetAttribute<T>([NotNull] this XmlElement element, [NotNull] string attributeName, T defaultValue) where T : struct
    {
      return element.GetAttribute<T>(attributeName) ?? defaultValue;
    }

    /// <summary>
    /// Unlike the instance method, this tells a missing attribute (default) apart from a present
    /// empty one (""). An empty attribute name is rejected as if null.
    /// </summary>
    [CanBeNull]
    public static string GetAttribute([NotNull] this XmlElement element, [NotNull] string attributeName, [CanBeNull] string defaultValue)
    {
      if (element == null)
      {
        throw new ArgumentNullException("element");
      }

      if (StringUtil.IsEmpty(attributeName))
      {
        throw new ArgumentNullException("attributeName");
      }

      var attr = element.Attributes[attributeName];
      return attr != null ? attr.Value : defaultValue;
    }

    /// <summary>
    /// bool.TryParse accepts "true"/"False" in any case with surrounding whitespace; "1", "yes" or
    /// an empty value give the default.
    /// </summary>
    public static bool GetAttribute([NotNull] this XmlElement element, [NotNull] string attributeName, bool defaultValue)
    {
      var strValue = GetAttribute(element, attributeName, (string)null);
      if (strValue == null)
      {
        return defaultValue;
      }

      bool result;
      if (!bool.TryParse(strValue, out result))
      {
        return defaultValue;
      }

      return result;
    }

    /// <summary>
    /// new Guid throws FormatException for any malformed text, including an empty value, and that
    /// maps to the default.
    /// </summary>
    public static Guid GetAttribute([NotNull] this XmlElement element, [NotNull] string attributeName, Guid defaultValue)
    {
      var strValue = GetAttribute(element, attributeName, (string)null);
      if (strValue == null)
      {
        return defaultValue;
      }

      try
      {
        return new Guid(strValue);
      }
      catch (FormatException)
      {
        return defaultValue;
      }
    }

    /// <summary>
    /// Invariant culture with NumberStyles.Integer: " -12 " gives -12, while "1,000" or
    /// "3000000000" (beyond int) makes TryParse fail, so the default is returned.
    /// </summary>
    public static int GetAttribute([NotNull] this XmlElement element, [NotNull] string attributeName, int defaultValue)
    {
      return element.GetAttribute(attributeName, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, defaultValue);
    }

    /// <summary>
    /// A missing attribute and an unparseable value both return the default; style and format are
    /// the caller's.
    /// </summary>
    public static int GetAttribute([NotNull] this XmlElement element, [NotNull] string attributeName, NumberStyles style, NumberFormatInfo numberFormatInfo, int defaultValue)
    {
      var strValue = GetAttribute(element, attributeName, (string)null);
      if (strValue == null)
      {
        return defaultValue;
      }

      int result;
      if (!int.TryParse(strValue, style, numberFormatInfo, out result))
      {
        return defaultValue;
      }

      return result;
    }

    /// <summary>
    /// Same rules as the int overload, widened to long.
    /// </summary>
    public static long GetAttribute([NotNull] this XmlElement element, [NotNull] string attributeName, long defaultValue)
    {
      var strValue = GetAttribute(element, attributeName, (string)null);
      if (strValue == null)
      {
        return defaultValue;
      }

      long result;
      if (!long.TryParse(strValue, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out result))
      {
        return defaultValue;
      }

      return result;
    }

    /// <summary>
    /// NumberStyles.Any with the invariant culture also accepts thousands separators, exponents and
    /// parentheses: "1,234.5" gives 1234.5 and "(2)" gives -2.
    /// </summary>
    public static double GetAttribute([NotNull] this XmlElement element, [NotNull] string attributeName, double defaultValue)
    {
      var strValue = GetAttribute(element, attributeName, (string)null);
      if (strValue == null)
      {
        return defaultValue;
      }

      double result;
      if (double.TryParse(strValue, NumberStyles.Any, CultureInfo.InvariantCulture, out result))
      {
        return result;
      }

      return defaultValue;
    }

    /// <summary>
    /// A null element yields null instead of throwing, but a null name always throws; a missing
    /// attribute yields "".
    /// </summary>
    [CanBeNull]
    public static string ReadAttribute([CanBeNull] this XmlElement element, [NotNull] string attributeName)
    {
      if (attributeName == null)
      {
        throw new ArgumentNullException("attributeName");
      }

      return element == null ? null : element.GetAttribute(attributeName);
    }

    /// <summary>
    /// tagName is an XPath relative to parent, and only its first match counts; a non-element match
    /// gives null. A null parent returns before tagName is checked.
    /// </summary>
    [CanBeNull]
    public static string ReadLeafElementValue([CanBeNull] this XmlElement parent, [NotNull] string tagName)
    {
      if (parent == null)
      {
        return null;
      }

      if (tagName == null)
      {
        throw new ArgumentNullException("tagName");
      }

      var valueNode = parent.SelectSingleNode(tagName) as XmlElement;
      return valueNode == null ? null : ReadLeafElementValue(valueNode);
    }

    /// <summary>
    /// A self-closed element such as &lt;a/&gt; is IsEmpty and gives null, while
    /// &lt;a&gt;&lt;/a&gt; gives "". A lone CDATA child returns its raw value; otherwise InnerText
    /// joins the text of all descendants.
    /// </summary>
    public static string ReadLeafElementValue([CanBeNull] XmlElement element)
    {
      if (element == null)
      {
        return null;
      }

      if (element.IsEmpty)
      {
        return null;
      }

      if (element.FirstChild is XmlCDataSection && element.FirstChild == element.LastChild)
      {
        // The value of node is stored in a CDATA section, use the first child's value.
        return element.FirstChild.Value;
      }

      // Fall back to XmlElement.InnerText
      return element.InnerText;
    }

    /// <summary>
    /// Here the tagName check comes first, so a null tagName throws even when the parent is null.
    /// </summary>
    [CanBeNull]
    public static XmlElement SelectElement([CanBeNull] this XmlElement parent, [NotNull] string tagName)
    {
      if (tagName == null)
      {
        throw new ArgumentNullException("tagName");
      }

      if (parent != null)
      {
        return parent.SelectSingleNode(tagName) as XmlElement;
      }

      return null;
    }

    /// <summary>
    /// As an iterator method, the argument checks run only when enumeration starts, not at the
    /// call. The foreach casts each match to XmlElement, so an attribute or text match throws
    /// InvalidCastException during enumeration.
    /// </summary>
    [NotNull]
    public static IEnumerable<XmlElement> SelectElements([NotNull] this XmlNode parent, [NotNull] string xpath, [CanBeNull] XmlNamespaceManager namespaceManager)
    {
      if (parent == null)
      {
        throw new ArgumentNullException("parent");
      }

      if (xpath == null)
      {
        throw new ArgumentNullException("xpath");
      }

      if (namespaceManager == null)
      {
        throw new ArgumentNullException("namespaceManager");
      }

      var nodes = parent.SelectNodes(xpath, namespaceManager);
      if (nodes != null)
      {
        foreach (XmlElement node in nodes)
        {
          yield return node;
        }
      }
    }

    /// <summary>
    /// Same deferred checks and element cast as the overload above, without namespace prefixes.
    /// </summary>
    [NotNull]
    public static IEnumerable<XmlElement> SelectElements([NotNull] this XmlNode parent, [NotNull] string xpath)
    {
      if (parent == null)
      {
        throw new ArgumentNullException("parent");
      }

      if (xpath == null)
      {
        throw new ArgumentNullException("xpath");
      }

      var nodes = parent.SelectNodes(xpath);
      if (nodes != null)
      {
        foreach (XmlElement node in nodes)
        {
          yield return node;
        }
      }
    }

    /// <summary>
    /// The first match in document order is returned, and null when it is not an element.
    /// </summary>
    [CanBeNull]
    public static XmlElement SelectSingleElement([NotNull] this XmlNode parent, [NotNull] string xpath)
    {
      if (parent == null)
      {
        throw new ArgumentNullException("parent");
      }

      if (xpath == null)
      {
        throw new ArgumentNullException("xpath");
      }

      return parent.SelectSingleNode(xpath) as XmlElement;
    }

    /// <summary>
    /// Name-to-character table of the five predefined entities. Escaping looks it up by character
    /// and unescaping by name, so no other named entity is recognised.
    /// </summary>
    public static readonly BidirectionalMap<string, char> XmlPredefinedEntities = new BidirectionalMap<string, char>
    {
      { "apos", '\'' },
      { "quot", '\"' },
      { "amp", '&' },
      { "gt", '>' },
      { "lt", '<' }
    };

    [NotNull]
    public static string EscapeXmlString([NotNull] string text)
    {
      RangeTranslator translator;
      return EscapeXmlString(text, false, out translator);
    }

    /// <summary>
    /// The translator records how each offset in the original text maps into the escaped result.
    /// </summary>
    [NotNull]
    public static string EscapeXmlString([NotNull] string text, [NotNull] out RangeTranslator translator)
    {
      return EscapeXmlString(text, true, out translator);
    }

    /// <summary>
    /// Capacity is twice the input length as a starting guess. Example: "a&lt;b" becomes
    /// "a&amp;lt;b"; for '&lt;' at index 1 the builder length is 1, so MapCharToText(1, 1, 4) is
    /// recorded, 4 being "lt".Length + 2 for '&amp;' and ';', and EndMapping(6) closes the mapping.
    /// </summary>
    [NotNull]
    private static string EscapeXmlString([NotNull] string text, bool useRangeTranslator, out RangeTranslator translator)
    {
      if (text == null)
      {
        throw new ArgumentNullException("text");
      }

      translator = useRangeTranslator ? new RangeTranslator() : null;
      if (translator != null)
      {
        translator.StartMapping(text.Length);
      }

      var stringBuilder = new StringBuilder(text.Length * 2);

      for (int i = 0; i < text.Length; ++i)
      {
        char symbol = text[i];

        string xmlEntity;
        if (XmlPredefinedEntities.TryGetLeftByRight(symbol, out xmlEntity))
        {
          if (translator != null)
          {
            translator.MapCharToText(i, stringBuilder.Length, xmlEntity.Length + 2);
          }

          stringBuilder.AppendFormat("&{0};", xmlEntity);
        }
        else
        {
          stringBuilder.Append(symbol);
        }
      }

      if (translator != null)
      {
        translator.EndMapping(stringBuilder.Length);
      }

      return stringBuilder.ToString();
    }

    /// <summary>
    /// True when any character is one of the five escaped by EscapeXmlString; null or empty gives
    /// false.
    /// </summary>
    public static bool ShouldEscape(string text)
    {
      if (string.IsNullOrEmpty(text))
      {
        return false;
      }

      return text.Any(XmlPredefinedEntities.ContainsRight);
    }

    /// <summary>
    /// Capacity equals the input length because the output is never longer: each recognised
    /// reference is at least four characters and becomes one or two.
    /// </summary>
    [NotNull]
    public static string UnescapeXmlString([NotNull] string xmlText)
    {
      if (xmlText == null)
      {
        throw new ArgumentNullException("xmlText");
      }

      var result = new StringBuilder(xmlText.Length);
      UnescapeXmlString(result, xmlText);
      return result.ToString();
    }

    [NotNull]
    public static string UnescapeXmlString([NotNull] string xmlText, [NotNull] out RangeTranslator translator)
    {
      if (xmlText == null)
      {
        throw new ArgumentNullException("xmlText");
      }

      var result = new StringBuilder(xmlText.Length);
      translator = new RangeTranslator();
      // StartMapping must come before the loop records mappings, and EndMapping after it, with the
      // final output length.
      translator.StartMapping(xmlText.Length);
      UnescapeXmlString(result, xmlText, translator);
      translator.EndMapping(result.Length);
      return result.ToString();
    }

    /// <summary>
    /// Appends to the caller's builder; translator target offsets use result.Length, so any text
    /// already in the builder shifts them. Example: in "a&amp;amp;b" the parse at position 1
    /// returns 5, the index of ';', and the loop goes on at 6, giving "a&amp;b". An '&amp;' that is
    /// not part of a recognised reference is copied as it stands.
    /// </summary>
    public static void UnescapeXmlString([NotNull] StringBuilder result, [NotNull] string xmlText, [CanBeNull] RangeTranslator translator = null)
    {
      if (result == null)
      {
        throw new ArgumentNullException("result");
      }

      if (xmlText == null)
      {
        throw new ArgumentNullException("xmlText");
      }

      for (int position = 0; position < xmlText.Length; ++position)
      {
        int newPosition = ParseEscapedEntity(position, xmlText, result, translator);
        if (newPosition > position)
        {
          // Escaped
          position = newPosition;
        }
        else
        {
          // Non-escaped
          result.Append(xmlText[position]);
        }
      }
    }

    /// <summary>
    /// On success this appends the decoded text, records the mapping and returns the index of the
    /// closing ';', which is always past startIndex; otherwise it returns -1 and appends nothing. A
    /// reference with no ';' before the end of the text reaches the final return -1.
    /// </summary>
    private static int ParseEscapedEntity(int startIndex, string xmlText, StringBuilder result, RangeTranslator translator)
    {
      int index = startIndex;
      if (xmlText[index++] != '&')
      {
        return -1;
      }

      if (index >= xmlText.Length)
      {
        return -1;
      }

      if (xmlText[index] == '#')
      {
        // &#nnn;
        if (++index >= xmlText.Length)
        {
          return -1;
        }

        // Example: "&#x41;" gives the digits "41", i.e. 65, which appends "A" and maps 6 source
        // characters to 1. AllowHexSpecifier parses "80000000" as a negative int, which the
        // intValue >= 0 check rejects. Values above 0xFFFF become a surrogate pair, and "&#x;"
        // fails to parse and returns -1.
        if (xmlText[index] == 'x' || xmlText[index] == 'X')
        {
          // Hex
          for (int endIndex = ++index; endIndex < xmlText.Length; ++endIndex)
          {
            char symbol = xmlText[endIndex];
            if (!CharUtil.IsHexDigit(symbol))
            {
              if (symbol == ';')
              {
                // Done
                string value = xmlText.Substring(index, endIndex - index);

                int intValue;
                if (int.TryParse(value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out intValue) && intValue >= 0 && intValue <= 0x10FFFF)
                {
                  var text = intValue <= 0xFFFF ? Convert.ToChar(intValue).ToString() : char.ConvertFromUtf32(intValue);
                  if (translator != null)
                  {
                    translator.MapTextToText(startIndex, endIndex - startIndex + 1, result.Length, text.Length);
                  }
                  result.Append(text);
                  return endIndex;
                }
              }

              return -1;
            }
          }
        }
        else
        {
          // Decimal
          for (int endIndex = index; endIndex < xmlText.Length; ++endIndex)
          {
            char symbol = xmlText[endIndex];
            if (!char.IsDigit(symbol))
            {
              if (symbol == ';')
              {
                // Done
                string value = xmlText.Substring(index, endIndex - index);

                int intValue;
                if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out intValue) && intValue <= 0x10FFFF)
                {
                  var text = intValue <= 0xFFFF ? Convert.ToChar(intValue).ToString() : char.ConvertFromUtf32(intValue);
                  if (translator != null)
                  {
                    translator.MapTextToText(startIndex, endIndex - startIndex + 1, result.Length, text.Length);
                  }
                  result.Append(text);
                  return endIndex;
                }
              }

              return -1;
            }
          }
        }
      }
      else
      {
        // &name;
        for (int endIndex = index; endIndex < xmlText.Length; ++endIndex)
        {
          char symbol = xmlText[endIndex];
          if (!char.IsLetterOrDigit(symbol))
          {
            if (symbol == ';')
            {
              // Done
              string value = xmlText.Substring(index, endIndex - index);
              char charValue;
              if (XmlPredefinedEntities.TryGetRightByLeft(value, out charValue))
              {
                if (translator != null)
                {
                  translator.MapTextToChar(startIndex, endIndex - startIndex + 1, result.Length);
                }

                result.Append(charValue);
                return endIndex;
              }

              // Non-standard entities aren't allowed
            }

            return -1;
          }
        }
      }

      return -1;
    }

    /// <summary>
    /// Inserts this node as the previous sibling of the reference and returns it for chaining.
    /// XmlNode.InsertBefore first removes a node that is already in the tree, so an existing node
    /// is moved.
    /// </summary>
    [NotNull]
    public static TNode InsertBeforeThat<TNode>([NotNull] this TNode @this, [NotNull] XmlNode xmlReference) where TNode : XmlNode
    {
      if (@this == null)
      {
        throw new ArgumentNullException("this");
      }

      if (xmlReference == null)
      {
        throw new ArgumentNullException("xmlReference");
      }

      if (xmlReference.ParentNode == null)
      {
        var exception = new InvalidOperationException("The reference node has not been parented, so another element cannot be inserted adjacent to it.");
        throw exception;
      }

      xmlReference.ParentNode.InsertBefore(@this, xmlReference);

      return @this;
    }

    /// <summary>
    /// Mirror of InsertBeforeThat: the node becomes the next sibling of the reference and is
    /// returned for chaining.
    /// </summary>
    [NotNull]
    public static TNode InsertAfterThat<TNode>([NotNull] this TNode @this, [NotNull] XmlNode xmlReference) where TNode : XmlNode
    {
      if (@this == null)
      {
        throw new ArgumentNullException("this");
      }

      if (xmlReference == null)
      {
        throw new ArgumentNullException("xmlReference");
      }

      if (xmlReference.ParentNode == null)
      {
        var exception = new InvalidOperationException("The reference node has not been parented, so another element cannot be inserted adjacent to it.");
        throw exception;
      }

      xmlReference.ParentNode.InsertAfter(@this, xmlReference);

      return @this;
    }

    /// <summary>
    /// Example: "abc" passes; " abc", "abc\n", "a&amp;b" and "a&gt;b" fail because of outer
    /// whitespace or one of the listed characters.
    /// </summary>
    private static bool CanSaveAsInnerText([NotNull] string value)
    {
      if (value == null)
      {
        throw new ArgumentNullException("value");
      }

      return !(value.Trim() != value || value.IndexOfAny(new[] { '&', '\n', '\r', '<', '>' }) >= 0);
    }

    /// <summary>
    /// An XmlDocument's own OwnerDocument is null, so calling this on a document throws
    /// InvalidOperationException.
    /// </summary>
    [NotNull]
    public static XmlDocument OwnerDocumentNonNull([NotNull] this XmlNode thіs)
    {
      if (thіs == null)
      {
        throw new ArgumentNullException("thіs");
      }

      var xmlDocument = thіs.OwnerDocument; // inspection NotResolved: incorrect spell-check analysis
      if (xmlDocument == null)
      {
        throw new InvalidOperationException(string.Format("The XML Node {0} does not have an owning XML document.", Special.GeneralUtil.QuoteIfNeeded(thіs))); // inspection NotResolved: incorrect spell-check analysis
      }

      return xmlDocument;
    }

    /// <summary>
    /// Throws for any node without a parent, such as a document or a node that was created but not
    /// yet appended.
    /// </summary>
    [NotNull]
    public static XmlNode ParentNodeNonNull([NotNull] this XmlNode thіs)
    {
      if (thіs == null)
      {
        throw new ArgumentNullException("thіs");
      }

      var parent = thіs.ParentNode; // inspection NotResolved: incorrect spell-check analysis
      if (parent == null)
      {
        throw new InvalidOperationException(string.Format("The XML Node {0} does not have an owning XML document.", Special.GeneralUtil.QuoteIfNeeded(thіs)));
      }

      return parent;
    }
  }
}
