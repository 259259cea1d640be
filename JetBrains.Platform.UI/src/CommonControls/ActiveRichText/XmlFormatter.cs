/*
 * Converts a small XML markup into FormattedText by a recursive walk that keeps the current style,
 * colors and link target in fields. Text accumulates in myCurrentPartText and is flushed into a
 * TextPart whenever formatting is about to change, and br closes a line. Each element that changes
 * formatting commits before and after its content, so every TextPart has uniform formatting.
 * Because the state lives in fields, concurrent FormatXML calls on one instance would share it.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Xml;
using JetBrains.Util;

namespace JetBrains.CommonControls.ActiveRichText
{
  public sealed class XMLFormatter
  {
    private readonly ArrayList myLines = new ArrayList();
    private readonly ArrayList myParts = new ArrayList();
    private FontStyle myCurrentPartStyle;
    private string myCurrentPartText = "";
    private string myCurrentPartBackColor = "@BackColor";
    private string myCurrentPartForeColor = "@ForeColor";
    private string myCurrentRef;

    public FormattedText FormatXML(string xml)
    {
      return FormatXML(new StringBuilder(xml));
    }

    public FormattedText FormatXML(StringBuilder xml)
    {
      if (xml == null)
      {
        throw new ArgumentNullException("xml");
      }

      // Reset
      myLines.Clear();
      myParts.Clear();
      myCurrentPartStyle = FontStyle.Regular;
      myCurrentPartBackColor = "@BackColor";
      myCurrentPartForeColor = "@ForeColor";
      myCurrentRef = null;

      XmlDocument document = new XmlDocument();
      // A null resolver keeps LoadXml from fetching external DTDs or entities.
      document.XmlResolver = null;
      // Wrapping the input in a text root lets fragments with several top-level nodes or bare text
      // parse as one document; malformed input makes LoadXml throw XmlException.
      document.LoadXml(xml.Prepend("<text>").Append("</text>").ToString());
      VisitTag(document.DocumentElement);
      // The last line is committed only if it has content, so "a<br/>b" gives two lines, "a<br/>"
      // one, and empty input none.
      if (myCurrentPartText.Length > 0 || myParts.Count > 0)
      {
        CommitLine();
      }

      return new FormattedText(myLines.Cast<TextLine>().ToList());
    }

    private void VisitTag(XmlElement element)
    {
      switch (element.Name)
      {
        case "text":
          VisitInterior(element);
          break;
        case "a":
          VisitAnchor(element);
          break;
        case "br":
          CommitLine();
          break;
        case "b":
          VisitBold(element);
          break;
        case "u":
          VisitUnderline(element);
          break;
        case "i":
          VisitItalic(element);
          break;
        case "font":
          VisitFont(element);
          break;
        // Unknown elements add no formatting, so their content inherits whatever is current.
        default:
          VisitInterior(element);
          break;
      }
    }

    private void VisitItalic(XmlElement element)
    {
      CommitPart();
      myCurrentPartStyle |= FontStyle.Italic;
      VisitInterior(element);
      CommitPart();
      myCurrentPartStyle &= ~FontStyle.Italic;
    }

    private void VisitFont(XmlElement element)
    {
      CommitPart();

      // Save, insert
      string foreColor = myCurrentPartForeColor;
      string backgroundColor = myCurrentPartBackColor;

      // Attribute values are stored unchanged and resolved only at paint time, for example "@Name"
      // through the color scheme or "Red" through Color.FromName.
      XmlAttribute fontColorAttribute = element.Attributes["color"];
      if (fontColorAttribute != null)
      {
        myCurrentPartForeColor = fontColorAttribute.Value;
      }

      XmlAttribute backgroundColorAttribute = element.Attributes["bgColor"];
      if (backgroundColorAttribute != null)
      {
        myCurrentPartBackColor = backgroundColorAttribute.Value;
      }

      VisitInterior(element);
      CommitPart();

      // Restore
      myCurrentPartForeColor = foreColor;
      myCurrentPartBackColor = backgroundColor;
    }

    private void VisitUnderline(XmlElement element)
    {
      CommitPart();
      myCurrentPartStyle |= FontStyle.Underline;
      VisitInterior(element);
      CommitPart();
      myCurrentPartStyle &= ~FontStyle.Underline;
    }

    private void VisitBold(XmlElement element)
    {
      CommitPart();
      myCurrentPartStyle |= FontStyle.Bold;
      VisitInterior(element);
      CommitPart();
      myCurrentPartStyle &= ~FontStyle.Bold;
    }

    private void VisitAnchor(XmlElement element)
    {
      CommitPart();

      // Save colors and styles
      string savedFColor = myCurrentPartForeColor;
      FontStyle savedStyle = myCurrentPartStyle;

      // Change colors & styles
      myCurrentPartForeColor = "@LinkColor";

      // Process href
      XmlAttribute href = element.Attributes["href"];
      // Without href the content still gets the link color but keeps the current myCurrentRef.
      if (href != null)
      {
        myCurrentRef = href.Value;
      }

      VisitInterior(element);
      CommitPart();

      // Clear ref
      myCurrentRef = null;

      // Restore colors & styles
      myCurrentPartForeColor = savedFColor;
      myCurrentPartStyle = savedStyle;
    }

    private void VisitInterior(XmlElement element)
    {
      foreach (XmlNode node in element.ChildNodes)
      {
        if (node is XmlComment)
        {
          continue;
        }
        // XmlCharacterData covers text, CDATA and whitespace nodes, so each of them adds to the
        // current part; other node kinds such as processing instructions are skipped.
        var characterData = node as XmlCharacterData;
        if (characterData != null)
        {
          myCurrentPartText += characterData.InnerText;
        }
        else
        {
          var xmlElement = node as XmlElement;
          if (xmlElement != null)
          {
            VisitTag(xmlElement);
          }
        }
      }
    }

    private void CommitLine()
    {
      CommitPart();
      // A br with no pending text still adds a line with no parts.
      TextLine textLine = new TextLine((TextPart[]) myParts.ToArray(typeof (TextPart)));
      myLines.Add(textLine);
      myParts.Clear();
    }

    private void CommitPart()
    {
      if (myCurrentPartText.Length > 0)
      {
        // Every part uses the predefined "@default" font with size -1, so only the style varies;
        // FontCache ignores the size for predefined names.
        TextPart textPart = new TextPart(
          new FontInfo("@default", -1, myCurrentPartStyle),
          myCurrentPartForeColor,
          myCurrentPartBackColor,
          myCurrentPartText, myCurrentRef);

        myParts.Add(textPart);
        myCurrentPartText = "";
      }
    }
  }
}
